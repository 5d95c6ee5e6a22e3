/*
 * Runs the robot's catch and its low-grab approach, and wires the Netcode lifecycle and per-frame
 * update into the other parts of the class. A catch moves through pickup (Held), an optional turn
 * to find a throw heading, launch (Thrown), damage or kill, and then ends in CloseCatch.
 * AbortCatch and FinishCatch both end there, and CloseCatch resets every _catch field it owns.
 * CacheHeldPose snapshots the robot pose and the grab socket offset, and HeldRootAt rotates that
 * snapshot to predict where the held victim would be at another yaw; ArcClear and lane planning
 * both depend on this. Effects reach the victim's client through targeted ClientRpcs, and the
 * victim answers through CatchStatusServerRpc, which is checked against the live serial, sender,
 * slot and stage. UpdateLowGrab decides each tick whether the robot grabs directly, walks to a
 * goal, waits or gives up.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Head height and floor are captured from the victim before CacheHeldPose, so later HeldRootAt
    /// predictions keep the victim's pickup geometry. On a refusal the failure details are stored
    /// and the catch is aborted. Otherwise the stage becomes Held, throw actions seed the throw
    /// plan with the current yaw, and the victim's client is told to take control.
    /// </summary>
    private void CatchPickup(PlayerControllerB victim)
    {
        var victimPosition = victim.transform.position;
        var distance = Vector3.Distance(_catchRoot, victimPosition);
        _catchHeadHeight = Type05VictimHold.HeadHeight(victim);
        _catchFloor = victimPosition.y;
        CacheHeldPose();
        // Counts as occupied when the victim is bound to a different enemy's animation, or is in a
        // special interact animation with no enemy bound.
        var body = victim.inAnimationWithEnemy != this && (victim.inAnimationWithEnemy != null || victim.inSpecialInteractAnimation);
        // Standing room is only tested for the Throw action; every other action passes with room
        // treated as available.
        var room = _catchAction != Type05CatchAction.Throw || !StandingRoomBlocked(victim, transform.position, transform.forward);
        var refusal = Type05CatchRules.PickupRefusal(victim.actualClientId == _catchClientId, victim.isPlayerDead, victim.isPlayerControlled, body, ToPoint(_catchRoot), ToPoint(victimPosition), _catchLow, room);
        if (refusal != null)
        {
            // These failure fields are not among those that CloseCatch resets, so they outlive the
            // abort below.
            _pickupFailure = refusal;
            _pickupFailureSlot = _catchSlot;
            _pickupFailureClientId = _catchClientId;
            _pickupFailureFeet = victimPosition;
            _pickupFailureRoot = transform.position;
            AbortCatch("pickup-" + refusal);
            return;
        }
        _catchStage = Type05CatchStage.Held;
        // The _catchStage field and the written State are updated together, here and in
        // CatchLaunch.
        WriteState(Type05ClipPlan.WithCatch(State, _catchSerial, _catchSlot, _catchClientId, Type05CatchStage.Held));
        // Starting yaw that UpdateHeldTurn turns from while the victim is held.
        _catchYaw = _heldRobotYaw;
        if (Type05CatchRules.Throws(_catchAction))
        {
            _throwPlan.Begin(_catchYaw);
        }
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch hold robot {NetworkObjectId} serial {_catchSerial} anchor Socket_Grab_R distance {distance:F2}"));
        CatchControlClientRpc(_catchSerial, _catchSlot, _catchClientId, VictimRpc.TargetOnly(victim));
    }

    /// <summary>
    /// Re-caches the pose so the lane is planned from where the robot actually stands and faces at
    /// launch, then moves the stage to Thrown. The launch time recorded here travels with later
    /// effect RPCs and is passed to StatusAccepted when the victim reports back.
    /// </summary>
    private void CatchLaunch(PlayerControllerB victim, double clipNow)
    {
            CacheHeldPose();
            var yaw = _heldRobotYaw;
            var root = HeldRootAt(yaw);
            var lane = Type05ThrowLane.Plan(root, _heldRobot, yaw, Type05PlayerCapsule.Of(victim), _catchThrowDistance, _catchThrowSpeed, _catchThrowLift);
            _catchStage = Type05CatchStage.Thrown;
            WriteState(Type05ClipPlan.WithCatch(State, _catchSerial, _catchSlot, _catchClientId, Type05CatchStage.Thrown));
            ForceTransformSend();
            // Later Damage RPCs resend this value, and CatchStatusServerRpc hands it to
            // StatusAccepted.
            _catchLaunchTime = clipNow;
            LogCatchLane(yaw, lane, true);
            LogCatchEffect(Type05CatchEffect.Launch, 0, lane.Speed, lane.Lift);
            CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Launch, lane.Origin, yaw, lane.Speed, lane.Lift, _catchLaunchTime, _catchThrowDamage, _catchThrowSlowSeconds, VictimRpc.TargetOnly(victim));
    }

    /// <summary>
    /// Hold actions apply throw damage with no slow. Other actions apply slap damage and slow, but
    /// only while the victim is within 2.3 units of the robot; at 2.5 units the catch aborts as
    /// "victim-moved".
    /// </summary>
    private void CatchDamage(PlayerControllerB victim)
    {
        var hold = Type05CatchRules.Holds(_catchAction);
        var front = Vector3.Distance(transform.position, victim.transform.position);
        if (!hold && front > 2.3f)
        {
            AbortCatch("victim-moved");
            return;
        }
        var damage = hold ? _catchThrowDamage : _catchSlapDamage;
        var slow = hold ? 0.0f : _catchSlapSlowSeconds;
        // With no damage and no slow nothing is sent, and _catchDamageSent stays false.
        if (damage <= 0 && slow <= 0.0f)
        {
            return;
        }
        // Only positive damage counts as damage sent, so a slow-only hit does not lead CloseCatch
        // to record a survival.
        if (damage > 0)
        {
            _catchDamageSent = true;
        }
        LogCatchEffect(Type05CatchEffect.Damage, damage, 0.0f, 0.0f);
        CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Damage, Vector3.zero, 0.0f, 0.0f, 0.0f, _catchLaunchTime, damage, slow, VictimRpc.TargetOnly(victim));
    }

    /// <summary>
    /// The flag is set before the RPC goes out; CloseCatch reads it to spare a victim who still
    /// lives afterwards.
    /// </summary>
    private void CatchKill(PlayerControllerB victim)
    {
        _catchKillSent = true;
        LogCatchEffect(Type05CatchEffect.Kill, 0, 0.0f, 0.0f);
        CatchEffectClientRpc(_catchSerial, _catchSlot, _catchClientId, (byte)Type05CatchEffect.Kill, Vector3.zero, 0.0f, 0.0f, 0.0f, 0.0, 0, 0.0f, VictimRpc.TargetOnly(victim));
    }

    /// <summary>
    /// Has two modes. With an aim already chosen, it steps toward the aim at _catchTurnSpeed and
    /// applies the step only when the swept arc is clear, so a blocked step leaves the yaw
    /// unchanged. Without an aim, it scores candidate headings reachable before launch.
    /// </summary>
    private void UpdateHeldTurn(PlayerControllerB victim, float elapsed)
    {
            CacheHeldPose();
            var capsule = Type05PlayerCapsule.Of(victim);
            if (_throwPlan.HasAim)
            {
                var destination = Type05ThrowRules.TurnToward(_catchYaw, _throwPlan.AimYaw, _catchTurnSpeed, Time.deltaTime);
                var delta = destination - _catchYaw;
                // A zero step needs no sweep. A blocked arc returns without turning, and the same
                // aim is retried next frame.
                if (delta != 0.0f && ArcClear(_catchYaw, delta, in capsule))
                {
                    _catchYaw = destination;
                    transform.rotation = Quaternion.Euler(0.0f, destination, 0.0f);
                }
                return;
            }
            var now = RuleNow;
            _throwPlan.TryRestart(now, _catchYaw);
            // The turn budget is turn speed times the time left until Launch on this action's
            // timeline. For example, at 180 degrees per second with launch at 1.2 s and 0.7 s
            // elapsed, the limit is 90 degrees. Once launch time has passed the budget clamps to
            // 0.
            var limit = _catchTurnSpeed * Math.Max(0.0f, Plugin.CatchTimelines[(byte)_catchAction].TimeOf(Type05CatchEffect.Launch) - elapsed);
            // TakeHeadings returns a count and a first offset; the loop covers offsets first
            // through first + count - 1.
            var offsetCount = _throwPlan.TakeHeadings(out var first);
            for (var offset = first; offset < first + offsetCount; offset++)
            {
                var heading = _throwPlan.BaseYaw + Type05ThrowRules.HeadingOffset(offset);
                var delta = Mathf.DeltaAngle(_catchYaw, heading);
                float usedDelta;
                if (Math.Abs(delta) <= limit && ArcClear(_catchYaw, delta, in capsule))
                {
                    usedDelta = delta;
                }
                else if (Type05ThrowRules.TryAlternate(delta, out var opposite) && Math.Abs(opposite) <= limit && ArcClear(_catchYaw, opposite, in capsule))
                {
                    // The direct turn was too far or was blocked, so the alternate delta from
                    // TryAlternate is used, under the same limit and arc test. Headings that fail
                    // both are skipped without a lane.
                    usedDelta = opposite;
                }
                else
                {
                    continue;
                }
                // The lane is planned from the victim root predicted at this heading, not from the
                // robot's current facing.
                var lane = Type05ThrowLane.Plan(HeldRootAt(heading), _heldRobot, heading, capsule, _catchThrowDistance, _catchThrowSpeed, _catchThrowLift);
                // Stored by offset so the log below can look up the lane of the chosen AimHeading.
                _headingLanes[offset] = lane;
                _throwPlan.Consider(offset, lane.Planned, lane.Full, lane.Distance, usedDelta);
            }
            _throwPlan.Settle(now);
            if (_throwPlan.HasAim)
            {
                // Mathf.Repeat wraps the aim yaw into the range 0 to SightCallWidth for the log
                // line only.
                LogCatchLane(Mathf.Repeat(_throwPlan.AimYaw, SightCallWidth), _headingLanes[_throwPlan.AimHeading], false);
            }
    }

    /// <summary>
    /// Splits the turn into ArcSteps segments and sweeps the victim capsule between consecutive
    /// predicted roots. For example, if delta is 90 and there are 3 steps, it checks from the start
    /// root to +30, then +60, then +90. A zero-step turn passes untested, and a start root that is
    /// already blocked fails at once.
    /// </summary>
    private bool ArcClear(float fromYaw, float delta, in Type05PlayerCapsule capsule)
    {
        var steps = Type05ThrowRules.ArcSteps(delta);
        if (steps == 0)
        {
            return true;
        }
        var previous = HeldRootAt(fromYaw);
        if (capsule.Blocked(previous))
        {
            return false;
        }
        for (var step = 1; step <= steps; step++)
        {
            var next = HeldRootAt(fromYaw + delta * step / steps);
            if (capsule.Sweep(previous, next, out _))
            {
                return false;
            }
            previous = next;
        }
        return true;
    }

    /// <summary>
    /// Callers run this before HeldRootAt whenever the robot may have moved or turned, because
    /// HeldRootAt measures rotation relative to the cached yaw.
    /// </summary>
    private void CacheHeldPose()
    {
        _heldRobot = transform.position;
        _heldRobotYaw = transform.eulerAngles.y;
        _heldSocketOffset = _grabSocket.position - _heldRobot;
    }

    /// <summary>
    /// Rotates the cached socket offset about the vertical axis by yaw minus the cached yaw; at the
    /// cached yaw this gives the current socket position. The result is passed to HeldRoot with the
    /// pickup head height and floor.
    /// </summary>
    private Vector3 HeldRootAt(float yaw)
    {
        return Type05VictimHold.HeldRoot(_heldRobot + Quaternion.Euler(0.0f, yaw - _heldRobotYaw, 0.0f) * _heldSocketOffset, _catchHeadHeight, _catchFloor);
    }

    /// <summary>
    /// Does nothing unless a catch is live, so repeated aborts are harmless. The phase, slot and
    /// client id are read before CloseCatch resets the slot to -1 and the client id to 0, because
    /// LeaveAttacking needs them. Passing resume false ends the catch without leaving Attacking.
    /// </summary>
    private void AbortCatch(string reason, bool resume = true)
    {
        if (!_catchLive)
        {
            return;
        }
        var wasChasing = State.Phase == Type05Phase.Attacking;
        var slot = _catchSlot;
        var actualClientId = _catchClientId;
        LogCatchAbort(reason);
        StopCueGroupHost(Type05CueGroup.Choke);
        if (CatchSoundsWait)
        {
            // The audio cursor is cleared only when catch sounds are set to wait.
            _audioCursor.Clear();
        }
        CloseCatch(reason, true);
        if (wasChasing && resume)
        {
            var now = ServerNow;
            LeaveAttacking(now, now, slot, actualClientId, false);
        }
    }

    /// <summary>
    /// Ends a catch that ran its course: it logs and closes, and unlike AbortCatch it neither stops
    /// the choke cues nor leaves Attacking.
    /// </summary>
    private void FinishCatch(string reason)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch end robot {NetworkObjectId} serial {_catchSerial} reason {reason}"));
        CloseCatch(reason, true);
    }

    /// <summary>
    /// If damage or a kill was sent, and the slot still holds the same client, controlled and
    /// alive, the survival is recorded. After a kill attempt that victim is also spared for 30
    /// seconds of rule time, so at RuleNow 100 the spare lasts until 130. The catch fields are then
    /// reset, and State is written only when write is true and the object is still spawned.
    /// </summary>
    private void CloseCatch(string reason, bool write)
    {
        if (_catchDamageSent || _catchKillSent)
        {
            // Spare only a victim that lived through the attack.
            var victim = VictimRpc.FromSlot(_catchSlot);
            if (victim != null && victim.actualClientId == _catchClientId && victim.isPlayerControlled && !victim.isPlayerDead)
            {
                // Both ledgers are created on first use and sized to the current player slot
                // count.
                _catchHistory ??= new Type05CatchHistory(CatchSlots());
                _catchHistory.MarkSurvived(_catchSlot, _catchClientId);
                if (_catchKillSent)
                {
                    _catchSpares ??= new Type05CatchSpares(CatchSlots());
                    var until = RuleNow + 30.0;
                    _catchSpares.Spare(_catchSlot, _catchClientId, until);
                    Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch spared robot {NetworkObjectId} serial {_catchSerial} slot {_catchSlot} actual {_catchClientId} until {until:F3} reason {reason}"));
                }
            }
        }
        _catchCursor.Cancel();
        _catchLive = false;
        _catchSlot = -1;
        _catchClientId = 0UL;
        _catchStage = Type05CatchStage.None;
        _catchDamageSent = false;
        _catchKillSent = false;
        _catchLanded = false;
        _catchRefusal = null;
        if (write && IsSpawned)
        {
            WriteState(Type05ClipPlan.EndCatch(State));
        }
    }

    /// <summary>
    /// Falls back to 4 when the round instance or its player array is missing.
    /// </summary>
    private static int CatchSlots()
    {
        var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        return all != null ? all.Length : 4;
    }

    /// <summary>
    /// Returns the robot to idle, then resumes hunting the same target if it can still be read.
    /// Otherwise it searches from the feet position recorded for the catch, with no slot. A
    /// non-fatal catch also triggers a chase burst from config.
    /// </summary>
    private void LeaveAttacking(double start, double clipNow, int slot, ulong clientId, bool nonFatalCatch)
    {
            EnterIdle(start);
            if (slot != -1 && ReadTarget(slot, clientId, out var target) == TargetRead.Read)
            {
                if (nonFatalCatch && Plugin.ModConfig != null)
                {
                    _hunt!.TriggerCatchBurst(RuleNow, Plugin.ModConfig.PostGrabBurstSeconds.Value, Plugin.ModConfig.ChaseBurstFactor.Value);
                }
                BeginHunt(slot, clientId, target.Feet, "catch", clipNow);
                return;
            }
            // The slot is passed as -1, and the search client comes from SearchClient for the lost
            // slot and client.
            BeginSearch(-1, Type05CatchRules.SearchClient(slot, clientId), _catchFeet, "catch", true, clipNow);
    }

    /// <summary>
    /// Clients without a victim-hold component ignore the control message.
    /// </summary>
    [ClientRpc]
    private void CatchControlClientRpc(int serial, int slot, ulong clientId, ClientRpcParams rpcParams = default)
    {
        if (_victimHold != null)
        {
            _victimHold.OnControl(serial, slot, clientId);
        }
    }

    /// <summary>
    /// Unknown effect bytes are dropped, as are messages on clients without a victim-hold
    /// component. Damage and Kill messages carry a zero origin, yaw, speed and lift.
    /// </summary>
    [ClientRpc]
    private void CatchEffectClientRpc(
        int serial,
        int slot,
        ulong clientId,
        byte effect,
        Vector3 origin,
        float yaw,
        float speed,
        float lift,
        double launchTime,
        int damage,
        float slowSeconds,
        ClientRpcParams rpcParams = default)
    {
        var type = (Type05CatchEffect)effect;
        if (_victimHold == null || (type != Type05CatchEffect.Launch && type != Type05CatchEffect.Damage && type != Type05CatchEffect.Kill))
        {
            return;
        }
        _victimHold.OnEffect(serial, slot, clientId, type, origin, yaw, speed, lift, launchTime, damage, slowSeconds);
    }

    /// <summary>
    /// Any client may call this RPC. The checks run in order and the first failure names the
    /// rejection reason; every report is logged, accepted or not.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void CatchStatusServerRpc(int serial, byte status, ServerRpcParams rpcParams = default)
    {
        if (!IsServer)
        {
            return;
        }
        var type = (Type05CatchStatus)status;
        var now = ServerNow;
        var victim = VictimRpc.FromSlot(_catchSlot);
        // Order of checks: no live catch, stale or non-positive serial, sender other than the
        // caught client, slot now held by someone else, unsupported status, then a status that
        // StatusAccepted rejects for the current stage and timing.
        var reason = !_catchLive ? "idle" : serial <= 0 || serial != _catchSerial ? "serial" : rpcParams.Receive.SenderClientId != _catchClientId ? "sender" : victim == null || victim.actualClientId != _catchClientId ? "slot" : type != Type05CatchStatus.Refused && type != Type05CatchStatus.Cancelled && type != Type05CatchStatus.Landed && type != Type05CatchStatus.KillRefused ? "status" : !Type05CatchRules.StatusAccepted(_catchStage, type, _catchLanded, now, _catchLaunchTime, _catchKillSent) ? "stage" : null;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch status robot {NetworkObjectId} serial {serial} status {type} accepted {Flag(reason == null)} reason {reason ?? "ok"}"));
        if (reason != null)
        {
            return;
        }
        // A landing does not end the catch; it records when the victim landed, and counts as
        // damage sent whenever throw damage is positive, so CloseCatch can later record a
        // survival.
        if (type == Type05CatchStatus.Landed)
        {
            _catchLanded = true;
            _catchLandedAt = now;
            if (_catchThrowDamage > 0)
            {
                _catchDamageSent = true;
            }
            return;
        }
        // The remaining accepted statuses abort the catch and resume the chase, and the reason
        // tells a kill refusal apart from a plain refusal or a cancel.
        AbortCatch(type == Type05CatchStatus.KillRefused ? "spared" : type == Type05CatchStatus.Refused ? "refused" : "cancelled");
    }

    private void LogCatchAbort(string reason)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch abort robot {NetworkObjectId} serial {_catchSerial} reason {reason} stage {_catchStage}"));
    }

    /// <summary>
    /// final is true when logged from CatchLaunch and false for the aim chosen during the turn
    /// search.
    /// </summary>
    private void LogCatchLane(float heading, in Type05ThrowLane lane, bool final)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch lane robot {NetworkObjectId} serial {_catchSerial} heading {heading:F1} predicted {lane.Distance:F2} landing {Flag(lane.Landing)} full {Flag(lane.Full)} final {Flag(final)}"));
    }

    private void LogCatchEffect(Type05CatchEffect effect, int amount, float speed, float lift)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch effect robot {NetworkObjectId} serial {_catchSerial} effect {effect} amount {amount} speed {speed:F2} lift {lift:F2}"));
    }

    /// <summary>
    /// True only while the hunt is active and is still on the same slot and client that the low
    /// grab took over.
    /// </summary>
    private bool LowGrabActive
    {
        get => _lowHandled && _hunt != null && _hunt.Active && _hunt.Slot == _lowSlot && _hunt.ClientId == _lowClientId;
    }

    /// <summary>
    /// Waiting counts as being at the goal, whatever the distance.
    /// </summary>
    private bool LowGrabAtGoal
    {
        get => LowGrabActive && (_lowWaits || Vector3.Distance(transform.position, LowGrabGoal) <= 0.3048f);
    }

    private Vector3 LowGrabGoal
    {
        get => ToVector(_lowWatch.Goal);
    }

    /// <summary>
    /// Returns true when the low grab takes charge this tick and false after stopping it. A target
    /// given up on recently is excluded. Sensing picks a basis: live, which uses fresh feet, or
    /// committed, which reuses the last live feet. A reachable live target in reach is caught
    /// directly; otherwise a goal is found and the watch is stepped toward it.
    /// </summary>
    private bool UpdateLowGrab(bool read, bool visible, in TargetReadout target, double ruleNow, double clipNow)
    {
        var robot = transform.position;
        var slot = _hunt!.Slot;
        var clientId = _hunt.ClientId;
        var config = Plugin.ModConfig!;
        // The exclusion values are set by GiveUpLowGrab and last 20 seconds of rule time.
        var excluded = Type05LowGrabRules.Excluded(slot, clientId, ruleNow, _lowGaveUpSlot, _lowGaveUpClientId, _lowGaveUpUntil);
        if (!read || !Type05LowGrabRules.Allowed(config.LowGrab.Value, _world != null, excluded))
        {
            StopLowGrab(robot, _lowFeet, Type05LowSense.None, ruleNow);
            return false;
        }
        var fromPoint = ToPoint(robot);
        var feet = target.Feet;
        var direct = Vector3.Distance(robot, feet);
        // The world line test runs only under 6.604 units; beyond that the line is treated as
        // blocked.
        var lineClear = direct < 6.604f && Type05LowGrabRules.LineClear(_world!, fromPoint, ToPoint(feet));
        var sameTarget = slot == _lowSlot && clientId == _lowClientId;
        // A new or changed target is fresh, and BeginLowGrab then resets the timing and log state.
        var fresh = !_lowHandled || !sameTarget;
        var sense = Type05LowGrabRules.Sense(visible, ruleNow - _hunt.SeenAt, config.ChaseMomentumSeconds.Value, direct, lineClear);
        var basis = Type05LowGrabRules.Basis(sense, sameTarget, ruleNow, _lowCommittedAt);
        if (basis == Type05LowBasis.None)
        {
            StopLowGrab(robot, _lowFeet, sense, ruleNow);
            return false;
        }
        var live = basis == Type05LowBasis.Live;
        var victim = live ? feet : _lowFeet;
        var horizontal = live ? direct : Vector3.Distance(robot, victim);
        // UnderCover is evaluated only for a live basis; a committed basis passes true.
        var reachable = Type05LowGrabRules.Holds(!live || UnderCover(target.Player, feet, out _), horizontal);
        if (live)
        {
            _lowSlot = slot;
            _lowClientId = clientId;
            _lowFeet = feet;
            // The commit time is recorded only when the target is reachable; otherwise negative
            // infinity is stored and passed to Basis on later ticks.
            _lowCommittedAt = reachable ? ruleNow : double.NegativeInfinity;
        }
        else
        {
            // A committed basis is relabelled in the sense passed to the logs and to StopLowGrab.
            sense = Type05LowSense.Committed;
        }
        if (!reachable)
        {
            StopLowGrab(robot, victim, sense, ruleNow);
            return false;
        }
        var victimPoint = ToPoint(victim);
        // A direct grab needs a live basis; a committed one can only walk toward a goal.
        if (live && Type05LowGrabRules.Reaches(fromPoint, victimPoint, lineClear))
        {
            if (fresh)
            {
                BeginLowGrab(robot, victim, sense, ruleNow);
            }
            _lowWatch.Grabbed();
            _lowWaits = true;
            LogLowGrab("grab", robot, victim, sense, ruleNow);
            AdmitCatch(lineClear, Type05LowGrabRules.LowReach(fromPoint, victimPoint), true, horizontal, clipNow);
            // If admitting the catch ended the hunt, the grab is no longer handled, so the next
            // low grab counts as fresh.
            if (!_hunt.Active)
            {
                _lowHandled = false;
            }
            return true;
        }
        var mode = _lowGoals.Find(_world!, slot, clientId, fromPoint, victimPoint, ruleNow);
        if (mode == Type05LowMode.None)
        {
            StopLowGrab(robot, victim, sense, ruleNow);
            return false;
        }
        if (fresh)
        {
            BeginLowGrab(robot, victim, sense, ruleNow);
        }
        _lowWatch.Aim(mode, _lowGoals.Goal);
        // The watch step is decided from the distance to the goal, the time, and the watch seconds
        // read at the start.
        switch (_lowWatch.Step(Vector3.Distance(robot, LowGrabGoal), ruleNow, _lowWatchSeconds))
        {
        case Type05LowStep.Walk:
            _lowWaits = false;
            LogLowGrab(mode == Type05LowMode.Approach ? "approach" : "post", robot, victim, sense, ruleNow);
            break;
        case Type05LowStep.Wait:
            _lowWaits = true;
            LogLowGrab("wait", robot, victim, sense, ruleNow);
            break;
        case Type05LowStep.Failed:
            // The failed goal is recorded, and "failed" is logged every time, even when repeated.
            _lowGoals.Fail(ruleNow);
            LogLowGrab("failed", robot, victim, sense, ruleNow);
            var failed = _lowGoals.FailedPoint;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] catch low robot {NetworkObjectId} slot {_lowSlot} actual {_lowClientId} failed point ({failed.X:F2},{failed.Y:F2},{failed.Z:F2}) until {_lowGoals.FailedUntil:F3}"));
            break;
        case Type05LowStep.GaveUp:
            GiveUpLowGrab(robot, victim, sense, ruleNow, clipNow);
            break;
        }
        return true;
    }

    /// <summary>
    /// Watch seconds are read from config once per low grab, and the log state is cleared so the
    /// start line always prints.
    /// </summary>
    private void BeginLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
    {
        _lowHandled = true;
        _lowWaits = false;
        _lowStartedAt = ruleNow;
        _lowWatchSeconds = Plugin.ModConfig!.LowGrabWatchSeconds.Value;
        _lowState = null;
        LogLowGrab("start", robot, feet, sense, ruleNow);
    }

    /// <summary>
    /// Blocks this target from low grabs for 20 seconds of rule time. When search memory is on, it
    /// records the failed point if the goals still remember one, or the current goal if not. It
    /// then ends the hunt.
    /// </summary>
    private void GiveUpLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow, double clipNow)
    {
        _lowGaveUpSlot = _lowSlot;
        _lowGaveUpClientId = _lowClientId;
        _lowGaveUpUntil = ruleNow + 20.0;
        var config = Plugin.ModConfig!;
        var remembered = config.SearchTactics.Value && config.InvestigationMemory.Value;
        if (remembered)
        {
            _memory.Failed(_world!, _lowGoals.Remembers(ruleNow) ? _lowGoals.FailedPoint : _lowGoals.Goal, ruleNow);
        }
        _lowHandled = false;
        _lowWaits = false;
        _lowState = "gave-up";
        Plugin.Log.LogInfo(LowGrabLine("gave-up", robot, feet, sense, ruleNow) + (remembered ? " memory 1" : " memory 0"));
        EndHunt(Type05HuntEnd.LowGrabGaveUp, ruleNow, clipNow);
    }

    /// <summary>
    /// The watch is stopped on every call, but flags are cleared and the stop is logged only when a
    /// low grab was being handled.
    /// </summary>
    private void StopLowGrab(Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
    {
        _lowWatch.StopWatch();
        if (!_lowHandled)
        {
            return;
        }
        _lowHandled = false;
        _lowWaits = false;
        LogLowGrab("stop", robot, feet, sense, ruleNow);
    }

    /// <summary>
    /// Suppresses repeats of the same state in a row; "failed" is never suppressed.
    /// </summary>
    private void LogLowGrab(string state, Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
    {
        if (state == _lowState && state != "failed")
        {
            return;
        }
        _lowState = state;
        Plugin.Log.LogInfo(LowGrabLine(state, robot, feet, sense, ruleNow));
    }

    private string LowGrabLine(string state, Vector3 robot, Vector3 feet, Type05LowSense sense, double ruleNow)
    {
        var goal = _lowWatch.Goal;
        var delta = feet - robot;
        // The horizontal distance ignores the height difference, which is logged separately as dy.
        var horizontal = new Vector2(delta.x, delta.z).magnitude;
        return FormattableString.Invariant($"[Type05] catch low robot {NetworkObjectId} slot {_lowSlot} actual {_lowClientId} state {state} goal ({goal.X:F2},{goal.Y:F2},{goal.Z:F2}) distance {delta.magnitude:F2} horizontal {horizontal:F2} dy {delta.y:F2} sensed {sense.ToString().ToLowerInvariant()} elapsed {ruleNow - _lowStartedAt:F2} watch {_lowWatchSeconds:F1}");
    }

    /// <summary>
    /// False when no config is loaded.
    /// </summary>
    internal static bool VerboseLog => Plugin.ModConfig is { DebugLogging.Value: true };

    public override void Awake()
    {
        base.Awake();
        AwakeDoorLedger();
    }

    /// <summary>
    /// Bodies are set up first; if the robot is then marked declined, none of the other subsystems
    /// start.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        OnNetworkSpawnBodies();
        if (_declined)
        {
            return;
        }
        OnNetworkSpawnDamage();
        OnNetworkSpawnBlood();
        OnNetworkSpawnPersonality();
        OnNetworkSpawnLamp();
        OnNetworkSpawnScan();
        OnNetworkSpawnTorch();
        OnNetworkSpawnDoorLedger();
        OnNetworkSpawnState();
        OnNetworkSpawnAudio();
        OnNetworkSpawnCatch();
        if (IsServer)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] motion interval robot {NetworkObjectId} at {RuleNow:F3} vanilla interval off; position sent every {AIIntervalTime:F2} s"));
        }
    }

    /// <summary>
    /// Releases the catch first and calls base last, so the subsystems tear down while the object
    /// is still a network object.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        ReleaseCatchHere("despawn");
        DisposeScan("despawn");
        OnNetworkDespawnDoors();
        OnNetworkDespawnDoorLedger();
        OnNetworkDespawnTorch();
        DropDirector();
        OnNetworkDespawnHandover();
        OnNetworkDespawnDamage();
        ReleaseBlood("despawn");
        OnNetworkDespawnAudio();
        OnNetworkDespawnState();
        OnNetworkDespawnSenses();
        OnNetworkDespawnPersonality();
        OnNetworkDespawnLamp();
        OnNetworkDespawnBodies();
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Also releases the catch, scan, doors and blood, since destruction can happen without a
    /// despawn.
    /// </summary>
    public override void OnDestroy()
    {
        ReleaseCatchHere("destroy");
        DisposeScan("destroy");
        ReleaseDoorsHere("destroy");
        DropDirector();
        CleanupLoosePlates(false);
        ReleaseBlood("destroy");
        base.OnDestroy();
    }

    /// <summary>
    /// Turns off the base class's own movement toward a destination and toward a target player.
    /// </summary>
    public override void Start()
    {
        base.Start();
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        StartPresentation();
        StartBodies();
    }

    /// <summary>
    /// Ownership is checked every frame. On the server, the held interval is written before
    /// base.Update, and the base's stored previous yaw is compared before and after it to count
    /// rotation messages.
    /// </summary>
    public override void Update()
    {
        _ownership.Ensure(this, Plugin.Log);
            if (IsServer)
            {
                VanillaInterval.Invoke(this) = HeldInterval;
            }
            var yawBefore = VanillaEnemyYaw.Previous.Invoke(this);
            base.Update();
            if (IsServer)
            {
                SendPosition();
                if (VanillaEnemyYaw.Previous.Invoke(this) != yawBefore)
                {
                    CountRotationMessage();
                }
                UpdateDirector();
            }
            UpdateVoice();
            UpdateMotion();
            UpdatePresentation();
            UpdateBlood();
            UpdateDamagePresentation();
            UpdateAudio();
            UpdateDoorLedger();
            UpdateFear();
    }

    /// <summary>
    /// Only the owner sends, and not while dead or in a special animation. Sends are spaced by
    /// AIIntervalTime, so with an interval of 0.2 a send at 10.0 schedules the next one for 10.2.
    /// </summary>
    private void SendPosition()
    {
        var now = RuleNow;
        if (!IsOwner || isEnemyDead || inSpecialAnimation || now < _positionSendAt)
        {
            return;
        }
        _positionSendAt = now + AIIntervalTime;
        SyncPositionToClients();
    }
}
