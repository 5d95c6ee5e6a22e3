// Stand-in for DunGen, the game's dungeon generator: only the room tile type, so the namespace the sources import exists.
using UnityEngine;

namespace DunGen
{
	public class Tile : MonoBehaviour
	{
	}
}
