/*
 * Patches StartOfRound's Start, ReviveDeadPlayers and OnDestroy with Harmony and turns each call
 * into a RoundPoint passed to RoundReset.Raise. Start and ReviveDeadPlayers raise one point before
 * and one after the call; OnDestroy raises only before. Install hands the failure reporter to
 * RoundReset on every call but patches only once. A method that can't be found or patched is
 * reported and makes Install return false, but it doesn't stop the other patches from being
 * attempted. Raising holds the StartOfRound instance whose point is being raised, and a nested
 * raise restores the outer instance when it finishes.
 */
using System;
using HarmonyLib;

namespace ObnoTec.Shared
{
    internal enum RoundPoint
    {
        SessionStarting,
        SessionStarted,
        PlayersReviving,
        PlayersRevived,
        SessionEnding
    }

    internal static class RoundResetPatches
    {
        static bool _installed;
        // The StartOfRound whose hook is being raised right now.
        internal static StartOfRound Raising { get; private set; }

        internal static bool Install(Harmony harmony, Action<string> reportFailure)
        {
            RoundReset.ReportFailuresTo(reportFailure);
            // _installed is set before any patching, so a later call returns true even if the
            // first install failed, and it never retries the failed patches.
            if (_installed)
            {
                return true;
            }
            _installed = true;
            var start = Patch(harmony, "Start", nameof(StartPrefix), nameof(StartPostfix), reportFailure);
            var revive = Patch(
                harmony, "ReviveDeadPlayers",
                nameof(ReviveDeadPlayersPrefix), nameof(ReviveDeadPlayersPostfix), reportFailure);
            var destroy = Patch(harmony, "OnDestroy", nameof(OnDestroyPrefix), null, reportFailure);
            // Each patch runs in its own statement before the results are combined, so all three
            // are attempted even when an earlier one fails.
            return start && revive && destroy;
        }

        static bool Patch(
            Harmony harmony, string vanillaMethod, string prefix, string postfix, Action<string> reportFailure)
        {
            try
            {
                // DeclaredMethod finds only methods declared on StartOfRound itself, not inherited
                // ones.
                var target = AccessTools.DeclaredMethod(typeof(StartOfRound), vanillaMethod);
                if (target == null)
                {
                    throw new MissingMethodException("StartOfRound", vanillaMethod);
                }
                harmony.Patch(
                    target,
                    prefix == null ? null : new HarmonyMethod(typeof(RoundResetPatches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(RoundResetPatches), postfix));
                return true;
            }
            catch (Exception ex)
            {
                // An exception thrown by the reporter is swallowed, so Patch still returns false
                // instead of throwing.
                try
                {
                    reportFailure?.Invoke(
                        $"Round resets are not hooked to StartOfRound.{vanillaMethod}; " +
                        $"state cleared there will leak: {ex}");
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Harmony fills the __instance parameter by its name with the patched StartOfRound.
        /// </summary>
        static void StartPrefix(StartOfRound __instance) => Raise(__instance, RoundPoint.SessionStarting);

        static void StartPostfix(StartOfRound __instance) => Raise(__instance, RoundPoint.SessionStarted);

        static void ReviveDeadPlayersPrefix(StartOfRound __instance) =>
            Raise(__instance, RoundPoint.PlayersReviving);

        static void ReviveDeadPlayersPostfix(StartOfRound __instance) =>
            Raise(__instance, RoundPoint.PlayersRevived);

        static void OnDestroyPrefix(StartOfRound __instance) => Raise(__instance, RoundPoint.SessionEnding);

        static void Raise(StartOfRound source, RoundPoint point)
        {
            // The previous value is restored in finally, so Raising is reset even when a handler
            // throws and stays correct for nested raises.
            var previous = Raising;
            Raising = source;
            try
            {
                RoundReset.Raise(point);
            }
            finally
            {
                Raising = previous;
            }
        }
    }
}
