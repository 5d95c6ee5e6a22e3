// Stand-in for Dissonance voice chat as the plug-in reads it: the comms object and a player's speaking state.
using System;
using UnityEngine;

namespace Dissonance
{
	public class DissonanceComms : MonoBehaviour
	{
		public bool IsMuted { get; set; }
		public string LocalPlayerName { get; set; }

		public VoicePlayerState FindPlayer(string playerId)
		{
			throw new NotImplementedException();
		}
	}

	public class VoicePlayerState
	{
		public bool IsSpeaking { get; set; }
	}
}
