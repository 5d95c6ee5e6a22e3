/*
 * Runs the door behaviour of a Type05 robot: it starts a cut or seal operation on a door group,
 * drives it through its stages, and commits the result on the host. Operations start from three
 * places: a partial route that ends at a door (TryRouteCut, CutTowardStop), a trap whose wait has
 * run out (ServeTrap), or a room seal check (CheckSeal). Once begun, an operation walks to a stand
 * point. A seal may first close the door and wait for it to settle, and the robot then turns to
 * face the door. The Work stage plays weld cues until the work time is done. A seal then commits a
 * weld and may start a trap. A cut first retreats from the door and then commits. State shared
 * across calls includes _doorOp, _doorStand, _doorSide, _trap and the seal logs. Door-contact
 * waits, throttled logging, and handover setup of the body ledger, with its reset of motion and
 * sense state, sit alongside.
 */
namespace BrataVex;

using System;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BrataVex.World;
using static System.FormattableString;
using Random = UnityEngine.Random;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Each call increments _doorEpoch, so every operation carries a fresh epoch in its logs and
    /// clip plans. It also clears the leaf watch and starts the seal-retry tracker on this group.
    /// When searching, it stores the remaining hunt time in _searchPause before cancelling the
    /// search action. CommitSeal and CommitCut later call ResumeSearchClock.
    /// </summary>
    private void BeginDoorWork(
        Type05DoorMode mode,
        Type05DoorCause cause,
        Type05DoorGroup group,
        Vector3 stand,
        float side,
        double clipNow)
    {
        // RuleNow is read once so the operation start and the captured search pause share the same
        // instant.
        var now = RuleNow;
        _doorEpoch++;
        _doorOp.Begin(
            mode,
            cause,
            group.Id,
            _doorEpoch,
            Plugin.ModConfig.DoorWorkSeconds.Value,
            now);
        _doorStand = stand;
        _doorSide = side;
        _leafWatch.Clear();
        _sealRetry.Begin(group.Id);
        var sense = State.SensePhase;
        if (sense == Type05SensePhase.Searching)
        {
            _searchPause.Capture(_hunt.Until, now);
            CancelSearchAction("door", clipNow, true);
        }

        // In any sense phase other than Calm, the look target moves to the door centre so
        // attention stays on the door being worked.
        if (sense != Type05SensePhase.Calm)
        {
            _senseLook = group.Centre;
            _senseHasLook = true;
        }

        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-op start robot={NetworkObjectId} group={group.Id} epoch={_doorEpoch} mode={mode} cause={cause} duration={_doorOp.Duration:F2} side={side:F0} stand=({stand.x:F2},{stand.y:F2},{stand.z:F2}) sense={sense}"));
    }

    /// <summary>
    /// The stage time is recorded on the rule clock, but the log prints ServerNow.
    /// </summary>
    private void EnterDoorStage(Type05DoorStage stage)
    {
        _doorOp.Enter(stage, RuleNow);
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-op phase robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} phase={stage} at={ServerNow:F3}"));
    }

    /// <summary>
    /// Dispatches on the current stage. _senseMove is cleared first, so it stays Door only when
    /// WalkForDoor or FaceDoor set it again. A group that can no longer be found abandons the
    /// operation as leaf-removed.
    /// </summary>
    private void DoorContinue(double clipNow)
    {
        _senseMove = SenseMove.None;
        var group = Type05DoorMap.Find(_doorOp.Door);
        if (group == null)
        {
            AbandonDoorWork("leaf-removed", clipNow);
            return;
        }

        switch (_doorOp.Stage)
        {
            case Type05DoorStage.Approach:
            {
                // Within 24 body units of the stand, approach ends without a path. Otherwise the
                // route is recomputed on every call, and any result short of PathComplete abandons
                // the work.
                var distance = Vector3.Distance(transform.position, _doorStand);
                if (distance <= Type05BodyTuning.Metres(24))
                {
                    LeaveApproach(group, clipNow);
                    return;
                }

                if (RouteTo(_doorStand) != NavMeshPathStatus.PathComplete)
                {
                    AbandonDoorWork("no-stand-route", clipNow);
                    return;
                }

                WalkForDoor(clipNow);
                return;
            }
            case Type05DoorStage.Position:
                FaceDoor(group, clipNow);
                return;
            case Type05DoorStage.Retreat:
                Retreat(group, clipNow);
                return;
            // Work only pins the motion step here; its timing and cues advance in StepDoor.
            case Type05DoorStage.Work:
                _step = MotionStep.Door;
                return;
            // Close and any other stage not listed leave the robot stopped and idle at the door.
            default:
                StandAtDoor(clipNow);
                return;
        }
    }

    /// <summary>
    /// Sets up a door walk: walk clip, configured walk and head-look values, a cleared glance flag,
    /// and the Door move kind. It then restarts leg stats and turns toward the leg heading. Both
    /// the approach and the retreat walk use it.
    /// </summary>
    private void WalkForDoor(double clipNow)
    {
        _legClip = Type05Clip.Walk;
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _senseMove = SenseMove.Door;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
    }

    private void StandAtDoor(double clipNow)
    {
        StopAgent();
        EnterIdle(clipNow);
        _step = MotionStep.Door;
    }

    /// <summary>
    /// A seal first writes a clip plan carrying the door-op data with a zero in the fifth slot. If
    /// the door is open, still moving, or missing its leaf, the robot issues Close. It then waits
    /// in the Close stage with a re-close due 0.8 s later. _doorShutAt is reset so StepDoor times
    /// the settle from the moment the door reports shut. A cut, or a seal on a door already shut
    /// and still, goes straight to Position.
    /// </summary>
    private void LeaveApproach(Type05DoorGroup group, double clipNow)
    {
        if (_doorOp.Mode == Type05DoorMode.Seal)
        {
            WriteSense(Type05ClipPlan.WithDoorOp(
                State,
                _doorOp.Mode,
                _doorOp.Door,
                _doorOp.Epoch,
                0,
                (float)_doorOp.Duration));
            if (!group.Shut || group.LeafMoving || !group.LeafPresent)
            {
                EnterDoorStage(Type05DoorStage.Close);
                group.Close();
                _doorCloseAt = RuleNow + 0.8;
                _doorShutAt = double.NaN;
                StandAtDoor(clipNow);
                return;
            }
        }

        EnterDoorStage(Type05DoorStage.Position);
        FaceDoor(group, clipNow);
    }

    private void FaceDoor(Type05DoorGroup group, double clipNow)
    {
        // The robot faces against its own side of the room normal. Example: _doorSide = 1 and
        // RoomNormal = (0,0,1) give facing (0,0,-1). Atan2(0,-1) is π, so the wanted yaw is 180°.
        var facing = group.RoomNormal * -_doorSide;
        _wantedYaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        _senseMove = SenseMove.Door;
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Enters Work and stops the agent. The current shown pose and offset at start are read so the
    /// welding clip plan begins from where the body already is.
    /// </summary>
    private void DoorFaced(double start)
    {
        EnterDoorStage(Type05DoorStage.Work);
        StopAgent();
        var now = State;
        ShownPose(in now, start, out var pose, out var offset);
        WritePhase(Type05ClipPlan.BeginWelding(
            now,
            start,
            _doorOp.Mode,
            _doorOp.Door,
            _doorOp.Epoch,
            (float)_doorOp.Duration,
            pose,
            offset));
        _step = MotionStep.Door;
    }

    /// <summary>
    /// Advances the active operation on each step. Once the operation is inactive, control passes
    /// to DoorNext. A missing group returns without action here; DoorContinue is the place that
    /// abandons for that case.
    /// </summary>
    private void StepDoor(double clipNow)
    {
        if (!_doorOp.Active)
        {
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        var group = Type05DoorMap.Find(_doorOp.Door);
        if (group == null)
        {
            return;
        }

        var now = RuleNow;
        switch (_doorOp.Stage)
        {
            case Type05DoorStage.Close:
            {
                // While the door is not shut, Close is re-sent every 0.8 s. Example: Close at t=10
                // sets the next try at 10.8. If the door is still open at 10.8, Close is sent
                // again and the next try moves to 11.6.
                if (!group.Shut)
                {
                    _doorShutAt = double.NaN;
                    if (now >= _doorCloseAt)
                    {
                        group.Close();
                        _doorCloseAt = now + 0.8;
                    }

                    return;
                }

                // Only the first step that sees the door shut stamps _doorShutAt, so the elapsed
                // time fed to CloseSettle grows while it stays shut. It resets to NaN if the door
                // reopens.
                if (double.IsNaN(_doorShutAt))
                {
                    _doorShutAt = now;
                }

                var present = group.LeafPresent;
                var moving = group.LeafMoving;
                var settle = Type05DoorRules.CloseSettle(
                    present,
                    moving,
                    now - _doorShutAt);
                // A null outcome means keep waiting. Any settle outcome is logged and moves on to
                // Position, whatever it reports.
                if (settle == null)
                {
                    return;
                }

                Plugin.Log.LogInfo(Invariant(
                    $"[Type05] door-settle robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} outcome={settle} shut={now - _doorShutAt:F2} present={Flag(present)} moving={Flag(moving)}"));
                EnterDoorStage(Type05DoorStage.Position);
                FaceDoor(group, clipNow);
                return;
            }
            case Type05DoorStage.Work:
                if (_doorOp.CueDue(now))
                {
                    PlayCueHost(WeldCue, 1f, 1f, Type05CueGroup.Weld, Type05FootSide.None);
                }

                // Finishing needs both the elapsed work time and WorkCommits for this mode and
                // leaf state. Until both hold, the cue keeps playing.
                if (_doorOp.WorkDone(now)
                    && Type05DoorRules.WorkCommits(_doorOp.Mode, group.LeafPresent))
                {
                    EndWork(group, clipNow);
                }

                return;
        }
    }

    /// <summary>
    /// The weld cue group is stopped only when a cue was actually sent. A seal commits at once. A
    /// cut ends the door state and enters Retreat, and the cut itself commits later from Retreat or
    /// DoorWalkEnded.
    /// </summary>
    private void EndWork(Type05DoorGroup group, double clipNow)
    {
        if (_doorOp.CueSent)
        {
            StopCueGroupHost(Type05CueGroup.Weld);
        }

        if (_doorOp.Mode == Type05DoorMode.Seal)
        {
            CommitSeal(group, clipNow);
            return;
        }

        EndDoorState(false, clipNow);
        EnterDoorStage(Type05DoorStage.Retreat);
        Retreat(group, clipNow);
    }

    /// <summary>
    /// The operation is completed and the seal retry cleared before the host weld. A non-zero weld
    /// counts as committed. Only a committed weld with a remembered observation starts a trap on
    /// this door for that observed target, timed from now.
    /// </summary>
    private void CommitSeal(Type05DoorGroup group, double clipNow)
    {
        var now = RuleNow;
        _doorOp.Complete();
        _sealRetry.Clear();
        var weld = HostCommitWeld(group, group.SeamAnchor(transform.position.y));
        LogDoorDone(weld != 0, weld);
        if (weld != 0 && _memory.HasObservation)
        {
            _trap.Begin(group.Id, _memory.ObservedSlot, _memory.ObservedClient, now);
            _trapDueLogged = false;
            LogTrap("wait", "sealed");
        }

        ResumeSearchClock();
        EndDoorState(false, clipNow);
        ContinueAfterStop(DoorNext(), clipNow);
    }

    private void Retreat(Type05DoorGroup group, double clipNow)
    {
        // normalDepth is the robot's distance from the door centre along the normal, signed so
        // positive means its own side. wanted is that depth minus the half thickness and 0.6096.
        // Example: depth 2.0 and half thickness 0.1 give 1.2904, which is at least 1.0668, so the
        // cut commits. Depth 1.6 gives 0.8904, so the robot routes back to 1.0668 first. Only when
        // that route fails does it commit at 0.8904, since that is at least 0.762.
        var floorY = transform.position.y;
        var normalDepth = group.Depth(transform.position) * _doorSide;
        var wanted = normalDepth - group.HalfThickness - 0.6096f;
        if (wanted >= 1.0668f)
        {
            CommitCut(group, clipNow);
            return;
        }

        if (RetreatRoute(group, floorY, 1.0668f))
        {
            WalkForDoor(clipNow);
            return;
        }

        const float Secondary = 0.762f;
        if (wanted >= Secondary)
        {
            CommitCut(group, clipNow);
            return;
        }

        if (RetreatRoute(group, floorY, Secondary))
        {
            WalkForDoor(clipNow);
            return;
        }

        // Neither distance is met and neither retreat point has a complete route.
        AbandonDoorWork("no-retreat", clipNow);
    }

    /// <summary>
    /// Asks DoorPoint for a point 0.6096 + distance past the door face, the same measure Retreat
    /// uses for wanted. It succeeds only when that point snaps to the NavMesh and RouteTo returns
    /// PathComplete.
    /// </summary>
    private bool RetreatRoute(Type05DoorGroup group, float floorY, float distance)
    {
        return DoorPoint(
                   group,
                   _doorSide,
                   floorY,
                   0.6096f + distance,
                   out var point)
               && RouteTo(point) == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// HostCommitCut reports whether the cut committed, and that flag drives both the log and
    /// SearchCutEnded. A trap waiting on this same door is released, because the door it watched
    /// has been cut.
    /// </summary>
    private void CommitCut(Type05DoorGroup group, double clipNow)
    {
        _doorOp.Complete();
        var cut = HostCommitCut(group);
        LogDoorDone(cut, 0);
        SearchCutEnded(cut);
        if (_trap.Active && _trap.Door == group.Id)
        {
            ClearTrap("cut");
        }

        ResumeSearchClock();
        EndDoorState(false, clipNow);
        ContinueAfterStop(DoorNext(), clipNow);
    }

    /// <summary>
    /// A non-null end means the walk stopped for that reason, which cancels the operation. After a
    /// successful walk, Approach continues to LeaveApproach. Any other stage reaching here is the
    /// retreat walk, and it commits the cut without measuring the distance again.
    /// </summary>
    private void DoorWalkEnded(string end, double clipNow)
    {
        _step = MotionStep.Door;
        if (!_doorOp.Active)
        {
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        var group = Type05DoorMap.Find(_doorOp.Door);
        if (end != null || group == null)
        {
            CancelDoorOperation(end != null ? "walk " + end : "leaf-removed");
            EndDoorState(false, clipNow);
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        if (_doorOp.Stage == Type05DoorStage.Approach)
        {
            LeaveApproach(group, clipNow);
            return;
        }

        CommitCut(group, clipNow);
    }

    private bool DoorPoint(
        Type05DoorGroup group,
        float side,
        float floorY,
        float distance,
        out Vector3 point)
    {
        // The point lies on the chosen side at halfThickness + distance from the centre along the
        // normal, placed at floor height. Example: side -1, half thickness 0.1 and distance 0.6096
        // give an offset of -0.7096 along RoomNormal.
        point = group.Centre
                + group.RoomNormal
                * (side * (group.HalfThickness + distance));
        point.y = floorY;
        // The sample must land on the agent's areas within NodeSnapUnits. Its signed depth must
        // still lie past the door face on the requested side, otherwise the point is rejected.
        if (!NavMesh.SamplePosition(
                point,
                out var hit,
                Type05BodyTuning.Metres(NodeSnapUnits),
                agent.areaMask)
            || group.Depth(hit.position) * side <= group.HalfThickness)
        {
            return false;
        }

        point = hit.position;
        return true;
    }

    /// <summary>
    /// Within 24 body units, the point counts as reachable with no path query. Otherwise the robot
    /// position is snapped and a path is calculated into the reused _doorPath.
    /// </summary>
    private bool DoorReachable(Vector3 point)
    {
        var robot = transform.position;
        if (Vector3.Distance(robot, point) <= Type05BodyTuning.Metres(24))
        {
            return true;
        }

        var areaMask = agent.areaMask;
        return NavMesh.SamplePosition(
                   robot,
                   out var robotHit,
                   Type05BodyTuning.Metres(NodeSnapUnits),
                   areaMask)
               && NavMesh.CalculatePath(
                   robotHit.position,
                   point,
                   areaMask,
                   _doorPath)
               && _doorPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Checks the far side of the door: a point 1 unit beyond the opposite face must have a
    /// complete path to the snapped goal. This confirms that passing the door would actually reach
    /// the goal.
    /// </summary>
    private bool FarRoute(
        Type05DoorGroup group,
        float side,
        float floorY,
        Vector3 goal)
    {
        var areaMask = agent.areaMask;
        return DoorPoint(
                   group,
                   -side,
                   floorY,
                   1,
                   out var beyond)
               && NavMesh.SamplePosition(
                   goal,
                   out var goalHit,
                   Type05BodyTuning.Metres(NodeSnapUnits),
                   areaMask)
               && NavMesh.CalculatePath(
                   beyond,
                   goalHit.position,
                   areaMask,
                   _doorPath)
               && _doorPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Returns null on success, or the refusal reason. The stand is 0.6096 past the face on the
    /// given side and must be reachable from the robot.
    /// </summary>
    private string CutStand(
        Type05DoorGroup group,
        float side,
        float floorY,
        out Vector3 stand)
    {
        if (!DoorPoint(
                group,
                side,
                floorY,
                0.6096f,
                out stand))
        {
            return "no-stand";
        }

        return DoorReachable(stand) ? null : "no-stand-route";
    }

    private bool InterceptRoute(
        NavMeshPathStatus status,
        Vector3 goal,
        string site,
        bool walking,
        double clipNow)
    {
        // Only a partial path, and only while route cuts are allowed, can lead to a door cut. The
        // last corner of _path is where the route stops short.
        if (status != NavMeshPathStatus.PathPartial || !RouteCutAllowed)
        {
            return false;
        }

        var count = ReadCorners(_path);
        return count > 0
               && TryRouteCut(_corners[count - 1], goal, site, walking, clipNow);
    }

    private bool TryRouteCut(
        Vector3 end,
        Vector3 goal,
        string site,
        bool walking,
        double clipNow)
    {
        var now = RuleNow;
        // While a trap is active and not yet expired, its door id goes to RouteDoor; otherwise 0
        // is passed.
        var current = _trap.Active && now < _trap.Expires
            ? (ulong)_trap.Door
            : 0;
        var group = Type05DoorMap.RouteDoor(end, current);
        if (group == null)
        {
            return false;
        }

        // The robot stands on whichever side of the door the route end lies, with zero depth
        // counted as positive. The cause records whether the door is welded or locked.
        var side = group.Depth(end) >= 0 ? 1f : -1f;
        var problem = CutStand(group, side, end.y, out var stand);
        if (problem == null && !FarRoute(group, side, end.y, goal))
        {
            problem = "far-side-partial";
        }

        if (problem != null)
        {
            LogRouteRefusal(group, site, problem, now);
            return false;
        }

        BeginDoorWork(
            Type05DoorMode.Cut,
            group.Welded
                ? Type05DoorCause.WeldedRoute
                : Type05DoorCause.LockedRoute,
            group,
            stand,
            side,
            clipNow);
        // A robot that is walking stops first and stands. Otherwise the door work begins at once.
        if (walking)
        {
            StopForSense(SenseNext.Stand, "door", clipNow);
        }
        else
        {
            DoorContinue(clipNow);
        }

        return true;
    }

    private bool CutTowardStop(double start)
    {
        // This only runs when no candidate was reachable and route cuts are allowed. Partial
        // candidates are tried in list order, and the first that starts a cut wins.
        if (_pickReachable != 0 || !RouteCutAllowed)
        {
            return false;
        }

        for (var index = 0; index < _candidates.Count; index++)
        {
            if (!_candidatePartial[index])
            {
                continue;
            }

            var count = ReadCorners(_candidatePaths[index]);
            if (count > 0 && TryRouteCut(
                    _corners[count - 1],
                    ToVector(_candidates[index].Point),
                    "work",
                    false,
                    start))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With an active trap, a door that has gone, is unspawned, or has lost its leaf is dropped on
    /// the host and the trap is released.
    /// </summary>
    private void ServeTrap(double ruleNow, double clipNow)
    {
        if (!_trap.Active)
        {
            return;
        }

        var group = Type05DoorMap.Find(_trap.Door);
        if (group == null || !group.Spawned || !group.LeafPresent)
        {
            HostDropDoor(_trap.Door, "leaf-removed");
            ClearTrap("leaf-removed");
            return;
        }

        // The target counts as valid whenever ReadTarget returns anything other than the default
        // TargetRead. A sighting counts only when memory holds the trap's own target.
        var targetValid = ReadTarget(_trap.Slot, _trap.Client, out _)
                          != default(TargetRead);
        var sighting = _memory.HasObservation
                       && _memory.ObservedSlot == _trap.Slot
                       && _memory.ObservedClient == _trap.Client;
        var expires = _trap.Expires;
        var due = _trap.Due(
            ruleNow,
            targetValid,
            sighting,
            sighting ? _memory.ObservationTime : 0);
        // A change in Expires during Due marks an extension from sight. That log is limited to
        // once per second.
        if (_trap.Expires != expires && ruleNow >= _trapLogAt)
        {
            _trapLogAt = ruleNow + 1;
            LogTrap("wait", "sight");
        }

        if (!due)
        {
            return;
        }

        // cut-due is logged once per trap, until _trapDueLogged is reset.
        if (!_trapDueLogged)
        {
            _trapDueLogged = true;
            LogTrap("cut-due", targetValid ? "expired" : "target-invalid");
        }

        var robot = transform.position;
        var side = group.Depth(robot) >= 0 ? 1f : -1f;
        // The cut is planned from the side the robot currently occupies. On refusal the trap stays
        // active, so later calls retry, with logging throttled by LogRouteRefusal.
        var problem = CutStand(group, side, robot.y, out var stand);
        if (problem != null)
        {
            LogRouteRefusal(group, "trap", problem, ruleNow);
            return;
        }

        BeginDoorWork(Type05DoorMode.Cut, Type05DoorCause.ExpiredTrap, group, stand, side, clipNow);
        StopForSense(SenseNext.Stand, "door", clipNow);
    }

    private void ClearTrap(string reason)
    {
        if (!_trap.Active)
        {
            return;
        }

        LogTrap("released", reason);
        _trap.Clear();
        _trapDueLogged = false;
    }

    private void CheckSeal(
        double ruleNow,
        bool operational,
        double clipNow)
    {
        var config = Plugin.ModConfig;
        var sense = State.SensePhase;
        var hasSighting = _memory != null && _memory.HasObservation;
        var searching = sense == Type05SensePhase.Hunting
                        || sense == Type05SensePhase.Searching;
        var facts = new Type05SealFacts
        {
            DoorsOn = config.DoorInteraction.Value,
            SealingOn = config.DoorSealing.Value,
            TacticsOn = config.SearchTactics.Value,
            Operational = operational,
            OperationActive = _doorOp.Active,
            TrapActive = _trap.Active,
            CatchBusy = CatchBusy,
            Sense = sense,
            HasSighting = hasSighting,
            SightingTargetValid = hasSighting
                                  && searching
                                  && !_trap.Active
                                  && ReadTarget(
                                         _memory.ObservedSlot,
                                         _memory.ObservedClient,
                                         out _)
                                     != default(TargetRead),
            SightingAge = hasSighting
                ? ruleNow - _memory.ObservationTime
                : double.PositiveInfinity
        };
        // When the rules refuse sealing, the logged set is emptied so the next allowed round logs
        // its outcomes afresh.
        if (Type05DoorRules.SealRefusal(in facts) != null)
        {
            _sealLoggedCount = 0;
            return;
        }

        var robot = transform.position;
        var count = Type05DoorMap.SealCandidates(robot, _sealCandidates);
        var observation = _memory.ObservationPoint;
        var robotPoint = ToPoint(robot);
        // Tile lookups happen only when there are candidates; -1 fills them otherwise.
        var observationTile = count > 0
            ? Type05LevelFacts.TileOf(ToVector(observation))
            : -1;
        var robotTile = count > 0 ? Type05LevelFacts.TileOf(robot) : -1;

        for (var index = 0; index < count; index++)
        {
            var group = _sealCandidates[index];
            // stand stays at the robot position unless CutStand replaces it.
            var stand = robot;
            // Holds from grace, retry or an earlier refusal for the same observation and robot
            // point are checked first. A held candidate is not recorded as a new refusal.
            var reason = Type05DoorRules.SealDoorHold(
                _sealGrace,
                in _sealRetry,
                _sealRefusals,
                group.Id,
                observation,
                robotPoint,
                ruleNow);
            if (reason == null)
            {
                // Both the observation and the robot must lie in the door's room tile before the
                // geometry is tested. A seal stand must also exist on side 1.
                reason = observationTile != group.RoomTile
                    ? "observation-not-in-room"
                    : robotTile != group.RoomTile
                        ? "robot-not-in-room"
                        : Type05DoorRules.SealGeometry(
                            ToPoint(group.Centre),
                            ToPoint(group.RoomNormal),
                            robotPoint,
                            observation,
                            Plugin.RobotAgentRadius,
                            group.HalfThickness);
                if (reason == null
                    && CutStand(
                        group,
                        1,
                        robot.y,
                        out stand)
                    != null)
                {
                    reason = "no-stand";
                }

                if (reason != null)
                {
                    _sealRefusals.Refuse(
                        (int)group.Id,
                        observation,
                        robotPoint,
                        ruleNow);
                }
            }

            NoteSealCheck(index, group, reason, sense, facts.SightingAge, robot);
            // The first allowed candidate starts the seal with side 1, and the checks stop. The
            // log keeps only the entries up to this one.
            if (reason == null)
            {
                EndSealCheckLog(index + 1);
                BeginDoorWork(Type05DoorMode.Seal, Type05DoorCause.Room, group, stand, 1, clipNow);
                StopForSense(SenseNext.Stand, "door", clipNow);
                return;
            }
        }

        EndSealCheckLog(count);
    }

    /// <summary>
    /// Stores this round's outcome at its index. It logs only when the same group and outcome pair
    /// was absent from the previously logged round, so repeated checks stay quiet.
    /// </summary>
    private void NoteSealCheck(
        int index,
        Type05DoorGroup group,
        string reason,
        Type05SensePhase sense,
        double sightAge,
        Vector3 robot)
    {
        var outcome = reason ?? "allowed";
        _sealCheckGroups[index] = group.Id;
        _sealCheckOutcomes[index] = outcome;
        for (var previous = 0; previous < _sealLoggedCount; previous++)
        {
            if (
                _sealLoggedGroups[previous] == group.Id
                && string.Equals(
                    _sealLoggedOutcomes[previous],
                    outcome,
                    StringComparison.Ordinal))
            {
                return;
            }
        }

        // A grace hold logs the seconds left, for example grace-2.5s. Other refusals log their
        // reason, and an allowed check logs a dash.
        var detail = reason == "grace"
            ? Invariant($"grace-{_sealGrace.SecondsLeft(group.Id, RuleNow):F1}s")
            : reason ?? "-";
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-seal-check robot={NetworkObjectId} group={group.Id} sense={sense} target={_memory.ObservedSlot}/{_memory.ObservedClient} sightAge={sightAge:F2} distance={Vector3.Distance(robot, group.Centre):F2} room={group.RoomTile} allow={Flag(reason == null)} reason={detail}"));
    }

    /// <summary>
    /// Copies the first count entries of this round into the logged set, which the next round
    /// compares against.
    /// </summary>
    private void EndSealCheckLog(int count)
    {
        for (var index = 0; index < count; index++)
        {
            _sealLoggedGroups[index] = _sealCheckGroups[index];
            _sealLoggedOutcomes[index] = _sealCheckOutcomes[index];
        }

        _sealLoggedCount = count;
    }

    // Door work reads no noise, so the ready queue empties into the
    // current ignore telemetry instead of waiting in front of discovery.
    private void DropNoises()
    {
        if (_hearing == null)
        {
            return;
        }

        // Every drained noise shares one drop time, with NaN values and false flags.
        var drop = RuleNow;
        while (_hearing.TryDequeue(out var noise))
        {
            IgnoreNoise(
                in noise,
                drop,
                float.NaN,
                float.NaN,
                false,
                false,
                "door work");
        }
    }

    // While the body works, the one thing it can do is see.
    private void WatchDuringDoorWork(double ruleNow)
    {
        int slot;
        ulong client;
        // The target is the active hunt's target while hunting. Otherwise it is the remembered
        // observed target, and with neither, nothing is watched.
        if (
            State.SensePhase == Type05SensePhase.Hunting
            && _hunt.Active)
        {
            slot = _hunt.Slot;
            client = _hunt.ClientId;
        }
        else if (_memory != null && _memory.HasObservation)
        {
            slot = _memory.ObservedSlot;
            client = _memory.ObservedClient;
        }
        else
        {
            return;
        }

        if (ReadTarget(slot, client, out var target) != TargetRead.Read
            || !Type05Sight.Visible(target.Sample, _sensesSettings))
        {
            return;
        }

        // The feet position is the sighted point. The hunt is updated only while hunting, but
        // ActualSighting is recorded in both cases.
        var point = ToPoint(target.Feet);
        if (
            State.SensePhase == Type05SensePhase.Hunting
            && _hunt.Active)
        {
            _hunt.Sighted(point, ruleNow);
        }

        ActualSighting(slot, client, point, ruleNow);
    }

    /// <summary>
    /// Refuses an unknown door, a robot with no senses, and the door of its own active operation.
    /// Otherwise it starts a wait with zero attempts and snapshots the open picture so later
    /// changes can be detected.
    /// </summary>
    internal bool DoorContact(DoorLock door)
    {
        var group = Type05DoorMap.Of(door);
        if (group == null
            || _senses == null
            || (_doorOp.Active && group.Id == _doorOp.Door))
        {
            return false;
        }

        _waitGroup = group;
        _waitStart = RuleNow;
        _waitAttempts = 0;
        _waitPicture = group.OpenPicture;
        _doorWait.Begin(_waitStart);
        return true;
    }

    /// <summary>
    /// Only a door that belongs to the group being waited on ends the wait.
    /// </summary>
    internal void DoorContactEnded(DoorLock door)
    {
        if (_waitGroup != null && _waitGroup.Contains(door))
        {
            EndDoorWait("left");
        }
    }

    /// <summary>
    /// Reads _waitGroup without a null check, so it needs an active wait. The wait ends as held
    /// when the door is unspawned, leafless, locked, or held by a weld.
    /// </summary>
    private void StepDoorWait(double ruleNow)
    {
        var group = _waitGroup;
        if (!group.Spawned
            || !group.LeafPresent
            || group.Locked
            || Type05WeldHold.Holds(group.Primary))
        {
            EndDoorWait("held");
            return;
        }

        var picture = group.OpenPicture;
        // changed compares the picture with the last one seen before updating it, so each change
        // is reported to the wait step once.
        var changed = picture != _waitPicture;
        _waitPicture = picture;
        switch (_doorWait.Step(ruleNow, !group.Shut, changed))
        {
            case Type05DoorWaitStep.Retry:
                _waitAttempts++;
                group.Open();
                LogDoorWait("retry", ruleNow);
                break;
            case Type05DoorWaitStep.Opened:
                EndDoorWait("open");
                break;
            // A timeout ends the wait and treats the current walk as stuck.
            case Type05DoorWaitStep.Timeout:
                EndDoorWait("timeout");
                DoorStuck();
                break;
        }
    }

    /// <summary>
    /// The log runs before _waitGroup is cleared, because LogDoorWait reads its Id. The door watch
    /// is looked up once among the children, inactive ones included, and then cached.
    /// </summary>
    private void EndDoorWait(string outcome)
    {
        LogDoorWait(outcome, RuleNow);
        _waitGroup = null;
        if (_doorWatch == null)
        {
            _doorWatch = GetComponentInChildren<Type05DoorWatch>(true);
        }

        _doorWatch?.ClearContact(null);
    }

    /// <summary>
    /// Only a walk is affected. A hunt walk also reports its route as failed before the walk ends.
    /// </summary>
    private void DoorStuck()
    {
        if (_step != MotionStep.Walk)
        {
            return;
        }

        if (_senseMove == SenseMove.Hunt)
        {
            HuntRouteFailed(RuleNow);
        }

        EndWalk("door stuck");
    }

    /// <summary>
    /// The same target is logged at most once per second.
    /// </summary>
    private void LogObservation(int slot, ulong clientId, double ruleNow)
    {
        if (
            slot == _observationLogSlot
            && clientId == _observationLogClient
            && ruleNow < _observationLogAt + 1)
        {
            return;
        }

        _observationLogSlot = slot;
        _observationLogClient = clientId;
        _observationLogAt = ruleNow;
        var point = _memory.ObservationPoint;
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-observation robot={NetworkObjectId} target={slot}/{clientId} point=({point.X:F2},{point.Y:F2},{point.Z:F2}) seen={ruleNow:F3} source=sight"));
    }

    private void LogTrap(string action, string reason)
    {
        // lastSight is printed only when memory holds the trap's own target; otherwise a dash is
        // shown.
        var seen = _memory != null
                   && _memory.HasObservation
                   && _memory.ObservedSlot == _trap.Slot
                   && _memory.ObservedClient == _trap.Client
            ? _memory.ObservationTime.ToString("F3", CultureInfo.InvariantCulture)
            : "-";
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-trap robot={NetworkObjectId} group={_trap.Door} target={_trap.Slot}/{_trap.Client} lastSight={seen} expires={_trap.Expires:F3} action={action} reason={reason}"));
    }

    private void LogDoorDone(bool committed, int weld)
    {
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-op done robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} cause={_doorOp.Cause} weld={weld} committed={Flag(committed)}"));
    }

    private void LogRouteRefusal(
        Type05DoorGroup group,
        string site,
        string reason,
        double ruleNow)
    {
        // The same group and reason are logged at most once every 5 seconds.
        if (
            group.Id == _routeLogGroup
            && string.Equals(reason, _routeLogReason, StringComparison.Ordinal)
            && ruleNow < _routeLogAt + 5)
        {
            return;
        }

        _routeLogGroup = group.Id;
        _routeLogReason = reason;
        _routeLogAt = ruleNow;
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-op refused robot={NetworkObjectId} group={group.Id} site={site} reason={reason}"));
    }

    private void LogDoorWait(string outcome, double ruleNow)
    {
        Plugin.Log.LogInfo(Invariant(
            $"[Type05] door-wait robot={NetworkObjectId} group={_waitGroup.Id} elapsed={ruleNow - _waitStart:F2} attempt={_waitAttempts} outcome={outcome}"));
    }

    /// <summary>
    /// Builds a ledger for every body. If it is not Ready, the robot logs a warning and keeps
    /// _ledger null, and no arrays are allocated. The working arrays have fixed sizes of 8, 16 and
    /// 9.
    /// </summary>
    private void StartLedger(int body)
    {
        var count = Type05Wake.Rules.BodyCount;
        var config = Plugin.ModConfig;
        _ledger = new Type05BodyLedger();
        _ledger.Begin(
            count,
            body,
            config.PlateHealth.Value,
            config.ReactorHealth.Value);
        if (!_ledger.Ready)
        {
            Plugin.Log.LogWarning(Invariant(
                $"[Type05] handover ledger robot {NetworkObjectId} at {RuleNow:F3}: refused for body {body} of {count} (at most 8); the mind stays in its body"));
            _ledger = null;
            return;
        }

        _handoverIndices = new int[8];
        _handoverSquared = new float[8];
        _retireHits = new Collider[16];
        _eligibleLogged = new bool[8];
        _rejectKey = new int[9];
        _rejectAt = new double[9];
        for (var index = 0; index < count; index++)
        {
            if (Type05Bodies.TryGetPose(index, out var position, out var yaw))
            {
                _ledger.SetPose(index, ToPoint(position), yaw);
            }

            var have = Type05Body.TryGet(index, out var other);
            if (have)
            {
                _ledger.SetBlood(index, other.State.BloodLevel);
            }

            // Every body except this one is marked removed unless it exists and is dormant. That
            // leaves only this body and the present dormant bodies.
            if (index != body
                && (!have || !Type05Wake.Rules.IsDormant(index)))
            {
                _ledger.MarkRemoved(index);
            }
        }

        StartSleeperSenses();
    }

    private void CancelBodyWork(double ruleNow, double clipNow)
    {
        var sense = State.SensePhase;
        // _handoverSearching is true only for a real search. Other searches are reported with
        // outcome -1 and logged as ended.
        _handoverSearching = sense == Type05SensePhase.Searching
                             && _searchSource == Type05SearchSource.Real;
        if (sense == Type05SensePhase.Searching)
        {
            EndSearchAction("handover", clipNow, false);
            if (!_handoverSearching)
            {
                _senses.Outcome(-1, false, false);
                LogSearchEnd("handover", "handover", ruleNow);
            }
        }
        else if (
            sense == Type05SensePhase.Investigating
            || sense == Type05SensePhase.Verifying)
        {
            _senses.Outcome(-1, false, false);
        }

        _withdrawLeg = false;
        DoorEvent(Type05DoorEvent.Handover, "handover");
        if (
            _step == MotionStep.Walk
            || _step == MotionStep.Settle
            || _step == MotionStep.Hold)
        {
            // A held leg keeps its end time; walk and settle legs end now.
            if (_step != MotionStep.Hold)
            {
                _leg.End = ruleNow;
            }

            LogLeg("handover");
        }

        CloseTurn();
        _walkDropped = SenseNext.None;
        _senseMove = SenseMove.None;
        _walkEnd = null;
        _clueMoved = false;
        _cornerCount = 0;
        _cornerCursor = 0;
        _deadline = 0;
        _workHandoverAt = double.PositiveInfinity;
        agent.speed = 0;
        agent.updateRotation = false;
        // isStopped, velocity and ResetPath are set only while the agent is on a NavMesh, because
        // those NavMeshAgent calls require one.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            agent.ResetPath();
        }

        _step = MotionStep.Asleep;
        _hunt.DropTrail();
        _chaseStartPending = false;
        _huntRetryAt = 0;
        _huntHeld = false;
        _huntFacing = false;
        _huntTargetRead = false;
        _huntSightDistance = float.PositiveInfinity;
        _senses.ResetSight();
        Array.Clear(_senseTrace, 0, _senseTrace.Length);
        _senseHasLook = false;
        _senseLook = default;
        _personality.ClearAction();
    }

}
