using System.Collections.Generic;
using GameNetcodeStuff;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Holds a player's movement and look input off (<c>disableLookInput</c> /
    /// <c>disableMoveInput</c>) on behalf of named holders, and clears the flags only once the
    /// last holder releases.
    /// </summary>
    internal static class PlayerInputLock
    {
        // Keyed by netcode client id rather than held on PlayerControllerB, so the player type
        // carries no state of ours.
        private static readonly Dictionary<ulong, List<string>> Holders =
            new Dictionary<ulong, List<string>>();

        internal static bool Acquire(PlayerControllerB player, string holder)
        {
            if (player == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            List<string> held = HoldersOf(player, create: true);
            // A holder that already holds is not counted twice, so one Release undoes any number
            // of its Acquire calls.
            if (!held.Contains(holder))
            {
                if (held.Count == 0 && FlagsSet(player))
                {
                    // Set by someone not tracked here: taking it over would leave a hold
                    // nobody releases.
                    return false;
                }

                held.Add(holder);
            }

            // Flags are set on every successful call, including a repeat by the same holder, so a
            // flag cleared elsewhere gets set again.
            player.disableLookInput = true;
            player.disableMoveInput = true;
            return true;
        }

        internal static void Release(PlayerControllerB player, string holder)
        {
            if (player == null)
            {
                return;
            }

            List<string> held = HoldersOf(player, create: false);
            // Releasing a holder that holds nothing, including a null holder, changes no flags.
            if (held == null || !held.Remove(holder))
            {
                return;
            }

            if (held.Count > 0)
            {
                return;
            }

            // Only the last holder's release clears the flags.
            player.disableLookInput = false;
            player.disableMoveInput = false;
        }

        /// <summary>True while this holder has a hold outstanding on the player.</summary>
        internal static bool IsHeld(PlayerControllerB player, string holder)
        {
            List<string> held = player != null ? HoldersOf(player, create: false) : null;
            return held != null && held.Contains(holder);
        }

        /// <summary>
        /// True when the player's input flags are set but no holder tracked here holds them.
        /// </summary>
        internal static bool IsHeldExternally(PlayerControllerB player)
        {
            if (player == null || !FlagsSet(player))
            {
                return false;
            }

            List<string> held = HoldersOf(player, create: false);
            return held == null || held.Count == 0;
        }

        /// <summary>Forgets every hold.</summary>
        internal static void ClearAll()
        {
            // Empties every hold list but leaves the players' input flags as they are.
            foreach (List<string> held in Holders.Values)
            {
                held.Clear();
            }
        }

        private static bool FlagsSet(PlayerControllerB player)
        {
            return player.disableLookInput || player.disableMoveInput;
        }

        private static List<string> HoldersOf(PlayerControllerB player, bool create)
        {
            ulong clientId = player.playerClientId;
            if (Holders.TryGetValue(clientId, out List<string> held))
            {
                return held;
            }

            if (!create)
            {
                return null;
            }

            // Entries are never removed here, so a client id keeps its list for the rest of the
            // process.
            held = new List<string>(2);
            Holders[clientId] = held;
            return held;
        }
    }
}
