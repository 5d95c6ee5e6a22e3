// Stand-in for Unity.Netcode's UTP transport: only the type, so the namespace the sources import exists.
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
	public class UnityTransport : MonoBehaviour
	{
	}
}
