using System;
using static BrataVex.Type05HandoverTuning;

namespace BrataVex
{
    /// <summary>The rules for moving the mind between bodies, free of Unity types.</summary>
    internal static class Type05HandoverRules
    {
        /// <summary>
        /// The first reason against the hand-over, in the order of Type05HandoverVeto. Depletion
        /// kinds only wait for the settle time; the voluntary ones also need routine motion, the
        /// sense phase their kind belongs to, a clear retire spot and the body they leave.
        /// </summary>
        public static Type05HandoverVeto Veto(in Type05HandoverInputs inputs)
        {
            Type05HandoverKind kind = inputs.Kind;
            Type05SensePhase sense = inputs.SensePhase;
            bool senseOk = kind switch
            {
                Type05HandoverKind.Chase or Type05HandoverKind.HuntedSound =>
                    sense == Type05SensePhase.Hunting || sense == Type05SensePhase.Verifying,
                Type05HandoverKind.SearchIntercept or Type05HandoverKind.Ambush => sense == Type05SensePhase.Searching,
                Type05HandoverKind.Depleted or Type05HandoverKind.Destroyed => true,
                _ => sense == Type05SensePhase.Quiet,
            };
            Type05Phase phase = inputs.Phase;
            bool phaseOk = kind == Type05HandoverKind.Depleted ? phase == Type05Phase.Shutdown
                : kind == Type05HandoverKind.Destroyed ? phase == Type05Phase.Dying
                : phase == Type05Phase.Idle || phase == Type05Phase.Walking || phase == Type05Phase.Turning
                    || phase == Type05Phase.Working;
            return !inputs.FirstWakeDone ? Type05HandoverVeto.FirstWake
                : !inputs.RoundActive ? Type05HandoverVeto.RoundClosed
                : inputs.Dead ? Type05HandoverVeto.Dead
                : inputs.Stunned ? Type05HandoverVeto.Stunned
                : inputs.CatchBusy ? Type05HandoverVeto.Catch
                : inputs.DoorBusy ? Type05HandoverVeto.Door
                : inputs.Scanning ? Type05HandoverVeto.Scan
                : !phaseOk ? Type05HandoverVeto.Phase
                : !senseOk ? Type05HandoverVeto.Sense
                : !IsVoluntary(kind) ? (inputs.ClipNow - inputs.DepletedAt < DepletionSettle
                    ? Type05HandoverVeto.Settling : Type05HandoverVeto.None)
                : !inputs.RetireSpotClear ? Type05HandoverVeto.RetireSpot
                : !inputs.BodyPresent ? Type05HandoverVeto.CurrentGone
                : Type05HandoverVeto.None;
        }

        /// <summary>True for the kinds the robot chooses itself, as opposed to depletion.</summary>
        public static bool IsVoluntary(Type05HandoverKind kind)
        {
            return kind != Type05HandoverKind.Depleted && kind != Type05HandoverKind.Destroyed;
        }

        /// <summary>
        /// The body left behind must not stand in a doorway (within DoorPlanar across and
        /// DoorVertical up or down of the nearest door) nor overlap a player or another body.
        /// </summary>
        public static bool RetireSpotOk(float doorDistance, float peerDistance, bool overlaps)
        {
            return !overlaps && (doorDistance >= DoorPlanar || peerDistance >= DoorVertical);
        }

        public static Type05WakeNext WakeNext(bool targetAlive, bool targetVisible, bool hasNoise, bool searching, bool ambush)
        {
            return targetAlive && targetVisible ? Type05WakeNext.Hunt
                : ambush ? Type05WakeNext.Ambush
                : targetAlive || searching ? Type05WakeNext.Search
                : hasNoise ? Type05WakeNext.Investigate
                : Type05WakeNext.Idle;
        }

        /// <summary>A body the mind may enter now: not its own, not gone or destroyed, placed and rested.</summary>
        public static bool Eligible(Type05BodyLedger ledger, int body, double clipNow)
        {
            return Open(ledger, body) && clipNow >= ledger[body].RecoverAt;
        }

        /// <summary>A body that would be eligible once it has recovered.</summary>
        public static bool Cooling(Type05BodyLedger ledger, int body, double clipNow)
        {
            return Open(ledger, body) && clipNow < ledger[body].RecoverAt;
        }

        private static bool Open(Type05BodyLedger ledger, int body)
        {
            ref readonly Type05BodyRecord record = ref ledger[body];
            return body != ledger.Current && !record.Removed && record.Shown.HasPose
                && record.Shown.Mode != Type05BodyMode.Destroyed;
        }

        /// <summary>The nearest body the mind may enter now, or -1.</summary>
        public static int NearestEligible(Type05BodyLedger ledger, Type05Point origin, double clipNow)
        {
            return Nearest(ledger, origin, clipNow, false);
        }

        /// <summary>The nearest body still cooling down, or -1.</summary>
        public static int NearestCooling(Type05BodyLedger ledger, Type05Point origin, double clipNow)
        {
            return Nearest(ledger, origin, clipNow, true);
        }

        private static int Nearest(Type05BodyLedger ledger, Type05Point origin, double clipNow, bool cooling)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < ledger.Count; i++)
            {
                float distance = Type05Point.Distance(ledger.Position(i), origin);
                if ((cooling ? Cooling(ledger, i, clipNow) : Eligible(ledger, i, clipNow)) && distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>A random eligible body for a work hand-over, or -1. Indices is scratch.</summary>
        public static int PickWork(Type05BodyLedger ledger, double clipNow, int seed, int[] indices)
        {
            int count = 0;
            for (int i = 0; i < ledger.Count; i++)
            {
                if (Eligible(ledger, i, clipNow))
                {
                    indices[count++] = i;
                }
            }
            return count == 0 ? -1 : indices[(seed & int.MaxValue) % count];
        }

        /// <summary>
        /// The sleeping body that hears a noise best, or -1. Indices and squared are scratch.
        /// Eligible bodies in range are asked nearest first; the current body is returned when the
        /// robot is no farther than the next one asked, since the robot then hears it itself.
        /// </summary>
        public static int PickHearer(Type05BodyLedger ledger, Type05Point source, Type05Point robot, float range,
            double clipNow, int[] indices, float[] squared, Func<int, bool> hears)
        {
            int count = 0;
            for (int i = 0; i < ledger.Count; i++)
            {
                float distance = Type05Point.Distance(ledger.Position(i), source);
                if (!Eligible(ledger, i, clipNow) || distance > range)
                {
                    continue;
                }
                // Insertion keeps the scratch sorted by distance.
                int at = count++;
                for (; at > 0 && squared[at - 1] > distance * distance; at--)
                {
                    indices[at] = indices[at - 1];
                    squared[at] = squared[at - 1];
                }
                indices[at] = i;
                squared[at] = distance * distance;
            }
            float robotDistance = Type05Point.Distance(robot, source);
            for (int k = 0; k < count; k++)
            {
                if (squared[k] >= robotDistance * robotDistance)
                {
                    return ledger.Current;
                }
                if (hears(indices[k]))
                {
                    return indices[k];
                }
            }
            return -1;
        }

        /// <summary>
        /// A body near enough to a hunted player's noise to take over, or -1: within proximity of
        /// the source, HuntedNoiseScale times nearer than the robot, hearing it and able to reach it.
        /// The nearest such body wins.
        /// </summary>
        public static int HuntedNoiseCandidate(Type05BodyLedger ledger, Type05Point source, float proximity,
            float robotSquared, double clipNow, Func<int, bool> hears, Func<int, bool> reaches)
        {
            int tried = 0;
            while (true)
            {
                int best = -1;
                float bestSquared = float.PositiveInfinity;
                for (int i = 0; i < ledger.Count; i++)
                {
                    float distance = Type05Point.Distance(ledger.Position(i), source);
                    float squared = distance * distance;
                    if ((tried & (1 << i)) == 0 && Eligible(ledger, i, clipNow) && distance <= proximity
                        && squared * HuntedNoiseScale * HuntedNoiseScale < robotSquared && squared < bestSquared)
                    {
                        best = i;
                        bestSquared = squared;
                    }
                }
                if (best < 0 || hears(best) && reaches(best))
                {
                    return best;
                }
                tried |= 1 << best;
            }
        }

        /// <summary>True once the last transfer is TransferGap behind.</summary>
        public static bool GapOver(double lastTransferAt, double now)
        {
            return now - lastTransferAt >= TransferGap;
        }

        public static bool InWindow(double now, double until)
        {
            return now < until;
        }

        /// <summary>
        /// A search that follows a long enough chase opens a short window in which a body near the
        /// last known point may intercept; otherwise the window stays shut.
        /// </summary>
        public static void EarlySearchUntil(double chaseSince, bool chased, double now, float transferDelay, out double until)
        {
            until = chased && PursuitLongEnough(chaseSince, now, transferDelay)
                ? now + EarlySearchWindow : double.NegativeInfinity;
        }

        public static bool PursuitLongEnough(double chaseSince, double now, float transferDelay)
        {
            return now - chaseSince >= Math.Max(MinPursuit, transferDelay);
        }

        /// <summary>How far from the point a body may stand: the robot's own distance, clamped.</summary>
        public static float TransferRadius(float distance, float min, float max)
        {
            return Math.Clamp(distance, min, max);
        }

        public static bool AmbushTurn(float distance, float yawDelta)
        {
            return distance > AmbushTurnDistance && Math.Abs(yawDelta) > AmbushTurnYaw;
        }

        /// <summary>
        /// A resting body plays the reverse wake, a shut-down one its shutdown and a destroyed one
        /// the fall, each held on its last frame; sleeping and active bodies hold the sleep pose.
        /// </summary>
        public static Type05BodyPose PoseFor(Type05BodyMode mode, double clipStart, double now, float[] clipLengths)
        {
            float elapsed = (float)Math.Max(0, now - clipStart);
            switch (mode)
            {
                case Type05BodyMode.Resting:
                    return Play(Type05Clip.WakeReverse, elapsed, clipLengths);
                case Type05BodyMode.Shutdown:
                    return Play(Type05Clip.Shutdown, elapsed, clipLengths);
                case Type05BodyMode.Destroyed:
                    float start = clipLengths[(int)Type05Clip.FallStart];
                    return elapsed < start ? Play(Type05Clip.FallStart, elapsed, clipLengths)
                        : Play(Type05Clip.FallEnd, elapsed - start, clipLengths);
                default:
                    return new Type05BodyPose { Clip = Type05Clip.Sleep };
            }
        }

        private static Type05BodyPose Play(Type05Clip clip, float elapsed, float[] clipLengths)
        {
            float length = clipLengths[(int)clip];
            return new Type05BodyPose { Clip = clip, Time = Math.Min(elapsed, length), Running = elapsed < length };
        }

        /// <summary>
        /// Whether a hit on a body counts. A genuine hit before the first wake still shows its
        /// spark but is not heard.
        /// </summary>
        public static Type05BodyImpact ImpactAccepted(bool hasHitter, Type05Point point, Type05Point bodyPoint,
            Type05Point hitterPoint, double sinceRelay, bool firstWakeDone, bool shown, bool destroyed)
        {
            return !hasHitter ? Type05BodyImpact.Sender
                : Type05Point.Distance(point, bodyPoint) > ImpactPointReach ? Type05BodyImpact.Point
                : Type05Point.Distance(hitterPoint, bodyPoint) > ImpactPlayerReach ? Type05BodyImpact.Distance
                : !shown ? Type05BodyImpact.Hidden
                : destroyed ? Type05BodyImpact.Destroyed
                : sinceRelay < ImpactRelaySeconds ? Type05BodyImpact.Rate
                : firstWakeDone ? Type05BodyImpact.Ok
                : Type05BodyImpact.BeforeFirstWake;
        }

        public static bool ImpactRelays(Type05BodyImpact impact)
        {
            return impact == Type05BodyImpact.Ok || impact == Type05BodyImpact.BeforeFirstWake;
        }

        public static string ImpactText(Type05BodyImpact impact)
        {
            switch (impact)
            {
                case Type05BodyImpact.Ok: return "ok";
                case Type05BodyImpact.BeforeFirstWake: return "before-first-wake";
                case Type05BodyImpact.Sender: return "sender";
                case Type05BodyImpact.Point: return "point";
                case Type05BodyImpact.Distance: return "distance";
                case Type05BodyImpact.Hidden: return "hidden";
                case Type05BodyImpact.Destroyed: return "destroyed";
                default: return "rate";
            }
        }
    }
}
