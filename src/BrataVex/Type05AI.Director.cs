/*
 * Runs a host-side director that keeps per-player pressure through Type05DirectorMind.
 * CreateDirector sizes the input arrays to the player slot count. UpdateDirector runs at most once
 * per second of RuleNow. On each run it gives the mind every slot's presence, distance, engagement
 * and visibility, lets it pursue and tick, logs relief and phase changes, and starts a withdrawal
 * for each slot that enters release. Turning the director off in config stops it, and DropDirector
 * clears it.
 */
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace BrataVex
{
    // Host social pressure.
    public sealed partial class Type05AI
    {
        private void CreateDirector()
        {
            // With no StartOfRound instance there are zero slots, so the mind tracks nobody; the
            // withdrawal arrays always have 12 entries, whatever the player count.
            int slots = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts.Length : 0;
            _director = new Type05DirectorMind(slots);
            _directorInputs = new Type05DirectorInput[slots];
            _directorSelectable = new bool[slots];
            _directorTried = new bool[slots];
            _withdrawNodes = new Vector3[12];
            _withdrawAway = new float[12];
        }

        private void DropDirector()
        {
            _director = null;
            _directorRunning = false;
            _withdrawPending = false;
        }

        private void UpdateDirector()
        {
            if (_director == null || StartOfRound.Instance == null)
            {
                return;
            }
            double now = RuleNow;
            Type05Config config = Plugin.ModConfig;
            if (!config.DirectorEnabled.Value)
            {
                // Turning the director off while it runs stops it once; after that it just
                // returns.
                if (_directorRunning)
                {
                    StopDirector(now);
                }
                return;
            }
            int strength = config.DirectorStrength.Value;
            if (!_directorRunning)
            {
                StartDirector(now, config, strength);
            }
            if (now < _directorTickAt)
            {
                return;
            }
            // For example, a tick at 20.3 sets the next one for 21.3, and calls in between return
            // early.
            _directorTickAt = now + 1.0;

            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // The loop is limited by both the player array and the mind's slot count.
            int count = System.Math.Min(players.Length, _director.Slots);
            Type05State snapshot = State;
            bool relevant = DirectorActive(snapshot.Phase);
            Vector3 robot = transform.position;
            for (int i = 0; i < count; i++)
            {
                GameNetcodeStuff.PlayerControllerB player = players[i];
                bool present = player != null && player.isPlayerControlled && !player.isPlayerDead;
                // An absent or dead player's slot is reported with client id 0.
                ulong sender = present ? player.actualClientId : 0UL;
                ulong before = _director.Client(i);
                Type05DirectorTrack change = _director.Track(i, present, sender, now);
                if (change != Type05DirectorTrack.None)
                {
                    LogRecord(i, change, before, sender, player, now);
                }
                // A slot whose client left or changed gets DirectorGone for the previous client
                // id.
                if (change == Type05DirectorTrack.Removed || change == Type05DirectorTrack.Replaced)
                {
                    DirectorGone(before, now);
                }
                ref Type05DirectorInput input = ref _directorInputs[i];
                input.Valid = present;
                input.ClientId = sender;
                // The distance is infinite when the player is absent or the robot's phase is not
                // relevant, so such slots count as far away.
                input.RobotDistance = present && relevant
                    ? Vector3.Distance(robot, player.transform.position) : float.PositiveInfinity;
                input.Engaged = present && Engages(i, sender);
                input.Visible = present && LastSaw(i, sender);
            }
            Type05DirectorPursuit pursuit = DirectorPursuit(snapshot, relevant);
            _director.Pursue(now, config.AdaptivePressure.Value
                && config.SearchTactics.Value, in pursuit, config.DirectorReliefSeconds.Value);
            if (_director.PendingReliefBegun)
            {
                Plugin.Log.LogInfo(System.FormattableString.Invariant(
                    $"[Type05] director relief pending robot {NetworkObjectId} at {now:F3}: pursuit pressure {_director.PendingRelief:F3}"));
            }
            if (_director.ReliefBegun)
            {
                Plugin.Log.LogInfo(System.FormattableString.Invariant(
                    $"[Type05] director relief start robot {NetworkObjectId} at {now:F3}: pursuit pressure {_director.PendingRelief:F3}, until {_director.ReliefUntil:F3}"));
            }
            _director.Tick(now, strength, _directorInputs, _random);
            for (int i = 0; i < count; i++)
            {
                Type05DirectorPhase before = _director.PhaseBefore(i);
                Type05DirectorPhase after = _director.Phase(i);
                // Only slots that the mind tracks and whose phase changed this tick are logged and
                // can start a withdrawal.
                if (!_director.Has(i) || before == after)
                {
                    continue;
                }
                bool released = _director.EnteredRelease(i);
                Plugin.Log.LogInfo(System.FormattableString.Invariant(
                    $"[Type05] director phase robot {NetworkObjectId} at {now:F3} slot {i} client {_director.Client(i)}: {before} -> {after}{(released ? " (released)" : "")}, pressure {_director.Pressure(i):F2}, intensity {_director.Intensity(i):F2}, heat {_director.Heat(i):F2}, rest until {_director.RestUntil(i):F3}"));
                if (released)
                {
                    PendWithdrawal(i, players[i], strength, now);
                }
            }
        }
    }
}
