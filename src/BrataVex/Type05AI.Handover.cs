/*
 * Moves one controlling mind among the bodies held in _ledger and picks the body through the
 * handover paths: a depleted or destroyed robot, the end of a work stop, a chase or early search
 * that another body is nearer to, a sleeping body that notices a player, or an ambush ahead of a
 * moving player. Each path picks a body and passes the vetoes, then TryHandover records the
 * transfer in the ledger, moves the robot to that body's pose and starts a wake.
 * UpdateHandoverWake waits out the wake clip and hands control to ResumeAfterHandover, which uses
 * the carried target, carried noise and search state to choose what comes next. Noises from
 * players, explosions and body impacts go through Admit into a throttled queue that DrainNoises
 * empties. The time fields are compared against RuleNow or the clip clock.
 */
using System;
using System.Globalization;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using BrataVex.World;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex;

public sealed partial class Type05AI
{
    /// <summary>
    /// Handles a robot that has been depleted or destroyed. Nothing happens until the ledger is
    /// ready. The robot must be in Shutdown or Dying and must have settled for 0.5 clip-seconds
    /// since NoteDepletion. For example, with _depletedAt 10.0, a call at 10.4 returns and a call
    /// at 10.5 goes on.
    /// </summary>
    private void UpdateDepletionHandover(double clipNow)
    {
        if (_ledger is null || !_ledger.Ready)
        {
            return;
        }
        // Eligibility changes are logged before the phase gate, so they appear even while the
        // robot is working normally.
        LogEligibleBodies(clipNow);
        Type05Phase phase = State.Phase;
        if ((phase != Type05Phase.Shutdown && phase != Type05Phase.Dying) ||
            clipNow - _depletedAt < 0.5)
        {
            return;
        }

        // The kind decides two things later: whether cooling bodies may be entered, and which mode
        // TryHandover records for the body left behind.
        Type05HandoverKind kind = phase == Type05Phase.Shutdown
            ? Type05HandoverKind.Depleted
            : Type05HandoverKind.Destroyed;
        double ruleNow = RuleNow;
        if (Refused(kind, ruleNow, clipNow))
        {
            return;
        }
        // When a living player caused the depletion, the search starts where that player stood at
        // the time (recorded by NoteDepletedBy), so the mind reappears in the body nearest them.
        // Otherwise the search starts at the robot's own position.
        Type05Point origin = ToPoint(_depletedByPlayer ? _depletedByPoint : transform.position);
        int nextBody = Type05HandoverRules.NearestEligible(_ledger, origin, clipNow);
        // Only a destroyed robot falls back to a cooling body. A depleted robot with no eligible
        // body is rejected as NoCandidate. TryHandover applies the same cooling rule again.
        bool cooling = nextBody < 0 && kind == Type05HandoverKind.Destroyed;
        if (cooling)
        {
            nextBody = Type05HandoverRules.NearestCooling(_ledger, origin, clipNow);
        }
        if (nextBody < 0)
        {
            Reject(kind, HandoverReject.NoCandidate, ruleNow);
            return;
        }

        LogChoose(kind, nextBody, ruleNow, FormattableString.Invariant(
            $"from ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}) of {(_depletedByPlayer ? "the hitter" : "the robot")}, cooling {Flag(cooling)}"));
        // The result is discarded because TryHandover logs its own rejections. While the phase
        // holds, a later call of this method can try again.
        _ = TryHandover(kind, nextBody, ruleNow, clipNow);
    }

    /// <summary>
    /// Returns false when no handover wake is pending. Otherwise it returns true for the whole
    /// wake, so the caller can skip its other behavior. Once the wake clip has run out, it clears
    /// the flag and resumes. It passes _handoverWakeEnd as the clip time, so resumed timers start
    /// from the wake's scheduled end and not from the later tick that noticed it.
    /// </summary>
    private bool UpdateHandoverWake(double clipNow)
    {
        if (!_handoverWake)
        {
            return false;
        }
        if (clipNow < _handoverWakeEnd)
        {
            return true;
        }
        _handoverWake = false;
        ResumeAfterHandover(RuleNow, _handoverWakeEnd);
        return true;
    }

    private void ResumeAfterHandover(double ruleNow, double clipNow)
    {
        // The player to follow is the live hunt handle if there is one, otherwise the target
        // carried by TryHandover. Slot -1 means no one.
        int slot = -1;
        ulong clientId = 0;
        if (_hunt.Active)
        {
            slot = _hunt.Slot;
            clientId = _hunt.ClientId;
        }
        else if (_hasCarriedTarget)
        {
            slot = _carriedTargetSlot;
            clientId = _carriedTargetClient;
        }

        TargetReadout target = default;
        // With no slot, ReadTarget is not called, read stays Lost and target keeps its default.
        TargetRead read = slot != -1 ? ReadTarget(slot, clientId, out target) : TargetRead.Lost;
        // A target that can no longer be read is cancelled with a logged reason. The hunt handle
        // and chase are dropped, and slot becomes -1, so WakeNext sees no living target.
        if (slot != -1 && read == TargetRead.Lost)
        {
            LogHandoverCancel(GoneReason(slot, clientId), FormattableString.Invariant($"target {slot}/{clientId}"), ruleNow);
            if (_hunt.Active)
            {
                _hunt.ClearHandle();
                _senses.EndChase();
            }
            slot = -1;
        }

        // A carried noise whose player no longer holds the same slot with the same client is
        // dropped. Noises with no client are kept.
        if (_hasHandoverNoise && _handoverNoise.HasClient &&
            !HoldsSlot(_handoverNoise.Slot, _handoverNoise.ClientId))
        {
            LogHandoverCancel(GoneReason(_handoverNoise.Slot, _handoverNoise.ClientId),
                FormattableString.Invariant($"noise {_handoverNoise.Source} of {_handoverNoise.Slot}/{_handoverNoise.ClientId}"),
                ruleNow);
            _hasHandoverNoise = false;
        }

        bool targetAlive = slot != -1;
        bool targetVisible = targetAlive && read == TargetRead.Read &&
            Type05Sight.Visible(target.Sample, _sensesSettings);
        // These values are copied before ClearCarried wipes the carried fields, because the switch
        // below still needs the noise and the carried point.
        bool searching = _handoverSearching;
        bool hunting = _hunt.Active;
        bool hasNoise = _hasHandoverNoise;
        Type05Noise noise = _handoverNoise;
        Vector3 carriedPoint = _carriedTargetPoint;
        // The next step follows from five facts: whether the target lives, whether it is visible,
        // whether a noise is carried, whether a search was carried, and whether an ambush is live
        // and still inside its wait window.
        Type05WakeNext next = Type05HandoverRules.WakeNext(targetAlive, targetVisible,
            hasNoise, searching, _ambushLive && ruleNow < _ambushUntil);
        ClearCarried();
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover resume robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: body {_ledger.Current}, next {next}, slot {slot} client {(targetAlive ? clientId.ToString(CultureInfo.InvariantCulture) : "none")}, visible {Flag(targetVisible)}"));
        // A live ambush that WakeNext did not choose ends as expired. When Ambush is chosen,
        // BeginAmbushHold takes over instead.
        if (_ambushLive && next != Type05WakeNext.Ambush)
        {
            EndAmbush("expired", ruleNow);
        }
        // The new body re-evaluates its head lamp, and the next lamp probe is scheduled 0.3
        // rule-seconds later. A new sense state is written only when the lamp actually changes.
        bool lamp = EvaluateAutoLamp(State.HeadLampOn);
        _lampProbeAt = ruleNow + 0.3;
        if (lamp != State.HeadLampOn)
        {
            WriteSense(Type05ClipPlan.WithLamp(State, lamp, _sensesSettings.LampRange, _sensesSettings.LampBeamWidth));
        }
        // A carried search that will not go on is switched off and logged with the step that
        // replaces it.
        if (searching && next != Type05WakeNext.Search)
        {
            _senses.Searching = false;
            LogSearchEnd("handover", next.ToString(), ruleNow);
        }
        // The hunt handle survives only into Idle and Search, where EndHunt or ResumeSearch still
        // use it. For every other choice, Hunt included, it is cleared here. The Hunt branch then
        // starts again from ReadNewTarget.
        if (hunting && next != Type05WakeNext.Idle && next != Type05WakeNext.Search)
        {
            _hunt.ClearHandle();
            _senses.EndChase();
        }

        switch (next)
        {
            case Type05WakeNext.Hunt:
                // A hunt that was already running restarts its chase clock at the wake.
                // ChaseHandover's minimum-chase check therefore counts from here and not from
                // before the transfer.
                if (hunting)
                {
                    _chaseSince = ruleNow;
                    _senses.ChasedSlot = slot;
                    ResetHuntLines();
                    ReadNewTarget(slot, clientId, ruleNow);
                    WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, slot, 0));
                    HuntFromStand(clipNow, "handover");
                }
                else
                {
                    // Without a running hunt, the carried target and the point where it was last
                    // seen start a fresh sighting.
                    ResumeSighting(slot, clientId, target, carriedPoint, ruleNow, clipNow);
                }
                break;
            case Type05WakeNext.Search:
                // A living but unseen target either ends the running hunt as TargetLost or starts
                // a new search at the carried point. With no target left, the hunt's stored search
                // resumes, and the robot looks toward its search point.
                if (targetAlive)
                {
                    if (hunting)
                    {
                        EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
                    }
                    else
                    {
                        BeginSearch(-1, clientId, carriedPoint, "handover", false, clipNow);
                    }
                }
                else
                {
                    _hunt.ResumeSearch();
                    _senseLook = SearchLook(ToVector(_hunt.SearchPoint));
                    _senseHasLook = true;
                    _lastLookWrite = ruleNow;
                    WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Searching, -1, 0));
                    if (_hunt.Tactics) PlanSearch(ruleNow);
                    StandForSense(clipNow);
                }
                break;
            case Type05WakeNext.Investigate:
                // Calling Hearing first makes sure the hearing state exists before the carried
                // noise is replayed. If the noise started no investigation and no sense phase is
                // active, the robot goes back to work.
                Hearing(StartOfRound.Instance);
                HearNoise(noise, clipNow);
                if (!_senses.Investigating && State.SensePhase == Type05SensePhase.None)
                {
                    StartWork(clipNow);
                }
                break;
            case Type05WakeNext.Ambush:
                BeginAmbushHold(ruleNow, clipNow);
                break;
            default:
                StartWork(clipNow);
                break;
        }
    }

    private void StartWork(double start)
    {
        // The loop must begin before NextStop schedules its first stop from the given start time.
        BeginLoop();
        NextStop(start);
    }

    private void ClearCarried()
    {
        // Resets every piece of state carried across a handover. Slot -1 and client 0 mean no
        // target.
        _handoverSearching = false;
        _hasHandoverNoise = false;
        _handoverNoise = default;
        _hasCarriedTarget = false;
        _carriedTargetSlot = -1;
        _carriedTargetClient = 0;
        _carriedTargetPoint = default;
    }

    /// <summary>
    /// True only when the slot is in range and its player has the same actualClientId, is
    /// controlled and is alive. The unsigned cast makes a negative slot such as -1 fail the same
    /// bound check as one past the end.
    /// </summary>
    private static bool HoldsSlot(int slot, ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round == null ? null : round.allPlayerScripts;
        PlayerControllerB player = players != null && (uint)slot < (uint)players.Length
            ? players[slot] : null;
        return player != null && player.actualClientId == clientId &&
            player.isPlayerControlled && !player.isPlayerDead;
    }

    /// <summary>
    /// Reports "identity-changed" only when the slot now holds a controlled player with a different
    /// client id. A dead player on the same client, an empty slot or an out-of-range slot all
    /// report "target-lost".
    /// </summary>
    private static string GoneReason(int slot, ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round == null ? null : round.allPlayerScripts;
        PlayerControllerB player = players != null && (uint)slot < (uint)players.Length
            ? players[slot] : null;
        return player == null || !player.isPlayerControlled || player.actualClientId == clientId
            ? "target-lost" : "identity-changed";
    }

    /// <summary>
    /// Without a ready ledger this returns false and schedules nothing. Otherwise it stops the
    /// agent, idles in HandoverWait and sets the work handover for half a rule-second later, when
    /// UpdateHandover calls WorkHandover.
    /// </summary>
    private bool ScheduleWorkHandover(double start)
    {
        if (_ledger is null || !_ledger.Ready)
        {
            return false;
        }
        StopAgent();
        EnterIdle(start);
        _step = MotionStep.HandoverWait;
        _workHandoverAt = RuleNow + 0.5;
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order each call: a due work handover, then ambush and proximity, then
    /// a search intercept at most every 0.5 rule-seconds, then an ambush handover. It returns true
    /// when one of them took over the tick.
    /// </summary>
    private bool UpdateHandover(double clipNow)
    {
        if (_ledger is null || !_ledger.Ready)
        {
            return false;
        }
        double ruleNow = RuleNow;
        if (ruleNow >= _workHandoverAt)
        {
            // The timer is disarmed before the step is checked. It therefore fires once even if
            // the robot has left HandoverWait since it was scheduled, and in that case the later
            // checks still run this tick.
            _workHandoverAt = double.PositiveInfinity;
            if (_step == MotionStep.HandoverWait)
            {
                WorkHandover(ruleNow, clipNow);
                return true;
            }
        }
        if (UpdateAmbush(ruleNow, clipNow) || ProximityHandover(ruleNow, clipNow))
        {
            return true;
        }
        // Search intercepts and ambush handovers are only considered during a Real search. Both
        // share the 0.5-second _handoverCheckAt throttle with ChaseHandover.
        if (State.SensePhase != Type05SensePhase.Searching ||
            _searchSource != Type05SearchSource.Real ||
            ruleNow < _handoverCheckAt)
        {
            return false;
        }
        _handoverCheckAt = ruleNow + 0.5;
        // During the early part of the search, the radius comes from TransferRadius. It uses the
        // robot's distance to the last known point and is given the takeover distance and twice
        // that distance.
        if (Type05HandoverRules.InWindow(ruleNow, _earlySearchUntil))
        {
            Type05Point point = _hunt.LastKnown;
            float takeover = Plugin.ModConfig.TakeoverDistance.Value;
            float radius = Type05HandoverRules.TransferRadius(
                Vector3.Distance(transform.position, ToVector(point)), takeover,
                2f * takeover);
            if (CloserBodyHandover(Type05HandoverKind.SearchIntercept, point, radius, ruleNow, clipNow))
            {
                return true;
            }
        }
        return AmbushHandover(ruleNow, clipNow);
    }

    private void WorkHandover(double ruleNow, double clipNow)
    {
        // The decision starts as "continue" and changes to "none-eligible" or "transfer". Anything
        // but a transfer resumes the work loop, so a refused or failed handover still ends the
        // wait.
        string decision = "continue";
        if (!Refused(Type05HandoverKind.Work, ruleNow, clipNow))
        {
            // PickWork gets a fresh random integer for each call, together with _handoverIndices.
            int index = Type05HandoverRules.PickWork(
                _ledger, clipNow, _random.Next(), _handoverIndices);
            if (index < 0)
            {
                decision = "none-eligible";
            }
            else
            {
                LogChoose(Type05HandoverKind.Work, index, ruleNow,
                    FormattableString.Invariant($"stops {_loop.Done}/{_loop.Target}"));
                if (TryHandover(Type05HandoverKind.Work, index, ruleNow, clipNow))
                {
                    decision = "transfer";
                }
            }
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover work robot {NetworkObjectId} at {ruleNow:F3}: stops {_loop.Done}/{_loop.Target}, decision {decision}"));
        if (decision != "transfer")
        {
            StartWork(clipNow);
        }
    }

    private bool ChaseHandover(Vector3 feet, double ruleNow, double clipNow)
    {
        // Shares the 0.5-second _handoverCheckAt throttle with the search intercept in
        // UpdateHandover. A rejection still uses up the check.
        if (_ledger is null || !_ledger.Ready || ruleNow < _handoverCheckAt)
        {
            return false;
        }
        _handoverCheckAt = ruleNow + 0.5;
        Type05Config config = Plugin.ModConfig;
        // A chase must have lasted TransferDelay since _chaseSince before a handover is allowed.
        // ResumeAfterHandover resets _chaseSince after each wake.
        if (!Type05HandoverRules.PursuitLongEnough(
            _chaseSince, ruleNow, config.TransferDelay.Value))
        {
            Reject(Type05HandoverKind.Chase, HandoverReject.MinimumChase, ruleNow);
            return false;
        }
        float takeover = config.TakeoverDistance.Value;
        // For a chase, TransferRadius is given a quarter of the takeover distance and the full
        // distance, together with the robot's distance to the target's feet.
        float radius = Type05HandoverRules.TransferRadius(
            Vector3.Distance(transform.position, feet),
            0.25f * takeover,
            takeover);
        return CloserBodyHandover(Type05HandoverKind.Chase, ToPoint(feet),
            radius, ruleNow, clipNow);
    }

    private void NoteDepletion(double clipNow)
    {
        // The time stamp feeds the 0.5-second settle in UpdateDepletionHandover and the veto
        // inputs.
        _depletedAt = clipNow;
        if (_ledger is not null && _ledger.Ready)
        {
            PrepareMind();
        }
        // A depletion that lands during a handover wake abandons that wake. The hunt handle, sense
        // outcome and carried state are cleared, so ResumeAfterHandover never runs for it.
        if (!_handoverWake)
        {
            return;
        }
        _handoverWake = false;
        _hunt.ClearHandle();
        _senses.Outcome(-1, false, false);
        ClearCarried();
    }

    private void NoteDepletedBy(PlayerControllerB player)
    {
        // Only a controlled, living player counts. Otherwise the flag is false and the older slot,
        // client and point stay as they were. Every reader in this file checks _depletedByPlayer
        // before using them.
        _depletedByPlayer = player != null && player.isPlayerControlled && !player.isPlayerDead;
        if (!_depletedByPlayer)
        {
            return;
        }
        _depletedBySlot = (int)player.playerClientId;
        _depletedByClient = player.actualClientId;
        _depletedByPoint = player.transform.position;
    }

    private bool HoldsFallForHandover()
    {
        if (_ledger is null || !_ledger.Ready)
        {
            return false;
        }
        // Counts the bodies other than the current one that Survives reports true for. The mind
        // can move on when at least one exists.
        int survivors = 0;
        for (int i = 0; i < _ledger.Count; i++)
        {
            if (i != _ledger.Current && _ledger.Survives(i))
            {
                survivors++;
            }
        }
        bool holds = survivors > 0;
        // A false result is logged every time. A true result is logged only once until a false
        // result resets _finalHoldLogged.
        if (!holds || !_finalHoldLogged)
        {
            _finalHoldLogged = holds;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover final robot {NetworkObjectId} at {RuleNow:F3}: body {_ledger.Current}, survivors {survivors}, policy {(holds ? "mind-moves" : "last-body")}"));
        }
        return holds;
    }

    internal void OnBodyRemovedHandover(int body)
    {
        if (_ledger is not null && _ledger.Ready)
        {
            // If the removed body is the one the mind is in, a live ambush held from it ends as
            // well.
            _ledger.MarkRemoved(body);
            if (body == _ledger.Current)
            {
                EndAmbush("body-removed", RuleNow);
            }
        }
    }

    internal void OnShipLeaveHandover()
    {
        if (_ledger is null)
        {
            return;
        }
        // Closing the round cancels a live ambush and logs it.
        if (_ambushLive)
        {
            LogHandoverCancel("round-closed", FormattableString.Invariant(
                $"ambush until {_ambushUntil:F3}"), RuleNow);
            _ambushLive = false;
        }
        // Positive infinity marks no pending work handover.
        if (double.IsPositiveInfinity(_workHandoverAt))
        {
            return;
        }
        LogHandoverCancel("round-closed", "work", RuleNow);
        // Negative infinity makes the next UpdateHandover call reach the pending check at once,
        // and that call goes on to WorkHandover if the step is still HandoverWait.
        _workHandoverAt = double.NegativeInfinity;
    }

    private void OnNetworkDespawnHandover()
    {
        if (_ledger is null)
        {
            return;
        }
        // Collects everything still pending into one comma-separated list, so the despawn gets a
        // single cancel line.
        string pending = double.IsPositiveInfinity(_workHandoverAt) ? null : "work";
        if (_handoverWake)
        {
            pending = (pending != null ? pending + ", " : string.Empty) + FormattableString.Invariant(
                $"wake into body {_ledger.Current}");
        }
        if (_ambushLive)
        {
            pending = (pending != null ? pending + ", " : string.Empty) + FormattableString.Invariant(
                $"ambush until {_ambushUntil:F3}");
        }
        if (pending != null)
        {
            LogHandoverCancel("actor-despawn", pending, RuleNow);
        }
        // After this the ledger-guarded methods here return early, and no wake, work handover or
        // ambush stays armed.
        _ledger = null;
        _handoverWake = false;
        _workHandoverAt = double.PositiveInfinity;
        _ambushLive = false;
        _ambushHolding = false;
        ClearCarried();
    }

    private bool Refused(Type05HandoverKind kind, double ruleNow, double clipNow)
    {
        // The veto is cast to a reject reason by its underlying number, so the two enums' values
        // must line up for the logged reason to be correct.
        Type05HandoverVeto veto = HandoverVeto(kind, clipNow);
        if (veto == Type05HandoverVeto.None)
        {
            return false;
        }
        Reject(kind, (HandoverReject)veto, ruleNow);
        return true;
    }

    private Type05HandoverVeto HandoverVeto(Type05HandoverKind kind, double clipNow)
    {
        Type05State state = State;
        // A round counts as active only when the wake says it is running and its rules are not
        // closed.
        bool roundActive = Type05Wake.RoundActive && !Type05Wake.Rules.Closed;
        bool stunned = ObnoTec.Shared.EnemyStun.IsStunned(this);
        bool scanning = ScanActive(clipNow);
        bool bodyPresent = Type05Body.TryGet(_ledger.Current, out _);
        var inputs = new Type05HandoverInputs(kind, FirstWakeDone, roundActive, isEnemyDead,
            stunned, CatchBusy, DoorBusy, scanning, bodyPresent,
            state.Phase, state.SensePhase, clipNow, _depletedAt, true);
        // The first Veto call passes true as its final input. Voluntary kinds whose veto is None
        // or CurrentGone go on to RetireSpotClear, and that physics query runs only in this case.
        // If the spot is not clear, Veto is run again with false, so the rules can answer
        // differently.
        Type05HandoverVeto veto = Type05HandoverRules.Veto(in inputs);
        if (!Type05HandoverRules.IsVoluntary(kind) ||
            (veto != Type05HandoverVeto.None && veto != Type05HandoverVeto.CurrentGone ||
             RetireSpotClear()))
        {
            return veto;
        }
        inputs = new Type05HandoverInputs(kind, FirstWakeDone, roundActive, isEnemyDead,
            stunned, CatchBusy, DoorBusy, scanning, bodyPresent,
            state.Phase, state.SensePhase, clipNow, _depletedAt, false);
        return Type05HandoverRules.Veto(in inputs);
    }

    private bool RetireSpotClear()
    {
        Vector3 position = transform.position;
        // Combines the distance to the nearest door, the distance to the nearest peer and whether
        // anything blocking stands in the robot's spot.
        Type05DoorMap.NearestDoor(position, out float doorDistance, out float peerDistance);
        return Type05HandoverRules.RetireSpotOk(doorDistance, peerDistance,
            RetireOverlaps(position));
    }

    private bool RetireOverlaps(Vector3 position)
    {
        // Builds a capsule between BodyBlockerBottom and BodyBlockerTop, with each end moved
        // inward by the radius so the round caps stay inside those heights. For example, radius
        // 0.4, bottom 0.1 and top 2.0 give ends at 0.5 and 1.6 above the position. Max keeps the
        // head from going below the foot when the span is shorter than twice the radius.
        StartOfRound round = StartOfRound.Instance;
        float radius = Plugin.BodyBlockerRadius;
        float bottom = Plugin.BodyBlockerBottom + radius;
        Vector3 capsuleFoot = position + Vector3.up * bottom;
        Vector3 capsuleHead = position + Vector3.up *
            Mathf.Max(bottom, Plugin.BodyBlockerTop - radius);
        // With no round, only the body blocker layer is queried.
        int mask = (round != null ? round.playersMask : 0) | (1 << Plugin.BodyBlockerLayer);
        // The NonAlloc query fills _retireHits and ignores triggers. It reports at most as many
        // hits as the array holds.
        int hitCount = Physics.OverlapCapsuleNonAlloc(
            capsuleFoot, capsuleHead, radius, _retireHits, mask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            Collider hit = _retireHits[i];
            // The robot's own colliders are skipped.
            if (hit == null || hit.transform.IsChildOf(transform))
            {
                continue;
            }
            PlayerControllerB player = hit.GetComponentInParent<PlayerControllerB>();
            // A collider under a player counts only if that player is controlled and alive. A dead
            // player's collider is not tested as a body. A collider with no player parent counts
            // when a Type05Body is above it.
            if (player != null
                ? player.isPlayerControlled && !player.isPlayerDead
                : hit.GetComponentInParent<Type05Body>() != null)
            {
                return true;
            }
        }
        return false;
    }

    private void Reject(Type05HandoverKind kind, HandoverReject reason, double ruleNow)
    {
        Type05State state = State;
        // The key puts the reason in the upper bits and, only for Sense or Phase rejects, the
        // current sense or phase value in the low 8 bits. A change of phase therefore counts as a
        // new reject.
        int key = ((int)reason << 8) | (int)(reason == HandoverReject.Sense
            ? state.SensePhase : reason == HandoverReject.Phase
                ? (Type05SensePhase)state.Phase : Type05SensePhase.None);
        int index = (int)kind;
        // For each kind, a reject is logged only when its key differs from the last logged key and
        // at least one rule-second has passed since that log. For example, Scan at 5.0 is logged,
        // Door at 5.4 is skipped, Door at 6.1 is logged, and Door at 9.0 is skipped.
        if (key == _rejectKey[index] ||
            ruleNow - _rejectAt[index] < 1.0)
        {
            return;
        }
        _rejectKey[index] = key;
        _rejectAt[index] = ruleNow;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover reject robot {NetworkObjectId} at {ruleNow:F3} ({HandoverKindText(kind)}): reason {HandoverRejectText(reason, in state)}"));
    }

    private void LogChoose(Type05HandoverKind kind, int to, double ruleNow, string detail)
    {
        // Reads _ledger.Generation, so this is only reached with a ledger present.
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover choose robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation} ({HandoverKindText(kind)}): body {_ledger.Current} -> {to}, {detail}"));
    }

    private void LogHandoverCancel(string reason, string pending, double ruleNow)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover cancel robot {NetworkObjectId} at {ruleNow:F3}: reason {reason}, pending {pending}"));
    }

    private void LogInvariant(double ruleNow)
    {
        // Without a RoundManager, the counts and power log as zero. Otherwise, peers counts the
        // spawned enemies that are Type05AI.
        RoundManager round = RoundManager.Instance;
        int total = 0;
        int peers = 0;
        float power = 0;
        if (round != null)
        {
            total = round.SpawnedEnemies.Count;
            for (int i = 0; i < total; i++)
            {
                if (round.SpawnedEnemies[i] is Type05AI) peers++;
            }
            power = round.currentEnemyPower;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover invariant robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: body {_ledger.Current}, enemies {total}, type05 {peers}, power {power:F1}, type count {enemyType.numberSpawned}"));
    }

    private static string HandoverKindText(Type05HandoverKind kind)
    {
        switch (kind)
        {
            case Type05HandoverKind.Chase: return "chase";
            case Type05HandoverKind.SearchIntercept: return "search";
            case Type05HandoverKind.Work: return "work";
            case Type05HandoverKind.Proximity: return "proximity";
            case Type05HandoverKind.Sound: return "sound";
            case Type05HandoverKind.HuntedSound: return "hunted sound";
            case Type05HandoverKind.Ambush: return "ambush";
            case Type05HandoverKind.Depleted: return "depleted";
            // Destroyed and any kind not listed above both read as "destroyed".
            default: return "destroyed";
        }
    }

    private static string HandoverRejectText(HandoverReject reason, in Type05State state)
    {
        switch (reason)
        {
            case HandoverReject.FirstWake: return "first-wake-pending";
            case HandoverReject.RoundClosed: return "round-closed";
            case HandoverReject.Dead: return "dead";
            case HandoverReject.Stunned: return "stunned";
            case HandoverReject.Catch: return "catch";
            case HandoverReject.Door: return "door";
            case HandoverReject.Scan: return "scan";
            // Phase and Sense rejects include the current value, which is why the state is passed
            // in.
            case HandoverReject.Phase: return "phase " + state.Phase;
            case HandoverReject.Sense: return "sense " + state.SensePhase;
            case HandoverReject.Settling: return "settling";
            case HandoverReject.RetireSpot: return "retire-spot";
            case HandoverReject.CurrentGone: return "current-gone";
            case HandoverReject.Ineligible: return "ineligible";
            case HandoverReject.NoCandidate: return "no-candidate";
            case HandoverReject.MinimumChase: return "minimum-chase";
            case HandoverReject.OutsideRadius: return "outside-radius";
            case HandoverReject.NoCompletePath: return "no-complete-path";
            // EqualOrLonger and any reason not listed above both read as "equal-or-longer".
            default: return "equal-or-longer";
        }
    }

    internal static Type05AI Listening
    {
        get
        {
            // Gives the wake's mind only on the server, while it is spawned, and while its phase
            // can hear. Otherwise it gives null.
            Type05AI mind = Type05Wake.Mind;
            return mind != null && mind.IsServer && mind.IsSpawned &&
                Type05DamageRules.Hears(mind.State.Phase)
                    ? mind : null;
        }
    }

    internal static Type05AI NoiseMind
    {
        get
        {
            // Like Listening, but also gives the mind while its director is running, so the
            // director can receive noises the robot cannot hear.
            Type05AI mind = Type05Wake.Mind;
            return mind != null && mind.IsServer && mind.IsSpawned &&
                (mind._directorRunning || Type05DamageRules.Hears(mind.State.Phase))
                    ? mind : null;
        }
    }

    internal void HearPlayer(Type05NoiseSource source, PlayerControllerB player,
        Vector3 position, bool crouched, bool sprinting, ulong key)
    {
        StartOfRound round = StartOfRound.Instance;
        // Noises from missing, uncontrolled or dead players are ignored, and so is any noise when
        // no round exists.
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || round == null)
        {
            return;
        }
        // The slot is taken from playerClientId and must fall inside allPlayerScripts.
        int slot = (int)player.playerClientId;
        if ((uint)slot >= (uint)round.allPlayerScripts.Length)
        {
            return;
        }
        Type05Noise noise = Type05NoiseTable.Describe(source, slot, ToPoint(position), crouched, sprinting);
        // The noise is tagged with the sender's client id. ResumeAfterHandover uses it to drop the
        // noise if the slot changes hands.
        noise = noise.FromClient(player.actualClientId);
        Admit(round, in noise, key);
    }

    internal void HearExplosion(Vector3 position)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null)
        {
            // Explosions belong to no player, so they carry slot -1 and throttle key 0.
            Type05Noise noise = Type05NoiseTable.Describe(
                Type05NoiseSource.Explosion, -1, ToPoint(position), false, false);
            Admit(round, in noise, 0);
        }
    }

    /// <summary>
    /// True once the senses exist. Body impacts before that are ignored.
    /// </summary>
    internal bool FirstWakeDone => _senses != null;

    internal void HearBodyImpact(Vector3 point)
    {
        StartOfRound round = StartOfRound.Instance;
        if (!FirstWakeDone || round == null)
        {
            return;
        }
        Type05Noise noise = Type05NoiseTable.Describe(
            Type05NoiseSource.BodyImpact, -1, ToPoint(point), false, false);
        Admit(round, in noise, 0);
    }

    private void Admit(StartOfRound round, in Type05Noise noise, ulong key)
    {
        double ruleNow = RuleNow;
        // The director sees every admitted noise, even while the robot's phase cannot hear.
        DirectorNoise(noise, ruleNow);
        if (!Type05DamageRules.Hears(State.Phase))
        {
            return;
        }
        Type05HearingState hearing = Hearing(round);
        // A throttled noise is logged as ignored, with its distance and hearing range, and goes no
        // further.
        if (!hearing.Throttle.Admit(noise, key, ruleNow))
        {
            IgnoreNoise(noise, ruleNow,
                Vector3.Distance(transform.position, ToVector(noise.Position)),
                Type05Hearing.Range(noise.Loudness, noise.Kind, HearingSettings()),
                false, false, "throttled");
            return;
        }
        // When the queue refuses the noise, it is dropped. The warning is rate-limited for each
        // source and slot through NoiseLines.
        if (!hearing.Enqueue(noise) &&
            hearing.NoiseLines.Allow(hearing.NoiseLineKey(noise.Source, noise.Slot), ruleNow))
        {
            Plugin.Log.LogWarning(FormattableString.Invariant(
                $"[Type05] sense noise robot {NetworkObjectId} at {ruleNow:F3} {noise.Source} slot {noise.Slot}: the queue already holds {32} noises; dropped"));
        }
    }

    private Type05HearingState Hearing(StartOfRound round)
    {
        // Created once, on the first call, and sized to the number of player slots at that moment.
        if (_hearing != null)
        {
            return _hearing;
        }
        _hearing = new Type05HearingState(round.allPlayerScripts.Length);
        int mask = round.collidersAndRoomMask;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense hearing start robot {NetworkObjectId} at {RuleNow:F3}: {_hearing.Slots} slots, wall mask {mask} ({LayerNames(mask)}), wall line ends {NoiseWallLift:F2} m above the noise"));
        return _hearing;
    }

    private static string LayerNames(int mask)
    {
        // Lists each set bit as its number and layer name, joined by commas. For example, a mask
        // with bits 0 and 2 set gives two entries, layer 0 then layer 2, and an empty mask gives
        // an empty string.
        StringBuilder names = new StringBuilder();
        for (int layer = 0; layer < 32; layer++)
        {
            if ((mask & (1 << layer)) == 0)
            {
                continue;
            }
            if (names.Length > 0)
            {
                names.Append(", ");
            }
            names.Append(FormattableString.Invariant($"{layer} {LayerMask.LayerToName(layer)}"));
        }
        return names.ToString();
    }

    /// <summary>
    /// Before the first wake, the senses settings come from the config.
    /// </summary>
    private Type05SensesSettings HearingSettings()
        => _senses != null ? _sensesSettings : Plugin.ModConfig.Senses;

    private void DrainNoises(double clipNow)
    {
        // Nothing is drained until hearing exists and a round is present.
        if (_hearing == null || StartOfRound.Instance == null)
        {
            return;
        }
        // The wake flag is checked again before each noise. A handover started by one noise
        // therefore stops the draining, and the rest stay queued until a later call after the
        // wake.
        while (!_handoverWake && _hearing.TryDequeue(out Type05Noise noise))
        {
            // Sleeping bodies get each noise first. The robot hears it, and may make a
            // hunted-sound handover, only when SleeperHears returns false.
            if (!SleeperHears(noise, clipNow))
            {
                HearNoise(noise, clipNow);
                HuntedNoiseHandover(noise, clipNow);
            }
        }
    }

    /// <summary>
    /// Moves the mind into body: the body left stays where the robot stood (resting, shut down or
    /// destroyed), the robot stands at the new body's pose with its pools and blood and plays the
    /// wake, and the target it was after goes along.
    /// </summary>
    private bool TryHandover(Type05HandoverKind kind, int body, double ruleNow, double clipNow)
    {
        // The vetoes are checked again here because some callers reach this method without calling
        // Refused first.
        if (Refused(kind, ruleNow, clipNow))
        {
            return false;
        }
        // Only a destroyed robot may enter a body that is still cooling.
        bool open = Type05HandoverRules.Eligible(_ledger, body, clipNow) ||
            kind == Type05HandoverKind.Destroyed && Type05HandoverRules.Cooling(_ledger, body, clipNow);
        // An eligible body whose scene object cannot be found is rejected as Ineligible too.
        if (!open || !Type05Body.TryGet(body, out Type05Body next))
        {
            Reject(kind, HandoverReject.Ineligible, ruleNow);
            return false;
        }
        // The target carried into the new body is, in order, the hunted player, the player being
        // verified, or, for involuntary kinds, the player who depleted the robot. The proximity
        // and ambush paths call Carry again after a successful handover, which overwrites this
        // choice.
        Type05State state = State;
        // Read before CancelBodyWork closes the verify.
        if (state.SensePhase == Type05SensePhase.Hunting && _hunt.Active)
        {
            Carry(_hunt.Slot, _hunt.ClientId, ToVector(_hunt.LastKnown));
        }
        else if (state.SensePhase == Type05SensePhase.Verifying)
        {
            Carry(_senses.VerifySlot, _senses.VerifyClientId, ToVector(_senses.VerifyFeet));
        }
        else if (!Type05HandoverRules.IsVoluntary(kind) && _depletedByPlayer)
        {
            Carry(_depletedBySlot, _depletedByClient, _depletedByPoint);
        }
        CancelBodyWork(ruleNow, clipNow);
        // Depleted leaves the body in Shutdown, Destroyed leaves it Destroyed, and every other
        // kind leaves it Resting. A destroyed body gets an infinite recovery time, so it never
        // takes the mind again.
        Type05BodyMode left = kind == Type05HandoverKind.Depleted ? Type05BodyMode.Shutdown
            : kind == Type05HandoverKind.Destroyed ? Type05BodyMode.Destroyed : Type05BodyMode.Resting;
        // A resting body may take the mind again once its reverse wake is over, a shut-down one once
        // it would have rebooted.
        double recoverAt = left == Type05BodyMode.Resting
            ? clipNow + Plugin.ClipLengths[(int)Type05Clip.WakeReverse]
            : left == Type05BodyMode.Shutdown
                ? Type05DamageRules.RecoverAt(clipNow, Plugin.ModConfig.RecoverySeconds.Value)
                : double.PositiveInfinity;
        int from = _ledger.Current;
        Vector3 here = transform.position;
        // The ledger records the old body at the robot's current spot and yaw, with its plate,
        // reactor and blood, and returns the new generation. Both bodies' scene objects are then
        // updated from their shown states.
        int generation = _ledger.Transfer(body, ToPoint(here), transform.eulerAngles.y, left, clipNow,
            recoverAt, state.PlateHealth, state.ReactorHealth, state.BloodLevel);
        if (Type05Body.TryGet(from, out Type05Body shell))
        {
            shell.WriteState(_ledger[from].Shown);
        }
        next.WriteState(_ledger[body].Shown);

        ref readonly Type05BodyRecord record = ref _ledger[body];
        Vector3 pose = ToVector(_ledger.Position(body));
        float yaw = record.Shown.Yaw;
        // The robot jumps to the new body's stored pose. The agent is warped too when it is
        // enabled, so navigation starts from there.
        transform.SetPositionAndRotation(pose, Quaternion.Euler(0f, yaw, 0f));
        if (agent.enabled)
        {
            agent.Warp(pose);
        }
        // Depletion had shut the doors to the robot; the new body opens them again.
        openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
        // The state ends any sense phase and takes the new body's plate, reactor and blood, with
        // the blood kill timer cleared. The transfer counter and pose are written into it
        // alongside these.
        state = Type05ClipPlan.WithPools(Type05ClipPlan.EndSense(state), record.Shown.Plate, record.Reactor);
        state.BloodLevel = record.Shown.BloodLevel;
        state.BloodKillAt = 0d;
        state.TransferGeneration++;
        state.TransferX = pose.x;
        state.TransferY = pose.y;
        state.TransferZ = pose.z;
        state.TransferYaw = yaw;
        WritePhase(Type05ClipPlan.BeginWaking(state, clipNow, body));
        // _lastTransferAt feeds the proximity gap and the ambush wait. The wake ends after one
        // Wake clip, and UpdateHandoverWake then resumes.
        _lastTransferAt = ruleNow;
        _handoverWake = true;
        _handoverWakeEnd = clipNow + Plugin.ClipLengths[(int)Type05Clip.Wake];
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] handover transfer robot {NetworkObjectId} at {ruleNow:F3} gen {generation} ({HandoverKindText(kind)}): body {from} -> {body}, left {left} at ({here.x:F2}, {here.y:F2}, {here.z:F2}), pose ({pose.x:F2}, {pose.y:F2}, {pose.z:F2}) yaw {yaw:F1}, target {(_hasCarriedTarget ? FormattableString.Invariant($"{_carriedTargetSlot}/{_carriedTargetClient}") : "none")}, wake until {_handoverWakeEnd:F3}"));
        return true;
    }

    private void Carry(int slot, ulong clientId, Vector3 point)
    {
        _hasCarriedTarget = true;
        _carriedTargetSlot = slot;
        _carriedTargetClient = clientId;
        _carriedTargetPoint = point;
    }

    /// <summary>
    /// Hands over to the eligible body nearest the point when it stands within radius of it and
    /// its route there is clearly shorter than the robot's.
    /// </summary>
    private bool CloserBodyHandover(Type05HandoverKind kind, Type05Point point, float radius, double ruleNow, double clipNow)
    {
        // Only the single body nearest the point in a straight line is tested. Its path is never
        // compared with other bodies' paths.
        int body = Type05HandoverRules.NearestEligible(_ledger, point, clipNow);
        HandoverReject reason = HandoverReject.None;
        // With no body, the point itself stands in so that the distance can still be logged.
        Type05Point from = body < 0 ? point : _ledger.Position(body);
        float distance = Type05Point.Distance(from, point);
        float bodyPath = 0f;
        float robotPath = float.PositiveInfinity;
        if (body < 0)
        {
            reason = HandoverReject.NoCandidate;
        }
        else if (distance > radius)
        {
            reason = HandoverReject.OutsideRadius;
        }
        else if (!_world.PathLength(from, point, out bodyPath))
        {
            reason = HandoverReject.NoCompletePath;
        }
        // Without a route of its own the robot loses to any body that has one.
        else if (_world.PathLength(ToPoint(transform.position), point, out robotPath)
            && bodyPath >= robotPath * Type05HandoverTuning.Advantage)
        {
            reason = HandoverReject.EqualOrLonger;
        }
        if (reason != HandoverReject.None)
        {
            Reject(kind, reason, ruleNow);
            return false;
        }
        LogChoose(kind, body, ruleNow, FormattableString.Invariant(
            $"point ({point.X:F2}, {point.Y:F2}, {point.Z:F2}), radius {radius:F2}, body distance {distance:F2}, body path {bodyPath:F2}, robot path {robotPath:F2}"));
        return TryHandover(kind, body, ruleNow, clipNow);
    }

    /// <summary>
    /// While the robot goes about its work, a sleeping body that notices a player takes the mind:
    /// any player within NoticeClose, or one it sees moving at NoticeSpeed within the proximity
    /// wake range, both nearer the body than the robot, held for the dwell time.
    /// </summary>
    private bool ProximityHandover(double ruleNow, double clipNow)
    {
        // Checks run once every ProximityTick. A skipped tick leaves the dwell untouched.
        if (ruleNow < _proximityCheckAt)
        {
            return false;
        }
        _proximityCheckAt = ruleNow + Type05HandoverTuning.ProximityTick;
        StartOfRound round = StartOfRound.Instance;
        // A check is made only when sleepers may sense, the robot is Quiet in a work phase, and
        // the gap since the last transfer is over. Otherwise the dwell is reset.
        if (!SleepersSense || round == null || State.SensePhase != Type05SensePhase.Quiet
            || !WorkPhase(State.Phase) || !Type05HandoverRules.GapOver(_lastTransferAt, ruleNow))
        {
            _proximityDwell.Clear();
            return false;
        }
        float wake = Plugin.ModConfig.ProximityWake.Value;
        Vector3 offset = EyeOffset();
        PlayerControllerB[] players = round.allPlayerScripts;
        int best = -1;
        int bestSlot = -1;
        float bestDistance = float.PositiveInfinity;
        float bestSpeed = 0f;
        // The loop stops at whichever is shorter, the player list or the tracks array.
        for (int slot = 0; slot < players.Length && slot < _proximityTracks.Length; slot++)
        {
            PlayerControllerB player = players[slot];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory
                || !PlayerIsTargetable(player, false, false, true))
            {
                continue;
            }
            Vector3 feet = player.transform.position;
            float speed = ProximitySpeed(slot, player.actualClientId, feet, ruleNow);
            // Without a camera, the player's eyes are taken as 1.5 m above the feet.
            Vector3 eyes = player.gameplayCamera != null ? player.gameplayCamera.transform.position : feet + Vector3.up * 1.5f;
            float robotDistance = Vector3.Distance(transform.position, feet);
            for (int body = 0; body < _ledger.Count; body++)
            {
                ref readonly Type05BodyState shown = ref _ledger[body].Shown;
                float distance = Vector3.Distance(new Vector3(shown.X, shown.Y, shown.Z), feet);
                // A body is considered only if it is eligible, within the proximity wake range,
                // nearer the player than the robot is, and nearer than the best pair found so far.
                // The nearest body and player pair over all players wins.
                if (!Type05HandoverRules.Eligible(_ledger, body, clipNow) || distance > wake
                    || distance >= robotDistance || distance >= bestDistance)
                {
                    continue;
                }
                Vector3 eye = BodyEye(shown, offset);
                // Within NoticeClose, any player is noticed. Beyond it, the player must move at
                // NoticeSpeed or faster and be seen with a clear line, and the line test runs only
                // once the speed passes.
                if (distance > Type05HandoverTuning.NoticeClose && (speed < Type05HandoverTuning.NoticeSpeed
                    || !BodySees(eye, shown.Yaw, feet, eyes, BodyLineClear(body, eye, eyes, round.collidersAndRoomMask))))
                {
                    continue;
                }
                best = body;
                bestSlot = slot;
                bestDistance = distance;
                bestSpeed = speed;
            }
        }
        if (best < 0)
        {
            _proximityDwell.Clear();
            return false;
        }
        // The same best body must keep noticing for Dwell before the handover goes ahead. Until
        // then this returns false.
        if (!_proximityDwell.Hold(best, ruleNow, Type05HandoverTuning.Dwell))
        {
            return false;
        }
        _proximityDwell.Clear();
        PlayerControllerB noticed = players[bestSlot];
        LogChoose(Type05HandoverKind.Proximity, best, ruleNow, FormattableString.Invariant(
            $"slot {bestSlot} client {noticed.actualClientId}, distance {bestDistance:F2}, speed {bestSpeed:F2}"));
        if (!TryHandover(Type05HandoverKind.Proximity, best, ruleNow, clipNow))
        {
            return false;
        }
        // The noticed player becomes the carried target, replacing whatever TryHandover carried.
        Carry(bestSlot, noticed.actualClientId, noticed.transform.position);
        return true;
    }

    /// <summary>
    /// During a reported search for a player seen lately and still on the move, a body standing
    /// ahead on their path takes the mind and waits for them, facing the point they are heading to.
    /// </summary>
    private bool AmbushHandover(double ruleNow, double clipNow)
    {
        Type05Config config = Plugin.ModConfig;
        int slot = _memory.ObservedSlot;
        ulong client = _searchClientId;
        // An ambush needs the Ambush and SearchTactics options, no live ambush, an expired
        // cooldown, enough time since the last transfer, and a recent observation of the searched
        // client. That client must still hold its slot, and the slot must have a track.
        if (!config.Ambush.Value || !config.SearchTactics.Value || _ambushLive || ruleNow < _nextAmbushAt
            || ruleNow - _lastTransferAt < Type05HandoverTuning.AmbushMinSinceTransfer
            || !_memory.HasObservation || _memory.ObservedClient != client
            || ruleNow - _memory.ObservationTime > Type05HandoverTuning.AmbushObservationAge
            || !HoldsSlot(slot, client) || slot >= _proximityTracks.Length)
        {
            return false;
        }
        // HoldsSlot having passed means the round and this slot exist here.
        Vector3 feet = StartOfRound.Instance.allPlayerScripts[slot].transform.position;
        // The heading is the flat move from the player's tracked feet to where they stand now. A
        // player who has not moved gives a zero heading and no ambush.
        Vector3 heading = feet - ToVector(_proximityTracks[slot].Feet);
        heading.y = 0f;
        float speed = ProximitySpeed(slot, client, feet, ruleNow);
        if (speed < Type05HandoverTuning.AmbushMinSpeed || heading.sqrMagnitude <= 0f)
        {
            return false;
        }
        heading.Normalize();
        // The watch point lies ahead along the heading. A player moving at s m/s is watched s
        // times AmbushLeadSeconds ahead, but never farther than AmbushLeadCap.
        Vector3 watch = feet + heading * Mathf.Min(speed * Type05HandoverTuning.AmbushLeadSeconds,
            Type05HandoverTuning.AmbushLeadCap);
        float robotDistance = Vector3.Distance(transform.position, watch);
        // The nearest bodies ahead of the player are tried in turn, each needing a route to the
        // watch point.
        int tried = 0;
        for (int attempt = 0; attempt < Type05HandoverTuning.AmbushCandidates; attempt++)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int body = 0; body < _ledger.Count; body++)
            {
                Vector3 at = ToVector(_ledger.Position(body));
                Vector3 flat = at - watch;
                flat.y = 0f;
                float distance = flat.magnitude;
                // A candidate must be untried and eligible, and within AmbushRadius of the watch
                // point horizontally and AmbushHeight vertically. It must stand at least
                // AmbushAhead in front of the player along the heading, and be at least
                // AmbushSaving nearer the watch point than the robot.
                if ((tried & (1 << body)) == 0 && Type05HandoverRules.Eligible(_ledger, body, clipNow)
                    && distance <= Type05HandoverTuning.AmbushRadius
                    && Mathf.Abs(at.y - watch.y) <= Type05HandoverTuning.AmbushHeight
                    && Vector3.Dot(at - feet, heading) >= Type05HandoverTuning.AmbushAhead
                    && distance + Type05HandoverTuning.AmbushSaving <= robotDistance && distance < bestDistance)
                {
                    best = body;
                    bestDistance = distance;
                }
            }
            if (best < 0)
            {
                return false;
            }
            // A body with no route to the watch point is marked tried, and the next nearest body
            // is tried, up to AmbushCandidates attempts. A refused handover ends the whole
            // attempt.
            tried |= 1 << best;
            if (!_world.PathLength(_ledger.Position(best), ToPoint(watch), out _))
            {
                continue;
            }
            LogChoose(Type05HandoverKind.Ambush, best, ruleNow, FormattableString.Invariant(
                $"slot {slot} client {client}, watch ({watch.x:F2}, {watch.y:F2}, {watch.z:F2}), speed {speed:F2}, body distance {bestDistance:F2}, robot distance {robotDistance:F2}"));
            if (!TryHandover(Type05HandoverKind.Ambush, best, ruleNow, clipNow))
            {
                return false;
            }
            // The ambush holds until AmbushWait runs out, the next one waits for the cooldown, and
            // the player becomes the carried target.
            _ambushLive = true;
            _ambushUntil = ruleNow + Type05HandoverTuning.AmbushWait;
            _ambushWatch = watch;
            _nextAmbushAt = ruleNow + Type05HandoverTuning.AmbushCooldown;
            Carry(slot, client, feet);
            return true;
        }
        return false;
    }

    /// <summary>Logs each body whose eligibility changed, at most every EligibleCheckSeconds.</summary>
    private void LogEligibleBodies(double clipNow)
    {
        // Runs at most once every EligibleCheckSeconds of rule time. Between runs, changes are not
        // logged and only the last state counts.
        double ruleNow = RuleNow;
        if (ruleNow < _eligibleCheckAt)
        {
            return;
        }
        _eligibleCheckAt = ruleNow + EligibleCheckSeconds;
        for (int body = 0; body < _ledger.Count; body++)
        {
            bool eligible = Type05HandoverRules.Eligible(_ledger, body, clipNow);
            // Only a change from the last logged value is written, with the mode, removal and
            // recovery time that explain it.
            if (eligible == _eligibleLogged[body])
            {
                continue;
            }
            _eligibleLogged[body] = eligible;
            ref readonly Type05BodyRecord record = ref _ledger[body];
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover eligible robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: body {body} {(eligible ? "eligible" : "ineligible")}, mode {record.Shown.Mode}, removed {Flag(record.Removed)}, recover at {record.RecoverAt:F3}"));
        }
    }

    /// <summary>
    /// Whether the body hears _heardNoise from where it stands, through a wall when the line from
    /// its eye to just above the noise is blocked. Leaves the distance and wall for the log.
    /// </summary>
    private bool BodyHears(int body)
    {
        // Distance is measured from the body's position, but the wall test runs from its eye to a
        // point NoiseWallLift above the noise. Both results stay in fields for the caller's log.
        ref readonly Type05BodyState shown = ref _ledger[body].Shown;
        Vector3 point = ToVector(_heardNoise.Position);
        Vector3 eye = BodyEye(shown, EyeOffset());
        _heardDistance = Vector3.Distance(new Vector3(shown.X, shown.Y, shown.Z), point);
        _heardWall = !BodyLineClear(body, eye, point + Vector3.up * NoiseWallLift,
            StartOfRound.Instance.collidersAndRoomMask);
        return Type05Hearing.CanHear(_heardNoise.Loudness, _heardNoise.Kind, _heardNoise.Extra,
            _heardDistance, _heardWall, _heardSettings);
    }

    /// <summary>Whether the body has a complete route to _heardNoise.</summary>
    private bool BodyReaches(int body)
    {
        // Only whether a complete route exists matters here. Its length is discarded.
        return _world.PathLength(_ledger.Position(body), _heardNoise.Position, out _);
    }
}
