using System;

namespace BrataVex
{
    /// <summary>The rules for moving the mind between bodies, free of Unity types.</summary>
    internal static class Type05HandoverRules
    {
        public static Type05HandoverVeto Veto(in Type05HandoverInputs inputs)
        {
            throw new NotImplementedException();
        }

        /// <summary>True for the kinds the robot chooses itself, as opposed to depletion.</summary>
        public static bool IsVoluntary(Type05HandoverKind kind)
        {
            throw new NotImplementedException();
        }

        public static bool RetireSpotOk(float doorDistance, float peerDistance, bool overlaps)
        {
            throw new NotImplementedException();
        }

        public static Type05WakeNext WakeNext(bool targetAlive, bool targetVisible, bool hasNoise, bool searching, bool ambush)
        {
            throw new NotImplementedException();
        }

        /// <summary>The nearest body the mind may enter now, or -1.</summary>
        public static int NearestEligible(Type05BodyLedger ledger, Type05Point origin, double clipNow)
        {
            throw new NotImplementedException();
        }

        /// <summary>The nearest body still cooling down, or -1.</summary>
        public static int NearestCooling(Type05BodyLedger ledger, Type05Point origin, double clipNow)
        {
            throw new NotImplementedException();
        }

        /// <summary>A random eligible body for a work hand-over, or -1. Indices is scratch.</summary>
        public static int PickWork(Type05BodyLedger ledger, double clipNow, int seed, int[] indices)
        {
            throw new NotImplementedException();
        }

        /// <summary>The sleeping body that hears a noise best, or -1. Indices and squared are scratch.</summary>
        public static int PickHearer(Type05BodyLedger ledger, Type05Point source, Type05Point robot, float range,
            double clipNow, int[] indices, float[] squared, Func<int, bool> hears)
        {
            throw new NotImplementedException();
        }

        /// <summary>A body near enough to a hunted player's noise to take over, or -1.</summary>
        public static int HuntedNoiseCandidate(Type05BodyLedger ledger, Type05Point source, float proximity,
            float robotSquared, double clipNow, Func<int, bool> hears, Func<int, bool> reaches)
        {
            throw new NotImplementedException();
        }

        public static bool GapOver(double lastTransferAt, double now)
        {
            throw new NotImplementedException();
        }

        public static bool InWindow(double now, double until)
        {
            throw new NotImplementedException();
        }

        public static void EarlySearchUntil(double chaseSince, bool chased, double now, float transferDelay, out double until)
        {
            throw new NotImplementedException();
        }

        public static bool PursuitLongEnough(double chaseSince, double now, float transferDelay)
        {
            throw new NotImplementedException();
        }

        public static float TransferRadius(float distance, float min, float max)
        {
            throw new NotImplementedException();
        }

        public static bool AmbushTurn(float distance, float yawDelta)
        {
            throw new NotImplementedException();
        }

        public static Type05BodyPose PoseFor(Type05BodyMode mode, double clipStart, double now, float[] clipLengths)
        {
            throw new NotImplementedException();
        }

        public static Type05BodyImpact ImpactAccepted(bool hasHitter, Type05Point point, Type05Point bodyPoint,
            Type05Point hitterPoint, double sinceRelay, bool firstWakeDone, bool shown, bool destroyed)
        {
            throw new NotImplementedException();
        }

        public static bool ImpactRelays(Type05BodyImpact impact)
        {
            throw new NotImplementedException();
        }

        public static string ImpactText(Type05BodyImpact impact)
        {
            throw new NotImplementedException();
        }
    }
}
