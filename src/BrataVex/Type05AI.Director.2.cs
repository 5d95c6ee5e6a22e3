namespace BrataVex;

using DunGen;
using GameNetcodeStuff;
using System;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

// Dynamic director, part of the search loop. When the robot is quiet it is either sent back
// to a cold trail, a place where a player was searched for earlier, or given a hint point in
// a zone around a live, targetable player inside the facility. Under pressure the robot can
// also be withdrawn away from a player.
public sealed partial class Type05AI : EnemyAI
{
    private void StartDirector(double now, Type05Config config, int strength)
    {
        _directorRunning = true;
        _directorTickAt = now;
        // Resetting the deferred count means the first nonzero count after start is always logged.
        _trailsDeferred = 0;
        _director.Start(now);
        Type05DirectorProfile tuning = Type05DirectorTuning.Profile(strength);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director begin robot {NetworkObjectId} at {now:F3}: {_director.Slots} slots, strength {strength} (release {tuning.Release:F0}, pressure {tuning.PressureSeconds:F0} s, rest {tuning.RestMin:F0}-{tuning.RestMax:F0} s, reach x{tuning.Reach:F2}, interval x{tuning.Interval:F2}), interval {config.DirectorIntervalSeconds.Value:F1} s, radius {config.DirectorRadius.Value:F2} m, relief {config.DirectorReliefSeconds.Value:F1} s, adaptive pressure {Flag(config.AdaptivePressure.Value)}, cold trails {Flag(config.ColdTrails.Value)}, first attempt {_director.NextHint:F3}"));
    }

    // The director is switched off: records, trails, relief and withdrawal are forgotten, and
    // a director search still under way is ended on the next step.
    private void StopDirector(double now)
    {
        _director.Clear();
        _directorRunning = false;
        // StepDirector consumes this flag to end a director search that is still running.
        _directorStopped = true;
        _withdrawPending = false;
        _withdrawLeg = false;
        _orderClient = ulong.MaxValue;
        _searchTrailOwner = ulong.MaxValue;
        _directorNoPlayer = false;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director off robot {NetworkObjectId} at {now:F3}: records, trails, relief and withdrawal cleared"));
    }

    // A client left or was replaced: whatever pointed at that player is dropped.
    private void DirectorGone(ulong clientId, double now)
    {
        // Only pointers to this client are dropped. A running order goes on, without an owner.
        if (_searchTrailOwner == clientId)
        {
            _searchTrailOwner = ulong.MaxValue;
        }
        if (_orderClient == clientId)
        {
            _orderClient = ulong.MaxValue;
        }
        if (_withdrawPending && _withdrawClient == clientId)
        {
            _withdrawPending = false;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw dropped robot {NetworkObjectId} at {now:F3} client {clientId}: gone, from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}"));
        }
    }

    // The owner a cold trail is stored under: the client while it holds a director record,
    // otherwise none.
    private ulong TrailOwner(ulong clientId)
    {
        // ulong.MaxValue means no owner; ClientText prints it as none.
        if (_director == null || !_directorRunning || _director.SlotOf(clientId) < 0)
        {
            return ulong.MaxValue;
        }
        return clientId;
    }

    private static bool DirectorActive(Type05Phase phase) => phase switch
    {
        Type05Phase.Idle or Type05Phase.Walking or Type05Phase.Turning or Type05Phase.Working
            or Type05Phase.Attacking or Type05Phase.Inspecting => true,
        _ => false,
    };

    // True when the robot is engaged with this owner: hunting it, verifying it or catching it.
    internal bool Engages(int slot, ulong clientId) =>
        _hunt != null && _hunt.Active && _hunt.Slot == slot && _hunt.ClientId == clientId ||
        _senses != null && _senses.Verifying && _senses.VerifySlot == slot
        && _senses.VerifyClientId == clientId ||
        _catchLive && _catchSlot == slot && _catchClientId == clientId;

    private Type05DirectorPursuit DirectorPursuit(Type05State state, bool active)
    {
        // Precedence for the pursued target is catch, then hunt, then verify; with none of them,
        // slot stays -1 and client stays ulong.MaxValue.
        bool catching = CatchHolds;
        Type05SensePhase phase = state.SensePhase;
        Type05DirectorPursuit p = new()
        {
            Pursuing = catching || phase == Type05SensePhase.Hunting || phase == Type05SensePhase.Verifying,
            Slot = -1, ClientId = ulong.MaxValue,
            Available = active && phase == Type05SensePhase.Quiet && !catching && !DoorBusy,
            // Not while searching at a hint: that search was not caused by a real clue.
            InvestigatingReal = phase == Type05SensePhase.Investigating ||
                (phase == Type05SensePhase.Searching && _searchSource != Type05SearchSource.Hint),
        };
        if (catching)
        {
            p.Slot = _catchSlot;
            p.ClientId = _catchClientId;
        }
        else if (phase == Type05SensePhase.Hunting && _hunt != null && _hunt.Active)
        {
            p.Slot = _hunt.Slot;
            p.ClientId = _hunt.ClientId;
        }
        else if (phase == Type05SensePhase.Verifying && _senses != null && _senses.Verifying)
        {
            p.Slot = _senses.VerifySlot;
            p.ClientId = _senses.VerifyClientId;
        }
        bool seen = LastSaw(p.Slot, p.ClientId);
        // A distance is given only when the target was seen last; otherwise it is infinity, so the
        // rate does not depend on a stale position.
        p.Rate = Type05DirectorRules.PursuitRate(catching, seen, seen ? _senses.FeetDistance(p.Slot) : float.PositiveInfinity);
        return p;
    }

    // Marks a withdrawal away from the player's anchor, or its feet when there is none; the
    // next director step applies or drops it.
    private void PendWithdrawal(int slot, PlayerControllerB player, int strength, double now)
    {
        // The anchor is preferred over the feet; with neither an anchor nor a player, nothing is
        // pended.
        bool anchored = _director.TryGetAnchor(slot, out Type05Point start);
        if (!anchored)
        {
            if (player == null)
            {
                return;
            }
            start = ToPoint(player.transform.position);
        }
        _withdrawPending = true;
        _withdrawPendingFrom = start;
        _withdrawPendingUntil = now + Type05DirectorTuning.WithdrawalSeconds(Type05DirectorTuning.Profile(strength));
        _withdrawSlot = slot;
        // The client comes from the director record for the slot, not from the player;
        // DirectorGone compares against this value.
        _withdrawClient = _director.Client(slot);
        // Snapshot of the stimulus count; ApplyWithdrawal compares it to detect a newer clue.
        _withdrawStimuli = _stimuli;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director withdraw pending robot {NetworkObjectId} at {now:F3} slot {slot} client {_withdrawClient}: from {PointText(start)} ({(anchored ? "anchor" : "feet")}), until {_withdrawPendingUntil:F3}"));
    }

    private void StepDirector(double clipNow)
    {
        // The stopped flag waits here until door work ends, so a director search is ended at most
        // once and never in the middle of door work.
        if (_directorStopped)
        {
            // Switched off: once no door work is under way, a director search ends.
            if (DoorBusy)
            {
                return;
            }
            _directorStopped = false;
            // Any non-real source ends here, both hints and cold trails; a real search keeps
            // running.
            if (State.SensePhase == Type05SensePhase.Searching && _searchSource != Type05SearchSource.Real)
            {
                EndSearch("director off", clipNow);
            }
            return;
        }
        double now = RuleNow;
        // A pending withdrawal is handled before the availability checks, so it is decided even
        // while the robot is busy; ApplyWithdrawal makes its own checks.
        if (_withdrawPending)
        {
            ApplyWithdrawal(now, clipNow);
            return;
        }
        // Three gates: the robot is free, the next hint time has come, and no relief period is
        // running.
        if (!DirectorAvailable(now) || now < _director.NextHint || _director.Relieved(now))
        {
            return;
        }
        Type05Config config = Plugin.ModConfig;
        // A due cold trail goes before a new hint.
        if (config.ColdTrails.Value && VisitTrail(now, config, clipNow))
        {
            return;
        }
        SendHint(now, config, clipNow);
    }

    private bool DirectorAvailable(double now)
    {
        if (_director == null || !_directorRunning)
        {
            return false;
        }
        Type05State state = State;
        Type05Phase phase = state.Phase;
        // Attacking and Inspecting count for DirectorActive but not here, so no new order starts
        // while the robot is in those phases.
        bool working = phase == Type05Phase.Idle || phase == Type05Phase.Walking
            || phase == Type05Phase.Turning || phase == Type05Phase.Working;
        if (!working || _step == MotionStep.Asleep
            || _step == MotionStep.SenseStand || state.SensePhase != Type05SensePhase.Quiet
            || CatchBusy || DoorBusy || EnemyStun.IsStunned(this) || _rebooting
            || _senseMove != 0 || _walkDropped != 0)
        {
            return false;
        }
        if (_hearing != null && _hearing.Pending.Active)
        {
            return false;
        }
        return _director.Quiet(now);
    }

    // Applies the pending withdrawal unless it is late, the robot is catching or at door
    // work, or the robot is busy with something that does not concern the withdrawn player.
    private void ApplyWithdrawal(double now, double clipNow)
    {
        // The pending flag is cleared before any check, so each pending withdrawal is used once:
        // stored, applied or dropped, and never retried on a later step.
        _withdrawPending = false;
        Type05SensePhase sense = State.SensePhase;
        ulong client = _withdrawClient;
        bool late = now >= _withdrawPendingUntil;
        // A changed stimulus count since PendWithdrawal means a new clue, hunt or investigation
        // arrived in between; it only counts as superseding while the robot is not quiet.
        bool superseded = _stimuli != _withdrawStimuli && sense != Type05SensePhase.Quiet;
        string block = null;
        // This branch does not look at CatchBusy, so a superseded withdrawal is still stored while
        // catching; only lateness and door work drop it.
        if (!late && superseded && !DoorBusy)
        {
            block = "stored only (superseded by a real clue)";
        }
        else if (!late && !CatchBusy && !DoorBusy)
        {
            if (sense == Type05SensePhase.Searching)
            {
                // Only the withdrawn client's own work is cut. A director order for another
                // client, or a real search for another client, leaves block null and the
                // withdrawal is dropped.
                block = _searchSource != Type05SearchSource.Real
                    ? (_orderClient == client ? "order ends" : null)
                    : (_searchClientId == client ? "search cut" : null);
            }
            else if (sense == Type05SensePhase.Investigating)
            {
                block = _senses.ClueSlot == _withdrawSlot && _senses.ClientId(_withdrawSlot) == client
                    ? "investigation given up" : null;
            }
            else if (sense == Type05SensePhase.Quiet)
            {
                // Plain work, with no sense activity, always gives way to a withdrawal that is not
                // late.
                block = "work";
            }
        }
        if (block == null)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw dropped robot {NetworkObjectId} at {now:F3} client {client}: from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}, robot {(late ? "late" : CatchBusy ? "catching" : DoorBusy ? "door work" : sense.ToString())}"));
            return;
        }
        _director.BeginWithdrawal(_withdrawPendingFrom, _withdrawPendingUntil);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director withdraw applied robot {NetworkObjectId} at {now:F3} client {client}: {block}, from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}"));
        if (superseded)
        {
            // The real clue keeps what the robot is doing; only the withdrawal is stored.
            return;
        }
        if (sense == Type05SensePhase.Searching)
        {
            if (_searchSource != Type05SearchSource.Real)
            {
                // A director order simply ends.
                EndSearch("withdraw", clipNow);
                return;
            }
            // A real search is cut short.
            _hunt.ShortenSearch(now + 6d);
            return;
        }
        if (sense == Type05SensePhase.Investigating)
        {
            _senses.Outcome(-1, false, false);
            WriteSense(Type05ClipPlan.EndSense(State));
            StopForSense(SenseNext.FreshStop, "withdraw", clipNow);
            return;
        }
        // Only these motion steps are stopped; any other step is left to finish.
        if (_step == MotionStep.Glance || _step == MotionStep.Turn || _step == MotionStep.SmoothTurn
            || _step == MotionStep.HoleWait || _step == MotionStep.Walk)
        {
            StopForSense(SenseNext.FreshStop, "withdraw", clipNow);
        }
    }

    // Picks the withdrawal point: up to twelve AI nodes near the robot are snapped onto the
    // NavMesh, one far enough from the withdrawal start is chosen and routed to.
    private bool WithdrawalStop()
    {
        double now = RuleNow;
        if (_director == null || !_director.WithdrawalActive(now) || allAINodes == null)
        {
            return false;
        }
        Vector3 self = transform.position;
        Type05Point from = _director.WithdrawalFrom;
        Vector3 fromVector = ToVector(from);
        float start = Vector3.Distance(self, fromVector);
        _nodesInRange.Clear();
        for (int i = 0; i < allAINodes.Length; i++)
        {
            if (allAINodes[i] != null && Vector3.Distance(allAINodes[i].transform.position, self) <= 38.1f)
            {
                _nodesInRange.Add(i);
            }
        }
        Type05WorkLoop.SampleOrder(_nodesInRange.Count, _random, _sampleOrder);
        // At most twelve nodes are sampled. _withdrawNodes and _withdrawAway must hold at least
        // twelve entries, because samplesUsed can reach that count.
        int samples = Math.Min(_sampleOrder.Count, 12);
        float nodeSnap = Type05BodyTuning.Metres(NodeSnapUnits);
        int mask = agent.areaMask;
        int samplesUsed = 0;
        for (int n = 0; n < samples; n++)
        {
            // _sampleOrder holds indexes into _nodesInRange, which in turn holds indexes into
            // allAINodes.
            if (NavMesh.SamplePosition(allAINodes[_nodesInRange[_sampleOrder[n]]].transform.position,
                    out NavMeshHit nodeHit, nodeSnap, mask))
            {
                _withdrawNodes[samplesUsed] = nodeHit.position;
                _withdrawAway[samplesUsed] = Vector3.Distance(nodeHit.position, fromVector);
                samplesUsed++;
            }
        }
        int chosen = Type05DirectorRules.PickWithdrawal(start, _withdrawAway, samplesUsed);
        // This figure only appears in the log; the choice itself is made by PickWithdrawal.
        float required = start + 7.62f;
        if (chosen >= 0 && RouteTo(_withdrawNodes[chosen]) == NavMeshPathStatus.PathComplete)
        {
            float walk = 0f;
            // Route length is the sum of the corner legs. For example, corners (0,0,0), (3,0,4)
            // and (3,0,10) give 5 + 6 = 11 m.
            for (int i = 1; i < _cornerCount; i++)
            {
                walk += Vector3.Distance(_corners[i - 1], _corners[i]);
            }
            _noStopLogged = false;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw selected robot {NetworkObjectId} at {now:F3}: from {PointText(from)}, distance {start:F2} m, required {required:F2} m, point ({_stop.x:F2}, {_stop.y:F2}, {_stop.z:F2}) {Vector3.Distance(_stop, fromVector):F2} m away, route {walk:F2} m, until {_director.WithdrawalUntil:F3}"));
            return true;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director withdraw unavailable robot {NetworkObjectId} at {now:F3}: from {PointText(from)}, distance {start:F2} m, required {required:F2} m, {samplesUsed} of {samples} sampled nodes on the NavMesh, {(chosen < 0 ? "none far enough" : "route none")}, until {_director.WithdrawalUntil:F3}"));
        return false;
    }

    // The withdrawal point was reached: the leg is made.
    private void WithdrawalArrived(Vector3 position)
    {
        _withdrawLeg = false;
        if (_director == null)
        {
            return;
        }
        Type05Point from = _director.WithdrawalFrom;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director withdraw arrived robot {NetworkObjectId} at {RuleNow:F3}: ({position.x:F2}, {position.y:F2}, {position.z:F2}) {Vector3.Distance(position, ToVector(from)):F2} m from {PointText(from)}, until {_director.WithdrawalUntil:F3}"));
    }

    private bool VisitTrail(double now, Type05Config config, double clipNow)
    {
        int expired = _director.ExpireTrails(now);
        if (expired > 0)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail expired robot {NetworkObjectId} at {now:F3}: {expired} trails, count {_director.TrailCount}"));
        }
        int trail = _director.DueTrail(now, out int deferred);
        // Logged only when the deferred count changes, not on every step.
        if (deferred != _trailsDeferred)
        {
            _trailsDeferred = deferred;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail deferred robot {NetworkObjectId} at {now:F3}: {deferred} due trails wait for a calm owner, count {_director.TrailCount}"));
        }
        if (trail < 0)
        {
            return false;
        }
        Type05Point point = _director.TrailPoint(trail);
        ulong owner = _director.TrailOwner(trail);
        if (!RevisitPoint(point, out Type05Point visit, out float path))
        {
            _director.TrailFailed(trail, now);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail failed robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, no reachable NavMesh point, due {_director.TrailDue(trail):F3}, count {_director.TrailCount}"));
            return false;
        }
        _director.TrailAccepted(trail);
        float approach = Type05DirectorRules.ApproachSeconds(path, config.WalkSpeed.Value);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] cold trail accepted robot {NetworkObjectId} at {now:F3}: point {PointText(point)} -> {PointText(visit)}, owner {ClientText(owner)}, path {path:F2} m, count {_director.TrailCount}"));
        BeginOrder(Type05SearchSource.ColdTrail, visit, approach, owner, now, clipNow);
        // The revisit is recorded after the order starts, using the configured interval.
        _director.RevisitBegun(now, config.DirectorIntervalSeconds.Value);
        return true;
    }

    // Where the robot may stand for a trail: a NavMesh point close to the stored one, on the
    // same floor and reachable by path from the robot.
    private bool RevisitPoint(Type05Point trail, out Type05Point point, out float length)
    {
        point = default;
        length = 0f;
        // The sample radius is the square root of 5.16128, about 2.27 m. A hit may still fail the
        // 2.032 m planar check below.
        if (!NavMesh.SamplePosition(ToVector(trail), out NavMeshHit hit, Mathf.Sqrt(5.16128f), agent.areaMask))
        {
            return false;
        }
        point = ToPoint(hit.position);
        // The vertical limit keeps the point on the stored point's floor; a nearby hit one storey
        // up or down is refused.
        return Type05Point.PlanarDistance(trail, point) <= 2.032f
            && Math.Abs(point.Y - trail.Y) <= 1.016f
            && _world.PathLength(ToPoint(transform.position), point, out length);
    }

    // A hint: a live, targetable player inside the facility is selected and a reachable point
    // in a zone around that player is ordered. Up to three players are tried, then the
    // attempt counts as failed.
    private void SendHint(double now, Type05Config config, double clipNow)
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        // Slots past either the player array or the director's slot count are never selectable.
        int ourSlots = Math.Min(players.Length, _director.Slots);
        for (int slot = 0; slot < _directorSelectable.Length; slot++)
        {
            PlayerControllerB p = slot < ourSlots ? players[slot] : null;
            // The player in a slot must still be the client the record was made for, so a
            // replacement client in that slot is not targeted. A player being caught right now is
            // excluded.
            _directorSelectable[slot] = p != null && p.isPlayerControlled && !p.isPlayerDead
                && p.actualClientId == _director.Client(slot) && p.isInsideFactory
                && PlayerIsTargetable(p, false, false, true)
                && !(_catchLive && _catchSlot == slot && _catchClientId == p.actualClientId);
            _directorTried[slot] = false;
        }
        // Adaptive selection needs both adaptive pressure and search tactics to be on.
        bool adaptive = config.AdaptivePressure.Value && config.SearchTactics.Value;
        int strength = config.DirectorStrength.Value;
        int attempts = 3;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            int slot = _director.Select(now, adaptive, _directorSelectable, _directorTried);
            if (slot < 0)
            {
                _director.NoPlayer(now);
                // The no-player log is written once for each run of empty selections; a successful
                // selection re-arms it.
                if (!_directorNoPlayer)
                {
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] director attempt no player robot {NetworkObjectId} at {now:F3}: retrying every 2 s until a player is selectable"));
                }
                _directorNoPlayer = true;
                return;
            }
            _directorNoPlayer = false;
            // The slot is marked tried before its zone is built, so a zone failure still counts as
            // tried for the next Select.
            _directorTried[slot] = true;
            ulong owner = _director.Client(slot);
            Type05Point feet = ToPoint(players[slot].transform.position);
            _director.Zone(slot, feet, now, config.DirectorRadius.Value, strength, adaptive, out Type05DirectorZone zone);
            float radius = zone.Radius;
            Type05Point hintPoint;
            float path;
            bool found = HintPoint(zone.Anchor, radius, feet, out hintPoint, out path);
            if (!found)
            {
                // No point in the zone: one more look in a larger zone, capped.
                radius = Math.Min(22.86f, radius * 1.8f);
                found = HintPoint(zone.Anchor, radius, feet, out hintPoint, out path);
            }
            if (!found)
            {
                _director.ZoneFailed(slot, now);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director attempt failed robot {NetworkObjectId} at {now:F3} slot {slot} client {owner}: no hint point within {radius:F2} m of {PointText(zone.Anchor)}, zone failures {_director.ZoneFailures(slot)}, excluded until {_director.ZoneFailureUntil(slot):F3}"));
                continue;
            }
            // Measured before Assigned updates the record.
            double quiet = now - _director.LastEncounter(slot);
            _director.Assigned(slot, now, config.DirectorIntervalSeconds.Value, strength);
            float approach = Type05DirectorRules.ApproachSeconds(path, config.WalkSpeed.Value);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director hint robot {NetworkObjectId} at {now:F3} slot {slot} client {owner}: anchor {PointText(zone.Anchor)} ({(zone.FromNoise ? "noise" : "grid")}), point {PointText(hintPoint)}, radius {radius:F2} m, anchor distance {Type05Point.Distance(hintPoint, zone.Anchor):F2} m, player distance {Type05Point.Distance(hintPoint, feet):F2} m, quiet {quiet:F1} s, interval {_director.NextHint - now:F2} s, path {path:F2} m, approach {approach:F1} s"));
            BeginOrder(Type05SearchSource.Hint, hintPoint, approach, owner, now, clipNow);
            _director.HintBegun(slot, now);
            return;
        }
        _director.AttemptsFailed(now);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director attempt failed robot {NetworkObjectId} at {now:F3}: {attempts} attempts, failures {_director.FailedAttempts}, next {_director.NextHint:F3}"));
    }

    // Random points around the anchor are snapped onto the NavMesh; the first one the rules
    // accept and the robot can reach by path is the hint point. At most twelve draws and four
    // accepted candidates.
    private bool HintPoint(Type05Point anchor, float radius, Type05Point feet, out Type05Point point, out float length)
    {
        point = default;
        length = 0f;
        int mask = agent.areaMask;
        Type05Point self = ToPoint(transform.position);
        int tries = 0;
        int attempts = 12;
        int found = 0;
        int wanted = 4;
        // The loop stops after twelve draws or four rule-accepted candidates. Candidates without a
        // path still count toward the four, so at most four path queries run.
        while (tries < attempts && found < wanted)
        {
            tries++;
            double direction = _random.NextDouble() * 2d * Math.PI;
            // Draws never fall closer than a quarter of the radius to the anchor; for radius 10
            // the minimum is 2.5 m.
            float distance = radius * (0.25f + 0.75f * (float)_random.NextDouble());
            Vector3 sample = new(
                anchor.X + distance * (float)Math.Cos(direction),
                anchor.Y,
                anchor.Z + distance * (float)Math.Sin(direction));
            if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, 2.032f, mask))
            {
                continue;
            }
            Type05Point candidate = ToPoint(hit.position);
            if (!Type05DirectorRules.HintPointOk(candidate, anchor, radius, feet))
            {
                continue;
            }
            found++;
            if (_world.PathLength(self, candidate, out length))
            {
                point = candidate;
                return true;
            }
        }
        // PathLength may have written a length for a rejected candidate, so it is reset on
        // failure.
        length = 0f;
        return false;
    }

    // The common ordering step for a hint and for a trail revisit: the search machinery takes
    // the point and the approach time.
    private void BeginOrder(Type05SearchSource source, Type05Point point, float approach, ulong owner,
        double now, double clipNow)
    {
        // The owner is kept only here; the search itself starts with no slot and no client.
        _orderClient = owner;
        string kind = source == Type05SearchSource.Hint ? "director hint" : "cold trail";
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director order begin robot {NetworkObjectId} at {now:F3}: {source}, point {PointText(point)}, approach {approach:F1} s, for client {ClientText(owner)}"));
        BeginSearch(-1, ulong.MaxValue, ToVector(point), kind, false, clipNow, source, approach);
    }

    // A real clue of a player arrived during a director order: the search becomes a real one
    // for that client.
    private void PromoteOrder(ulong clientId, string clue, double now)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director order promote robot {NetworkObjectId} at {now:F3}: {_searchSource} by {clue}, client {ClientText(clientId)}"));
        _searchSource = Type05SearchSource.Real;
        _searchClientId = clientId;
        // The trail owner is set only while this client holds a director record; otherwise it is
        // none.
        _searchTrailOwner = TrailOwner(clientId);
        // A promoted order is a real search and takes no pending restart with it.
        _searchRestartDue = false;
    }

    // The search point is stored as a cold trail under the search's trail owner.
    private void RecordColdTrail(double now)
    {
        if (_director == null || !_directorRunning || !Plugin.ModConfig.ColdTrails.Value)
        {
            return;
        }
        Type05Point point = _hunt.SearchPoint;
        ulong owner = _searchTrailOwner;
        bool evicted;
        // False means a duplicate was refused and nothing was stored.
        if (!_director.RecordTrail(point, owner, now, _random.NextDouble(), out evicted))
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail duplicate robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, count {_director.TrailCount}"));
            return;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] cold trail stored robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, due {_director.TrailDue(_director.TrailCount - 1):F3}, count {_director.TrailCount}{(evicted ? ", oldest evicted" : "")}"));
    }

    // A new clue, hunt or investigation: the director is told and the stimulus count rises.
    private void DirectorStimulus(double now)
    {
        if (_director == null)
        {
            return;
        }
        _director.Stimulus(now);
        // ApplyWithdrawal reads this counter to spot clues that arrive after a withdrawal is
        // pended.
        _stimuli++;
    }

    // A noise made by a player is passed to the director with its hearing range.
    private void DirectorNoise(in Type05Noise noise, double now)
    {
        // Noises with no client behind them never reach the director.
        if (_director == null || !_directorRunning || !noise.HasClient)
        {
            return;
        }
        _director.Noise(noise.Slot, noise.ClientId, noise.Kind,
            Type05Hearing.Range(noise.Loudness, noise.Kind, HearingSettings()), noise.Position, now);
    }

    // A player escaped: counted while adaptive pressure and search tactics are on.
    private void DirectorEscape(double now)
    {
        Type05Config config = Plugin.ModConfig;
        if (_director == null || !_directorRunning || !config.AdaptivePressure.Value || !config.SearchTactics.Value)
        {
            return;
        }
        _director.Escaped(now, true);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director escape robot {NetworkObjectId} at {now:F3}: escapes {_director.Escapes}"));
    }

    // Log entries for a director record that was created, removed or replaced, and for the
    // cold trails that lost their owner with it.
    private void LogRecord(int slot, Type05DirectorTrack track, ulong before, ulong clientId,
        PlayerControllerB player, double now)
    {
        // A missing player is logged as left, not died.
        string dead = player == null || !player.isPlayerDead ? "left" : "died";
        string detail = track switch
        {
            Type05DirectorTrack.Created => FormattableString.Invariant($"created client {clientId}"),
            Type05DirectorTrack.Removed => FormattableString.Invariant($"removed client {before} ({dead})"),
            _ => FormattableString.Invariant($"removed client {before} (replaced), created client {clientId}"),
        };
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] director record robot {NetworkObjectId} at {now:F3} slot {slot}: {detail}"));
        int orphaned = _director.OrphanedTrails;
        if (orphaned > 0)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail orphaned robot {NetworkObjectId} at {now:F3} slot {slot}: {orphaned} trails of client {before} lost their owner, count {_director.TrailCount}"));
        }
    }

    private static string ClientText(ulong clientId) =>
        clientId == ulong.MaxValue ? "none" : clientId.ToString(CultureInfo.InvariantCulture);

    private static string PointText(Type05Point point) =>
        FormattableString.Invariant($"({point.X:F2}, {point.Y:F2}, {point.Z:F2})");

    private void OnHostWeldVanished(ulong door, int weldId, string reason)
    {
        // Only a trap on this very door is cleared.
        if (_trap.Active && _trap.Door == door)
        {
            ClearTrap(reason);
        }
    }

    // Network door ledger: host-written door records that every client mirrors and
    // reconciles its doors with.
    private void AwakeDoorLedger()
    {
        // A NetworkList has to exist before the object spawns, so it is created in Awake and not
        // at spawn.
        _doorLedger = new NetworkList<Type05DoorRecord>();
        // Refusal log times start before any clock so the first log is immediate.
        Array.Fill(_pressRefusalLogAt, double.NegativeInfinity);
    }

    private void OnNetworkSpawnDoorLedger()
    {
        // The handler is subscribed first. Records that already exist when a client joins are
        // reconciled directly below, since they arrive without a change event.
        _doorLedger.OnListChanged += OnDoorLedgerChanged;
        if (_doorLedger.Count > 0)
        {
            ReconcileDoors();  // records already standing when this client joined
        }
        if (IsServer)
        {
            // The door map is built only on the host, which is the only writer of the ledger.
            BrataVex.World.Type05DoorMap.EnsureBuilt();
        }
    }

    private void OnNetworkDespawnDoorLedger()
    {
        // Unsubscribing stops a despawned robot from reconciling on later list events.
        _doorLedger.OnListChanged -= OnDoorLedgerChanged;
        ReleaseDoorsHere("despawn");
    }

    private void OnDoorLedgerChanged(NetworkListEvent<Type05DoorRecord> _)
    {
        ReconcileDoors();
    }

    private void UpdateDoorLedger()
    {
        if (_doorReconcile)
        {
            ReconcileDoors();
        }
        if (_sealGuardPending)
        {
            Type05State state = State;
            ApplySealGuard(state);
        }
    }

    // Host-only writers of the door ledger.
    internal int HostCommitWeld(BrataVex.World.Type05DoorGroup group, Vector3 seamLocal)
    {
        // Returns 0 when refused.
        if (!IsServer || !IsSpawned || group == null || !group.Spawned || !group.HasGeometry)
        {
            return 0;
        }
        // The clamped value is used for both integrity and its maximum, so a new weld starts at
        // full strength.
        int max = Type05DoorRules.ClampIntegrity(Plugin.ModConfig.WeldIntegrity.Value);
        Type05DoorRecord record = NewRecord(group, seamLocal);
        record.Status = 1;  // welded
        record.Integrity = (ushort)max;
        record.MaxIntegrity = (ushort)max;
        // This weld replaces whatever other robots hold on the same door.
        DropFromOtherRobots(group.Id, "weld");
        WriteDoorRecord(group.Id, record, "weld");
        return record.WeldId;
    }

    internal bool HostCommitCut(BrataVex.World.Type05DoorGroup group)
    {
        if (!IsServer || !IsSpawned || group == null || !group.Spawned)
        {
            return false;
        }
        DropFromOtherRobots(group.Id, "cut");
        // The previous record is read after other robots were cleared, so it can only be this
        // robot's own.
        int previous = IndexOfDoor(group.Id);
        // Whether the door was welded, and its weld id, are read before WriteDoorRecord replaces
        // the record.
        bool wasWelded = previous >= 0 && _doorLedger[previous].Status == 1;
        int oldWeld = previous >= 0 ? _doorLedger[previous].WeldId : 0;
        // A cut keeps the earlier seam; with no earlier record the seam is Vector3.zero.
        Type05DoorRecord record = NewRecord(group, previous >= 0 ? _doorLedger[previous].Seam : Vector3.zero);
        record.Status = 2;  // cut
        WriteDoorRecord(group.Id, record, "cut");
        // A trap on the weld is cleared only after the cut record is written.
        if (wasWelded)
        {
            OnHostWeldVanished(group.Id, oldWeld, "cut");
        }
        return true;
    }

    // Removes every welded record at once.
    internal void HostReleaseWelds(string reason)
    {
        if (!IsServer || _doorLedger == null)
        {
            return;
        }
        // Walks from the tail so removals do not shift the entries not yet reached.
        for (int entry = _doorLedger.Count - 1; entry >= 0; entry--)
        {
            Type05DoorRecord old = _doorLedger[entry];
            if (old.Status != 1)
            {
                continue;
            }
            ulong door = DoorId(old);
            _doorLedger.RemoveAt(entry);
            LogLedger(door, old, "removed", reason);
            OnHostWeldVanished(door, old.WeldId, reason);
        }
    }

    // Removes the record of one door.
    internal void HostDropDoor(ulong door, string reason)
    {
        if (!IsServer || _doorLedger == null)
        {
            return;
        }
        int entry = IndexOfDoor(door);
        if (entry < 0)
        {
            return;
        }
        Type05DoorRecord old = _doorLedger[entry];
        _doorLedger.RemoveAt(entry);
        LogLedger(door, old, "removed", reason);
        // A trap is cleared only when the removed record was a weld; cut records are removed
        // without touching the trap.
        if (old.Status == 1)
        {
            OnHostWeldVanished(door, old.WeldId, reason);
        }
    }
}
