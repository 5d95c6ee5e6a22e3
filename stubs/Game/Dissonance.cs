// Stand-in for Dissonance voice chat as the plug-in reads it: the comms object and a player's speaking state.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
	public class DissonanceComms : MonoBehaviour
	{
		readonly List<VoicePlayerState> _players = new List<VoicePlayerState>();
		string _localPlayerName;

		public bool IsMuted { get; set; }

		// Naming the local player enters it in the session, as Dissonance does when it starts.
		public string LocalPlayerName
		{
			get => _localPlayerName;
			set
			{
				_localPlayerName = value;
				if (FindPlayer(value) == null) _players.Add(new VoicePlayerState(value));
			}
		}

		/// <summary>The session's player with that name, or null.</summary>
		public VoicePlayerState FindPlayer(string playerId) => _players.Find(p => p.Name == playerId);
	}

	public class VoicePlayerState
	{
		public VoicePlayerState(string name) => Name = name;

		public string Name { get; }
		// Set by the host while the player's microphone carries speech.
		public bool IsSpeaking { get; set; }
	}
}
