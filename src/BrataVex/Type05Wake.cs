using System;
using UnityEngine;
using BrataVex.Patches;
using BrataVex.World;

namespace BrataVex
{
    /// <summary>
    /// Server side of waking: tracks the round, the vent rolls and forced spawns for the enemy,
    /// and which robot holds the mind.
    /// </summary>
    internal static class Type05Wake
    {
        /// <summary>The round's body rules.</summary>
        public static Type05WakeRules Rules { get; private set; } = new Type05WakeRules(0);

        /// <summary>The robot holding the mind, or null.</summary>
        public static Type05AI Mind { get; private set; }

        public static bool RoundActive { get; private set; }

        /// <summary>True while a spawn this class makes itself is running.</summary>
        public static bool OwnSpawn { get; private set; }

        /// <summary>True while a spawn decision waits for its robot.</summary>
        public static bool HasPending { get; private set; }

        private static Type05SpawnDecision _pending;
        // The vent whose roll the pending spawn serves, null for a forced spawn.
        private static EnemyVent _pendingVent;
        private static Type05SpawnDecision _taken;
        // The mind stands dormant in its body until _wakeAt, rule time.
        private static bool _holding;
        private static double _wakeAt = double.PositiveInfinity;

        private static double Now => Time.timeAsDouble;

        /// <summary>A new round with its bodies placed; the wake waits for the landing.</summary>
        internal static void BeginRound(int bodies)
        {
            Rules = new Type05WakeRules(bodies);
            RoundActive = true;
        }

        internal static void EndRound()
        {
            Rules.Close();
            RoundActive = false;
            Mind = null;
            HasPending = false;
            _pendingVent = null;
            _holding = false;
            _wakeAt = double.PositiveInfinity;
        }

        public static void Tick(RoundManager round)
        {
            if (!_holding || Rules.Closed || Now < _wakeAt)
            {
                return;
            }
            _holding = false;
            Type05AI mind = Mind;
            if (mind == null || mind.State.Phase != Type05Phase.Dormant)
            {
                return;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake robot {mind.NetworkObjectId} at {Now:F3}: the delay is over; body {mind.State.BodyIndex} wakes"));
            mind.BeginWaking();
        }

        public static void OnRollPicked(RoundManager round, EnemyVent vent, float spawnTime)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake roll picked vent {vent.name} at {Now:F3}: emerges at {spawnTime:F1}, dormant bodies {Rules.DormantCount()}, mind {MindText()}"));
        }

        /// <summary>Stands in for the vent's own spawn: the robot rises from a body, or nothing comes.</summary>
        public static void OnRollEmerged(RoundManager round, EnemyVent vent)
        {
            vent.occupied = false;
            Transform floor = vent.floorNode;
            Type05SpawnDecision decision = Decide(Type05SpawnSource.Roll, floor.position);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake roll emerged vent {vent.name} at {Now:F3}: {decision.Outcome}, body {decision.Body}"));
            if (decision.Outcome == Type05SpawnOutcome.Decline)
            {
                LethalLevelLoaderVentCache.Clear(vent);
                return;
            }
            Vector3 position = floor.position;
            float yaw = floor.eulerAngles.y;
            if (decision.Body >= 0)
            {
                Type05Bodies.TryGetPose(decision.Body, out position, out yaw);
            }
            Reserve(decision, vent);
            OwnSpawn = true;
            try
            {
                round.SpawnEnemyGameObject(position, yaw, -1, Plugin.Type05EnemyType);
            }
            finally
            {
                OwnSpawn = false;
            }
        }

        /// <summary>False cancels the spawn; true lets it run at the adjusted pose.</summary>
        public static bool OnForcedSpawn(ref Vector3 position, ref float yaw)
        {
            Type05SpawnDecision decision = Decide(Type05SpawnSource.Forced, position);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake forced spawn at ({position.x:F2}, {position.y:F2}, {position.z:F2}) at {Now:F3}: {decision.Outcome}, body {decision.Body}"));
            if (decision.Outcome == Type05SpawnOutcome.Decline)
            {
                return false;
            }
            if (decision.Body >= 0)
            {
                Type05Bodies.TryGetPose(decision.Body, out position, out yaw);
            }
            Reserve(decision, null);
            return true;
        }

        /// <summary>A spawn ended with its decision still waiting: no robot took it.</summary>
        public static void OnTakeOrphan(RoundManager round)
        {
            HasPending = false;
            Plugin.Log.LogWarning(FormattableString.Invariant(
                $"[Type05] wake spawn {_pending.Source} at {Now:F3}: no robot took body {_pending.Body}; it stays dormant"));
            if (_pendingVent != null)
            {
                LethalLevelLoaderVentCache.Clear(_pendingVent);
                _pendingVent = null;
            }
        }

        public static bool TryTake(out Type05SpawnDecision decision)
        {
            decision = HasPending ? _pending : default;
            if (!HasPending)
            {
                return false;
            }
            HasPending = false;
            _pendingVent = null;
            Take(decision);
            return true;
        }

        /// <summary>A robot that spawned without a roll or a forced spawn takes the first dormant body.</summary>
        public static Type05SpawnDecision OnUnannouncedSpawn()
        {
            Type05SpawnDecision decision = Decide(Type05SpawnSource.Unannounced, null);
            Take(decision);
            return decision;
        }

        public static void SetMind(Type05AI mind)
        {
            Mind = mind;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake mind robot {mind.NetworkObjectId} at {Now:F3}: takes body {_taken.Body} ({_taken.Source}, {_taken.Outcome}), wake at {_wakeAt:F3}"));
        }

        public static void OnMindRemoved(Type05AI mind, int body)
        {
            if (!ReferenceEquals(Mind, mind))
            {
                return;
            }
            Mind = null;
            _holding = false;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake mind robot {mind.NetworkObjectId} removed at {Now:F3} in body {body}: dormant bodies {Rules.DormantCount()}"));
        }

        public static void OnBodyRemoved(int body)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake body {body} removed at {Now:F3}: dormant bodies {Rules.DormantCount()}"));
            if (Mind != null)
            {
                Mind.OnBodyRemovedHandover(body);
            }
        }

        public static void OnLanded()
        {
            Type05Config config = Plugin.ModConfig;
            var random = new System.Random(StartOfRound.Instance.randomMapSeed + 5);
            double delay = Type05WakeRules.WakeDelaySeconds(config.WakeDelayMinMinutes.Value,
                config.WakeDelayMaxMinutes.Value, random.NextDouble());
            _wakeAt = Now + delay;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake landed at {Now:F3}: dormant bodies {Rules.DormantCount()}, the first wake comes after {delay:F1} s, at {_wakeAt:F3}"));
        }

        public static void OnShipLeave()
        {
            Rules.Close();
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] wake ship leaves at {Now:F3}: no more wakes or handovers; mind {MindText()}"));
            if (Mind != null)
            {
                Mind.OnShipLeaveHandover();
            }
        }

        private static Type05SpawnDecision Decide(Type05SpawnSource source, Vector3? near)
        {
            int body = Rules.NearestDormant(near);
            Type05SpawnOutcome outcome = Type05WakeRules.Outcome(source, RoundActive && !Rules.Closed, Mind != null,
                body, Now >= _wakeAt, Plugin.ModConfig.NoBodyRoll.Value);
            return new Type05SpawnDecision
            {
                Outcome = outcome,
                Body = outcome == Type05SpawnOutcome.WakeNow || outcome == Type05SpawnOutcome.Hold ? body : -1,
                Source = source,
            };
        }

        private static void Reserve(Type05SpawnDecision decision, EnemyVent vent)
        {
            _pending = decision;
            _pendingVent = vent;
            HasPending = true;
        }

        private static void Take(Type05SpawnDecision decision)
        {
            _taken = decision;
            _holding = decision.Outcome == Type05SpawnOutcome.Hold;
        }

        private static string MindText() => Mind != null
            ? Mind.NetworkObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "none";
    }

    /// <summary>The round's body rules as Type05Wake holds them.</summary>
    internal sealed class Type05WakeRules
    {
        public Type05WakeRules(int bodyCount)
        {
            BodyCount = bodyCount;
        }

        public int BodyCount { get; }

        /// <summary>True once the round no longer allows wakes or handovers.</summary>
        public bool Closed { get; private set; }

        /// <summary>A placed body still standing asleep, or resting since the mind left it.</summary>
        public bool IsDormant(int body)
        {
            return body >= 0 && body < BodyCount && Type05Body.TryGet(body, out Type05Body shell)
                && shell.State.Mode is Type05BodyMode.Sleep or Type05BodyMode.Resting;
        }

        internal void Close() => Closed = true;

        internal int DormantCount()
        {
            int count = 0;
            for (int i = 0; i < BodyCount; i++)
            {
                if (IsDormant(i)) count++;
            }
            return count;
        }

        /// <summary>The dormant body nearest a point, the first one without a point; -1 for none.</summary>
        internal int NearestDormant(Vector3? point)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < BodyCount; i++)
            {
                if (!IsDormant(i) || !Type05Bodies.TryGetPose(i, out Vector3 position, out _))
                {
                    continue;
                }
                float distance = point.HasValue ? Vector3.Distance(point.Value, position) : i;
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// One mind per round: it rises from a dormant body, at once for a forced spawn or once the
        /// wake delay is over, and holds still in it before. Without a body the config decides.
        /// </summary>
        internal static Type05SpawnOutcome Outcome(Type05SpawnSource source, bool open, bool hasMind, int body,
            bool delayOver, Type05NoBodyRoll noBody)
        {
            if (!open || hasMind)
            {
                return Type05SpawnOutcome.Decline;
            }
            if (body >= 0)
            {
                return delayOver || source == Type05SpawnSource.Forced ? Type05SpawnOutcome.WakeNow : Type05SpawnOutcome.Hold;
            }
            return noBody == Type05NoBodyRoll.RiseWhereSpawned ? Type05SpawnOutcome.RiseInPlace : Type05SpawnOutcome.Decline;
        }

        /// <summary>The game's risk letters: A and the S grades are high, B medium, the rest low.</summary>
        internal static Type05RiskBand Band(string riskLevel)
        {
            string risk = (riskLevel ?? string.Empty).Trim();
            if (risk.StartsWith("A", StringComparison.Ordinal)
                || risk.StartsWith("S", StringComparison.Ordinal) && !risk.Equals("Safe", StringComparison.OrdinalIgnoreCase))
            {
                return Type05RiskBand.High;
            }
            return risk.StartsWith("B", StringComparison.Ordinal) ? Type05RiskBand.Medium : Type05RiskBand.Low;
        }

        internal static int BodiesFor(Type05RiskBand band, int low, int medium, int high)
        {
            int count = band == Type05RiskBand.High ? high : band == Type05RiskBand.Medium ? medium : low;
            return Mathf.Clamp(count, Type05DormantTuning.MinBodies, Type05DormantTuning.MaxBodies);
        }

        /// <summary>Seconds from landing to the first wake: roll (0..1) between the bounds, each held to the allowed minutes.</summary>
        internal static double WakeDelaySeconds(float minMinutes, float maxMinutes, double roll)
        {
            float min = Mathf.Clamp(minMinutes, Type05DormantTuning.WakeDelayFloorMinutes, Type05DormantTuning.WakeDelayCeilingMinutes);
            float max = Mathf.Clamp(maxMinutes, Type05DormantTuning.WakeDelayFloorMinutes, Type05DormantTuning.WakeDelayCeilingMinutes);
            // A maximum below the minimum waits the minimum.
            return 60.0 * (min + Math.Max(0f, max - min) * roll);
        }
    }
}
