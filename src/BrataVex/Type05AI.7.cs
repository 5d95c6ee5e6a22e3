/*
 * Runs the robot's movement steps and the sense and personality hooks around them. BeginWalk puts
 * the NavMesh agent on the prepared path and UpdateWalk steers it each frame until EndWalk.
 * UpdateSettle then waits for the body to stop and sets the hold end, and FinishWalk chooses what
 * follows: work at a loop stop, an investigation, hunt, search or door step, or the next stop. The
 * steps share _step, _senseMove, _walkEnd, _walkDropped and the _leg trace, which StopForSense and
 * AbortStep can also change part-way through. Small helpers convert vectors, count snapshot writes
 * and log legs and turns.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using BrataVex.World;
using GameNetcodeStuff;
using DunGen;
using Random = System.Random;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Starts a walk on the prepared _path. If the agent does not yet drive the transform, it
        /// is first warped onto the NavMesh. A failed warp or a refused path ends the walk at once:
        /// control goes back to the sense move that asked for it, or, on a plain loop walk, the
        /// stop is skipped. On success it resets corner tracking, sets a deadline and switches the
        /// shown pose to walking.
        /// </summary>
        private void BeginWalk(double start)
        {
            string offNetwork;
            // Speed stays at zero here; UpdateWalk sets the real speed each frame once the step is
            // Walk.
            agent.speed = 0f;
            offNetwork = null;
            // PlaceAgent runs only while updatePosition is false, and it sets that flag on
            // success, so later walks skip the warp. The waited time is used only in the log; it
            // is counted from _stepStart only when the step is HoleWait, and is 0 otherwise.
            if (!agent.updatePosition && !PlaceAgent(_step == MotionStep.HoleWait ? (float)(RuleNow - _stepStart) : 0f))
            {
                offNetwork = "warp failed";
            }
            else if (!agent.isOnNavMesh || !agent.SetPath(_path))
            {
                offNetwork = "path refused";
            }
            // A non-null reason means the walk never started; each branch below returns without
            // reaching the walking setup.
            if (offNetwork != null)
            {
                StopAgent();
                EnterIdle(start);
                // Each sense branch closes the leg and clears _senseMove before handing off, so
                // the handler starts with no move in progress.
                if (_senseMove == SenseMove.Walk)
                {
                    _leg.End = RuleNow; LogLeg(offNetwork); _senseMove = SenseMove.None;
                    _step = MotionStep.SenseStand;
                    StepInvestigation(start, true);
                    return;
                }
                if (_senseMove == SenseMove.Door)
                {
                    _leg.End = RuleNow; LogLeg(offNetwork); _senseMove = SenseMove.None;
                    DoorWalkEnded(offNetwork, start);
                    return;
                }
                if (_senseMove == SenseMove.Hunt || _senseMove == SenseMove.Search)
                {
                    // The move kind is saved first because _senseMove is cleared before the two
                    // branches are chosen.
                    SenseMove moving; moving = _senseMove;
                    _leg.End = RuleNow; LogLeg(offNetwork); _senseMove = SenseMove.None;
                    _step = MotionStep.SenseStand;
                    if (moving == SenseMove.Hunt)
                    {
                        // A failed hunt route is reported at RuleNow, while the other hand-offs
                        // receive the caller's start time.
                        HuntRouteFailed(RuleNow);
                    }
                    else
                    {
                        SearchWalkEnded(offNetwork, start);
                    }
                    return;
                }
                // The robot stays put: this stop is dropped from the loop and the next task drawn from where it is.
                ClearLook();
                _loop.Skip(ToPoint(_stop), RuleNow);
                _leg.End = RuleNow; LogLeg(offNetwork);
                // The Retry step records when it began in _stepStart.
                _step = MotionStep.Retry; _stepStart = RuleNow;
                return;
            }
            agent.isStopped = false;
            agent.updateRotation = true;
            // The cursor starts at 1 because AdvanceCornerCursor reads the corner before the
            // cursor, and corner 0 is the segment start.
            _cornerCursor = 1; _cornerFactor = 1f;
            double now = RuleNow;
            // A sample time of now makes the first UpdateWalk compute a corner factor straight
            // away.
            _cornerSampleAt = now;
            // Hunt walks never time out. A search walk with a set SearchWalk ends at
            // _searchWalkUntil. Every other walk gets now plus ApproachDeadline of the
            // straight-line distance to _stop at _walkSpeed.
            _deadline = _senseMove == SenseMove.Hunt ? double.PositiveInfinity : _senseMove == SenseMove.Search && _searchWalk != default(SearchWalk) ? _searchWalkUntil : now + Type05Gait.ApproachDeadline(Vector3.Distance(transform.position, _stop), _walkSpeed);
            if (_senseMove == SenseMove.Door)
            {
                // Door walks fall in the distance branch above, so the door operation is given
                // that time budget.
                _doorOp.AllowApproachWalk(_deadline - now, now);
            }
            _leg.WalkStart = now;
            _leg.LastPosition = transform.position;
            Type05State state; state = State;
            Type05Clip clip; float time;
            ShownPose(in state, start, out clip, out time);
            // The body starts from the curve sample it is on, so the start of every walk is where the pose was
            // rather than its beginning.
            Type05State begun; begun = Type05ClipPlan.BeginWalking(state, start, _legClip, clip, time, 0f, 0f);
            // Unless the robot has glanced, the same write that starts walking also clears any
            // look target.
            WritePhase(_glanced ? begun : Type05ClipPlan.WithLook(begun, false, 0f, 0f, 0f));
            // Counting this as an anchor write makes UpdateWalkAnchor wait AmbientCacheSeconds
            // before its first re-anchor.
            _lastAnchorWrite = now;
            _step = MotionStep.Walk;
        }

        /// <summary>
        /// Warps the agent to the transform's current position. On success, position control passes
        /// to the agent by setting updatePosition. The waited seconds only appear in the log,
        /// together with the gap between the transform and agent.nextPosition.
        /// </summary>
        private bool PlaceAgent(float waited)
        {
            Vector3 position;
            position = transform.position;
            if (!agent.Warp(position))
            {
                Plugin.Log.LogWarning(FormattableString.Invariant($"[Type05] first walk: warp failed after {waited:F2} s waiting for the NavMesh; the robot stays at ({position.x:F2}, {position.y:F2}, {position.z:F2})"));
                return false;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] first walk: warp placed after {waited:F2} s waiting for the NavMesh; transform to agent offset {Vector3.Distance(position, agent.nextPosition):F3} m"));
            agent.updatePosition = true;
            return true;
        }

        /// <summary>
        /// Steers one frame of a walk. The walk ends when the path is lost or incomplete, when the
        /// deadline passes, or, except for hunts, when the remaining distance is within the arrival
        /// margin. Otherwise it builds a look-ahead polyline, refreshes the corner factor at most
        /// every 0.15 s, and sets agent speed from the walk speed, corner factor, heading factor
        /// and remaining distance.
        /// </summary>
        private void UpdateWalk()
        {
            double ruleNow;
            float speed;
            Vector3 position, ahead, desired;
            float remaining, heading;
            // Losing the NavMesh or the path is also reported as "path invalid" unless the status
            // is partial.
            if (!agent.isOnNavMesh || !agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                EndWalk(agent.pathStatus == NavMeshPathStatus.PathPartial ? "path partial" : "path invalid");
                return;
            }
            ruleNow = RuleNow;
            if (ruleNow >= _deadline)
            {
                EndWalk("deadline");
                return;
            }
            position = transform.position;
            speed = Planar(agent.velocity);
            TrackLeg(ruleNow, position, speed);
            AdvanceCornerCursor(position);
            // The robot's own corner sum is used unless the agent has a settled remainingDistance
            // that is smaller; the smaller value wins.
            remaining = RemainingPath(position);
            if (!agent.pathPending && agent.remainingDistance < remaining)
            {
                remaining = agent.remainingDistance;
            }
            // Hunts have no deadline and skip this arrival test, so they end only through path
            // loss or an outside stop.
            if (_senseMove != SenseMove.Hunt && remaining <= Type05BodyTuning.Metres(24f))
            {
                EndWalk(null);
                return;
            }
            // _ahead is the current position followed by every corner not yet passed, so the
            // samples below measure along the path still to walk.
            _ahead.Clear();
            _ahead.Add(ToPoint(position));
            for (int index = _cornerCursor; index < _cornerCount; index++)
            {
                _ahead.Add(ToPoint(_corners[index]));
            }
            if (ruleNow >= _cornerSampleAt)
            {
                _cornerSampleAt = ruleNow + 0.15f;
                Type05Point near; near = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(35f));
                Type05Point far; far = Type05Gait.PointAlong(_ahead, Type05Gait.FarSample(speed));
                // A factor under 1 marks the robot as cornering, which TrackLeg uses to record the
                // lowest cornering speed.
                _cornerFactor = Type05Gait.CornerFactor(Type05Gait.CornerAngle(_ahead[0], near, far));
            }
            ahead = transform.forward;
            desired = agent.desiredVelocity;
            // Heading factor comes from the planar angle between where the body faces and where
            // the agent wants to move.
            heading = Type05Gait.HeadingFactor(Type05Point.PlanarAngle(ahead.x, ahead.z, desired.x, desired.z));
            agent.speed = Type05Gait.TargetSpeed(_walkSpeed, _cornerFactor, heading, remaining);
            // Head look runs only on plain walks that have no sense move, and only when _headLook
            // is set.
            if (_headLook && _senseMove == SenseMove.None)
            {
                UpdateWalkLook(ruleNow, ahead);
            }
        }

        /// <summary>
        /// Moves the cursor past corners already reached. A corner counts as reached when the robot
        /// is within 0.25 of it horizontally, or has crossed past it along the incoming segment,
        /// meaning the planar dot product is not negative. For a segment from (0,0,0) to (4,0,0):
        /// at (3,0,0) the offset is (-1,0,0) and the dot is -4, so the cursor stays; at (4.5,0,1)
        /// the dot is 2, so it advances. The cursor never goes past the last corner.
        /// </summary>
        private void AdvanceCornerCursor(Vector3 position)
        {
            while (_cornerCursor < _cornerCount - 1)
            {
                Vector3 corner; corner = _corners[_cornerCursor];
                Vector3 into; into = corner - _corners[_cornerCursor - 1];
                Vector3 rel; rel = position - corner;
                if (Planar(rel) > 0.25f && into.x * rel.x + into.z * rel.z < 0f)
                {
                    return;
                }
                _cornerCursor++;
            }
        }

        /// <summary>
        /// Distance left, computed as the straight 3D distance to the current corner plus every
        /// later segment. For example, from (0,0,0) to a corner at (3,0,4) is 5, and a further
        /// corner at (3,0,10) adds 6, giving 11.
        /// </summary>
        private float RemainingPath(Vector3 position)
        {
            float remaining; remaining = Vector3.Distance(position, _corners[_cornerCursor]);
            for (int index = _cornerCursor + 1; index < _cornerCount; index++)
            {
                remaining += Vector3.Distance(_corners[index - 1], _corners[index]);
            }
            return remaining;
        }

        /// <summary>
        /// Points the head at a spot 120 along the path ahead, writing at most once per
        /// AmbientCacheSeconds. A target outside the allowed angle from the body's facing clears
        /// any look. A look that is not yet stale is left as it is. Otherwise the look is written
        /// 10 units out along the flat direction, at eye height.
        /// </summary>
        private void UpdateWalkLook(double ruleNow, Vector3 forward)
        {
            if (ruleNow - _lastLookWrite < AmbientCacheSeconds)
            {
                return;
            }
            Vector3 eyePosition; eyePosition = eye.position;
            Type05Point target; target = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(120f));
            Vector3 direction; direction = new Vector3(target.X - eyePosition.x, 0f, target.Z - eyePosition.z);
            // Under 0.1 horizontally, the direction is too short to normalise reliably, so nothing
            // is written.
            if (direction.sqrMagnitude < 0.1f * 0.1f)
            {
                return;
            }
            Type05State current; current = State;
            if (!Type05HeadLook.TargetAllowed(Type05Point.PlanarAngle(forward.x, forward.z, direction.x, direction.z)))
            {
                if (current.HasLookTarget)
                {
                    WriteLook(Type05ClipPlan.WithLook(current, false, 0f, 0f, 0f));
                    // The write time advances only when a write happens, so a skipped frame does
                    // not delay the next attempt.
                    _lastLookWrite = ruleNow;
                }
                return;
            }
            Type05Point heading; heading = new Type05Point(target.X, eyePosition.y, target.Z);
            if (current.HasLookTarget && !Type05HeadLook.WriteStale(ToPoint(eyePosition), new Type05Point(current.LookX, current.LookY, current.LookZ), heading))
            {
                return;
            }
            Vector3 look; look = eyePosition + direction.normalized * 10f;
            WriteLook(Type05ClipPlan.WithLook(current, true, look.x, look.y, look.z));
            _lastLookWrite = ruleNow;
        }

        /// <summary>
        /// Ends the motion part of a walk; a null reason means the stop was reached. The agent is
        /// only halted here. Its path is dropped later by StopAgent in UpdateSettle, and FinishWalk
        /// reads the reason kept in _walkEnd.
        /// </summary>
        private void EndWalk(string skipped)
        {
            _walkEnd = skipped;
            // Unity's NavMeshAgent rejects isStopped when the agent is not placed on a NavMesh.
            if (agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }
            _cornerFactor = 1f;
            _step = MotionStep.Settle; _stepStart = RuleNow;
        }

        /// <summary>
        /// Waits up to 0.3 s after EndWalk while the body still moves at 0.05 or more, then stops
        /// the agent and pushes the transform to clients. It then re-anchors the walk phase with
        /// rate 0 so the step freezes where it is, closes the leg and starts Hold. The hold lasts
        /// three sync intervals; with syncMovementSpeed 0.2 it ends 0.6 s later.
        /// </summary>
        private void UpdateSettle(double clipNow)
        {
            double ruleNow;
            Vector3 position;
            float speed;
            ruleNow = RuleNow;
            position = transform.position;
            speed = Planar(agent.velocity);
            TrackLeg(ruleNow, position, speed);
            if (speed >= 0.05f && ruleNow - _stepStart < 0.3f) { return; }
            StopAgent();
            ForceTransformSend();
            WriteAnchor(Type05ClipPlan.Reanchor(State, clipNow, _walkPhase, 0f));
            _lastAnchorWrite = ruleNow;
            _leg.End = ruleNow;
            _holdEnd = clipNow + 3f * syncMovementSpeed;
            _step = MotionStep.Hold;
        }

        /// <summary>
        /// Decides what follows a settled walk, checking in a fixed order. A sense stop dropped
        /// into the walk comes first, then door, investigation, hunt and search moves, then a walk
        /// that ended without arriving. Only a true arrival at a loop stop starts a work clip.
        /// </summary>
        private void FinishWalk(double clipNow)
        {
            // The clue-moved flag is read and cleared on every path through this method, so it
            // never carries over to the next walk.
            bool moved; moved = _clueMoved;
            _clueMoved = false;
            if (_walkDropped != SenseNext.None)
            {
                SenseNext next; next = _walkDropped;
                _walkDropped = SenseNext.None;
                LogLeg(_walkEnd);
                ContinueAfterStop(next, clipNow);
                return;
            }
            if (_senseMove == SenseMove.Door)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                DoorWalkEnded(_walkEnd, clipNow);
                return;
            }
            if (_senseMove == SenseMove.Walk)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand;
                // The investigation is told whether the clue stayed in place; a clue that moved
                // gives false.
                StepInvestigation(clipNow, !moved);
                return;
            }
            if (_senseMove == SenseMove.Hunt)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand;
                HuntFromStand(clipNow, "leg end");
                return;
            }
            if (_senseMove == SenseMove.Search)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand;
                // A clue that moved sends the robot on a fresh search walk instead of ending the
                // search.
                if (moved) { StartSearchWalk(clipNow); }
                else { SearchWalkEnded(_walkEnd, clipNow); }
                return;
            }
            // Any stored reason here means the stop was not reached, so it is skipped rather than
            // counted.
            if (_walkEnd != null)
            {
                _loop.Skip(ToPoint(_stop), RuleNow);
                LogLeg(_walkEnd);
                NextStop(clipNow);
                return;
            }
            Vector3 position; position = transform.position;
            // The stop is counted at the position actually reached, not at _stop.
            _loop.Reached(ToPoint(position));
            Type05Clip work; work = Type05ClipPlan.PickWork(_random);
            Type05State state; state = State;
            ShownPose(in state, clipNow, out Type05Clip shown, out float shownTime);
            WritePhase(Type05ClipPlan.BeginWorking(state, clipNow, work, shown, shownTime));
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] stop {_loop.Done}/{_loop.Target} at ({position.x:F2}, {position.y:F2}, {position.z:F2}), {Vector3.Distance(_lastStop, position):F2} m from the last, work {Type05ClipPlan.StateName(work)}"));
            _lastStop = position;
            LogLeg(null);
            if (_withdrawLeg) { WithdrawalArrived(position); }
            _step = MotionStep.Work;
        }

        /// <summary>
        /// Waits until the work clip has played its full length, then moves to the next stop. When
        /// the loop is complete, a handover may take over; otherwise a new loop begins. The next
        /// step is timed from the clip's end rather than from the current frame.
        /// </summary>
        private void UpdateWork(double clipNow)
        {
            Type05State state = State;
            double workEnd = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
            if (clipNow < workEnd) { return; }
            if (_loop.Complete)
            {
                if (ScheduleWorkHandover(workEnd)) { return; }
                BeginLoop();
            }
            NextStop(workEnd);
        }

        /// <summary>
        /// Speed and agent rotation are always switched off. On the NavMesh, a hunting or searching
        /// robot is passed to EnemyStun.HoldAgent instead of being stopped with its velocity zeroed
        /// and its path cleared.
        /// </summary>
        private void StopAgent()
        {
            agent.speed = 0f;
            agent.updateRotation = false;
            if (!agent.isOnNavMesh)
            {
                return;
            }
            if (SenseHoldsPath)
            {
                EnemyStun.HoldAgent(this);
                return;
            }
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            agent.ResetPath();
        }

        private bool SenseHoldsPath
        {
            get { return State.SensePhase == Type05SensePhase.Hunting || State.SensePhase == Type05SensePhase.Searching; }
        }

        /// <summary>
        /// Does nothing if the phase is already Idle; otherwise idles from the pose currently
        /// shown.
        /// </summary>
        private void EnterIdle(double start)
        {
            Type05State current = State;
            if (current.Phase == Type05Phase.Idle) { return; }
            ShownPose(current, start, out Type05Clip idle, out float idleTime);
            WritePhase(Type05ClipPlan.BeginIdle(current, start, idle, idleTime));
        }

        private void ClearLook()
        {
            Type05State current = State;
            if (current.HasLookTarget) { WriteLook(Type05ClipPlan.WithLook(current, false, 0f, 0f, 0f)); }
        }

        /// <summary>
        /// Interrupts the current step for a sense event. A running walk is ended with the reason,
        /// and the next action waits in _walkDropped for FinishWalk. During Settle or Hold, an
        /// earlier end reason is kept. Turns are cut short, and every step except Walk, Settle and
        /// Hold goes straight on to ContinueAfterStop.
        /// </summary>
        private void StopForSense(SenseNext next, string reason, double clipNow)
        {
            switch (_step)
            {
                case MotionStep.Walk: EndWalk(reason); _walkDropped = next; return;
                case MotionStep.Settle:
                case MotionStep.Hold: if (_walkEnd == null) { _walkEnd = reason; } _walkDropped = next; return;
                case MotionStep.Turn:
                case MotionStep.SmoothTurn: StopTurn(clipNow); break;
            }
            ContinueAfterStop(next, clipNow);
        }

        /// <summary>
        /// Drops whatever step is running when the robot takes damage, and leaves it Asleep. The
        /// leg end is recorded unless the step is Hold, whose end UpdateSettle already set. All
        /// pending walk results are cleared so that no later FinishWalk acts on them, and any
        /// ambush ends.
        /// </summary>
        private void AbortStep(double clipNow)
        {
            switch (_step)
            {
                case MotionStep.Walk:
                case MotionStep.Settle:
                case MotionStep.Hold:
                    if (_step != MotionStep.Hold) { _leg.End = RuleNow; }
                    LogLeg("damage");
                    ForceTransformSend();
                    break;
                case MotionStep.Turn:
                case MotionStep.SmoothTurn:
                    StopTurn(clipNow);
                    break;
            }
            _walkDropped = SenseNext.None;
            _senseMove = SenseMove.None;
            _walkEnd = null;
            _clueMoved = false;
            StopAgent();
            _step = MotionStep.Asleep;
            EndAmbush("damage", RuleNow);
            _ambushHolding = false;
        }

        /// <summary>
        /// A clip turn snaps the body to the yaw the turn clip would show after the elapsed time,
        /// clamped to zero or more. A smooth turn keeps its current rotation. Both then push the
        /// transform and close the turn trace.
        /// </summary>
        private void StopTurn(double clipNow)
        {
            if (_step == MotionStep.Turn)
            {
                Type05State turning; turning = State;
                float elapsed = (float)Math.Max(0.0, clipNow - turning.ClipStartTime);
                base.transform.rotation = Quaternion.Euler(0f, Type05TurnPlan.YawAt(turning.TurnYaw, turning.TurnStep, elapsed, Plugin.ClipLengths[turning.Clip]), 0f);
            }
            ForceTransformSend();
            CloseTurn();
        }

        /// <summary>
        /// Chooses the next action after a stop, in this priority: a busy door, then standing, then
        /// hunting, and otherwise resuming the loop with the next stop, starting a new loop first
        /// if the current one is complete.
        /// </summary>
        private void ContinueAfterStop(SenseNext next, double clipNow)
        {
            _senseMove = SenseMove.None;
            if (DoorBusy)
            {
                DoorContinue(clipNow);
                return;
            }
            if (next == SenseNext.Stand)
            {
                StandForSense(clipNow);
                return;
            }
            if (next == SenseNext.Hunt)
            {
                HuntFromStand(clipNow, "hunt begin");
                return;
            }
            if (_loop.Complete)
            {
                BeginLoop();
            }
            NextStop(clipNow);
        }

        private void StandForSense(double start)
        {
            StopAgent();
            EnterIdle(start);
            _step = MotionStep.SenseStand;
        }

        /// <summary>
        /// The pose shown at a given time, using this robot's local walk phase and the plugin's
        /// clip lengths.
        /// </summary>
        private void ShownPose(in Type05State state, double start, out Type05Clip clip, out float time)
        {
            Type05ClipPlan.Pose(in state, start, _walkPhase, Plugin.ClipLengths, out clip, out time);
        }

        // The anchor follows the shown step so the walk does not slip against the feet, but never more often
        // than AmbientCacheSeconds.
        private void UpdateWalkAnchor()
        {
            Type05State state; state = State;
            // Re-anchors only while walking the same leg clip and start that are shown locally,
            // and not within AmbientCacheSeconds of the last anchor write.
            if (state.Phase != Type05Phase.Walking || state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart || RuleNow - _lastAnchorWrite < AmbientCacheSeconds)
            {
                return;
            }
            // Chase-start clips predict with the final flag set to false, the other clips with
            // true.
            float predicted; predicted = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, _walkPhaseTime, !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip));
            if (!Type05WalkPhase.AnchorStale(_walkPhase, predicted))
            {
                return;
            }
            // Rate is planar speed times timeScale divided by the clip's stride. For example, 1.5
            // at timeScale 1 with a stride of 0.75 gives 2.
            float rate = Planar(agent.velocity) * UnityEngine.Time.timeScale / Plugin.WalkStrides[state.Clip];
            WriteAnchor(Type05ClipPlan.Reanchor(state, _walkPhaseTime, _walkPhase, rate));
            _lastAnchorWrite = RuleNow;
        }

        /// <summary>
        /// Sets the position threshold to zero for one SyncPositionToClients call, so even a tiny
        /// move is sent, then restores it. The stored previous yaw is set 180 degrees away from the
        /// current yaw, and _yawSendForced is raised.
        /// </summary>
        private void ForceTransformSend()
        {
            float savedThreshold;
            savedThreshold = updatePositionThreshold;
            updatePositionThreshold = 0f;
            SyncPositionToClients();
            updatePositionThreshold = savedThreshold;
            VanillaEnemyYaw.Previous(this) = transform.eulerAngles.y + 180f;
            _yawSendForced = true;
        }

        private void WritePhase(Type05State state)
        {
            // Each write helper counts its kind of write for the leg log's per-second write rate.
            WriteState(state); _leg.PhaseWrites++;
        }

        private void WriteAnchor(Type05State state)
        {
            WriteState(state); _leg.AnchorWrites++;
        }

        private void WriteLook(Type05State state)
        {
            WriteState(state); _leg.LookWrites++;
        }

        private void WriteSense(Type05State state)
        {
            WriteState(state); _leg.SenseWrites++;
        }

        private void OpenTurn(float yaw, bool clip)
        {
            // A trace is opened only once per turn, and whether it is a sense turn is fixed when
            // it opens; later calls only update the wanted yaw and the clip or smooth marks.
            if (!_turn.Open) { _turn = new TurnTrace { Open = true, Sense = _senseMove != SenseMove.None, StartYaw = yaw }; }
            _turn.WantedYaw = _wantedYaw;
            if (clip) { _turn.Clips++; } else { _turn.Smooth = true; }
        }

        private void CloseTurn()
        {
            if (!_turn.Open) { return; }
            // A closed turn not yet logged is logged before being replaced.
            if (_closingTurn.Open) { LogTurn(); }
            _turn.EndYaw = base.transform.eulerAngles.y;
            // The closed turn waits in _closingTurn so rotation messages still arriving are
            // counted against it.
            _closingTurn = _turn;
            _turn = default(TurnTrace);
        }

        private void CountRotationMessage()
        {
            // Messages go to the closing turn before the open one.
            if (_closingTurn.Open) { _closingTurn.Messages++; }
            else if (_turn.Open) { _turn.Messages++; }
        }

        private void LogTurn()
        {
            TurnTrace turn; turn = _closingTurn;
            // The closing trace is cleared even when logging is off, so no later CloseTurn logs it
            // again.
            _closingTurn = default(TurnTrace);
            if (!VerboseLog) { return; }
            // No clips means smooth; clips plus any smooth part give "clip+smooth".
            string type; type = turn.Clips == 0 ? "smooth" : turn.Smooth ? "clip+smooth" : "clip";
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] turn done {(turn.Sense ? "sense" : "work")} {type} ({turn.Clips} clips) from yaw {turn.StartYaw:F1} to {turn.EndYaw:F1} (wanted {turn.WantedYaw:F1}): rotation messages {turn.Messages}, snapshot writes {turn.Writes}"));
        }

        /// <summary>
        /// Adds this frame to the leg trace: planar distance, any off-mesh link, top speed, the
        /// lowest speed while cornering, and the first time speed reached FullSpeedShare of
        /// _walkSpeed, which stays negative until then. The nearest dormant body is looked up only
        /// when logging is verbose.
        /// </summary>
        private void TrackLeg(double ruleNow, Vector3 position, float speed)
        {
            _leg.Distance += Planar(position - _leg.LastPosition);
            _leg.LastPosition = position;
            _leg.OffMeshLink |= agent.isOnOffMeshLink;
            _leg.MaxSpeed = Mathf.Max(_leg.MaxSpeed, speed);
            if (_cornerFactor < 1f) { _leg.CornerMinSpeed = Mathf.Min(_leg.CornerMinSpeed, speed); }
            if (_leg.FullSpeedSeconds < 0f && speed >= FullSpeedShare * _walkSpeed) { _leg.FullSpeedSeconds = (float)(ruleNow - _leg.WalkStart); }
            if (!VerboseLog) { return; }
            int body; float distance;
            if (Type05Body.TryNearestPlanar(position, out body, out distance) && distance < _leg.NearestDistance)
            {
                _leg.NearestBody = body; _leg.NearestDistance = distance;
            }
        }

        /// <summary>
        /// Writes one line per leg when verbose. Elapsed runs from leg start to end, and held runs
        /// from end to now. The write rate divides by both together. Playback is top speed over
        /// stride times clip length: 1.5 over 0.75 with a 1 s clip gives x2.00.
        /// </summary>
        private void LogLeg(string skipped)
        {
            if (!VerboseLog) { return; }
            float elapsed; elapsed = (float)(_leg.End - _leg.Start);
            float held; held = (float)(RuleNow - _leg.End);
            int writes; writes = _leg.PhaseWrites + _leg.AnchorWrites + _leg.LookWrites + _leg.SenseWrites;
            float aboutSeconds; aboutSeconds = elapsed + held;
            float stride; stride = Plugin.WalkStrides[(int)_legClip];
            string skipNote; skipNote = skipped != null ? " skipped (" + skipped + ")" : string.Empty;
            // An infinite lowest cornering speed means the leg never cornered, and it prints as
            // "-".
            string corner; corner = float.IsInfinity(_leg.CornerMinSpeed) ? "-" : _leg.CornerMinSpeed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            string softenedFrom; softenedFrom = _leg.FullSpeedSeconds < 0f ? "-" : _leg.FullSpeedSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            string body; body = _leg.NearestBody != -1 ? FormattableString.Invariant($"{_leg.NearestBody} {_leg.NearestDistance:F2} m") : "none";
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] leg {_leg.Number} to stop {_leg.Stop}/{_leg.Target}{skipNote}: {_leg.Distance:F2} m in {elapsed:F2} s, held {held:F2} s, speed {_leg.MaxSpeed:F2}/{corner} m/s, 0 to full speed in {softenedFrom} s, clip {Type05ClipPlan.StateName(_legClip)} stride {stride:F3} m, playback x{_leg.MaxSpeed / stride * Plugin.ClipLengths[(int)_legClip]:F2}, writes {writes} ({(aboutSeconds > 0f ? writes / aboutSeconds : 0f):F2}/s: anchor {_leg.AnchorWrites}, look {_leg.LookWrites}), nearest dormant body {body}, link {(_leg.OffMeshLink ? "true" : "false")}"));
        }

        private void OnNetworkSpawnPersonality()
        {
            // The personality and search memory are created only when IsServer is true and the
            // robot has not declined.
            if (!IsServer || _declined) { return; }
            _personality = new Type05Personality();
            _memory = new Type05SearchMemory();
        }

        /// <summary>
        /// Clears and drops the plan, world, personality, memory and selection factors. The null
        /// checks cover robots that never created them.
        /// </summary>
        private void OnNetworkDespawnPersonality()
        {
            _plan?.Clear();
            ResetSearchAction();
            _searchHasGoal = false;
            _plan = null;
            _world = null;
            _personality?.Clear();
            _memory?.Clear();
            _personality = null;
            _memory = null;
            _selectionFactors = null;
        }

        /// <summary>
        /// A personality option counts only if it is set and both the Personality and SearchTactics
        /// options are on.
        /// </summary>
        private static bool PersonalityPart(bool part)
        {
            Type05Config cfg = Plugin.ModConfig;
            return part && cfg.Personality.Value && cfg.SearchTactics.Value;
        }

        private float Temper()
        {
            if (!PersonalityPart(Plugin.ModConfig.PersonalityDamage.Value)) { return 0f; }
            // Temper is 0 when the damage option is off; otherwise it comes from reactor health
            // measured against _reactorMax.
            return Type05Personality.Temper(State.ReactorHealth, _reactorMax);
        }

        /// <summary>
        /// Sets sense cadence and sight threshold from temper on every call, but logs only when the
        /// temper value changes.
        /// </summary>
        private void ApplyTemper(double ruleNow)
        {
            float temper; temper = Temper();
            _senses.CadenceSeconds = Type05Personality.CadenceSeconds(temper);
            _senses.SightThreshold = Type05Personality.SightThreshold(1f, temper);
            if (temper == _loggedTemper) { return; }
            _loggedTemper = temper;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] personality temper robot {NetworkObjectId} at {ruleNow:F3} reactor {State.ReactorHealth:F2}/{_reactorMax:F2} temper {temper:F2} cadence {_senses.CadenceSeconds:F3} threshold {_senses.SightThreshold:F2}"));
        }

        private void FillSelectionFactors(double ruleNow)
        {
            bool recognize; recognize = PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value);
            int slot;
            for (slot = 0; slot < _selectionFactors.Length; slot++)
            {
                // With recognition off, every slot gets a neutral factor of 1.
                _selectionFactors[slot] = recognize ? _personality.SelectionFactor(slot, _senses.ClientId(slot), ruleNow) : 1f;
            }
        }

        private void HuntSighting(int slot, double ruleNow)
        {
            Type05SightSample sample; sample = _senses.Sample(slot);
            // Only a sample that passes the sight test with the current settings counts as a
            // sighting.
            if (Type05Sight.Visible(in sample, in _sensesSettings))
            {
                ActualSighting(slot, _senses.ClientId(slot), _senses.Feet(slot), ruleNow);
            }
        }

        /// <summary>
        /// Handles a confirmed sighting. It always stimulates the director, then feeds search
        /// memory and personality learning when their options are on. Under recognition, nothing
        /// more happens if Sighted returns false, or if the player was already recognised and this
        /// sighting is not fresh. Only a fresh one plays the looking cue, and both remaining cases
        /// log.
        /// </summary>
        private void ActualSighting(int slot, ulong clientId, Type05Point feet, double ruleNow)
        {
            DirectorStimulus(ruleNow);
            Type05Config cfg; cfg = Plugin.ModConfig;
            if (cfg.SearchTactics.Value) { SightMemory(slot, clientId, feet, ruleNow); }
            if (PersonalityPart(cfg.PersonalityLearning.Value)) { _personality.Watch(slot, clientId, feet, ruleNow); }
            if (!PersonalityPart(cfg.PersonalityRecognition.Value)) { return; }
            bool active; active = _personality.Recognized(slot, clientId, ruleNow);
            bool fresh;
            if (!_personality.Sighted(slot, clientId, ruleNow, out fresh) || (active && !fresh)) { return; }
            if (fresh)
            {
                PlayCueHost(LookingCue, PersonalityLookVolume, 1f, Type05CueGroup.Personality, Type05FootSide.None);
            }
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] personality recognition robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {clientId} until {_personality.RecognizedUntil:F3} factor {Type05Personality.ChaseFactor(Temper(), true):F2} cue {Flag(fresh)}"));
        }

        private void SightMemory(int slot, ulong clientId, Type05Point feet, double ruleNow)
        {
            Type05Config cfg; cfg = Plugin.ModConfig;
            // Feet are stored as a sight observation only when InvestigationMemory is on; the
            // per-player sighting is always passed.
            if (cfg.InvestigationMemory.Value) { _memory.Observe(_world, feet, Type05Certainty.Sight, 0f, false, ruleNow); }
            _memory.Sighted(_world, slot, clientId, feet, StartOfRound.Instance.allPlayerScripts[slot].isCrouching, cfg.HidingMemory.Value, ruleNow);
            // An observation time equal to now means this sighting updated the memory, so it is
            // logged.
            if (_memory.HasObservation && _memory.ObservationTime == ruleNow) { LogObservation(slot, clientId, ruleNow); }
        }

        /// <summary>
        /// Reacts to a hit. A hitter counts as known only if player-controlled, alive, and with a
        /// client id inside allPlayerScripts; unknown hitters use slot -1 and client 0. Hit
        /// evidence comes from whether the hit depletes and whether the robot last saw that player.
        /// Only heard evidence in a phase that hears adds a noise clue, placed from the robot's
        /// position and the hitter's camera direction, which is zero when unknown.
        /// </summary>
        private void HitNotice(PlayerControllerB hitter, int hitID, bool depletes)
        {
            StartOfRound round; round = StartOfRound.Instance;
            if (round == null) { return; }
            double ruleNow; ruleNow = RuleNow;
            bool known; known = hitter != null && hitter.isPlayerControlled && !hitter.isPlayerDead && hitter.playerClientId < (ulong)round.allPlayerScripts.Length;
            int slot; slot = known ? (int)hitter.playerClientId : -1;
            ulong clientId; clientId = unchecked((ulong)(known ? (long)hitter.actualClientId : 0L));
            if (known && PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value))
            {
                int count; count = _personality.Impact(slot, clientId, ruleNow);
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] personality impact robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {clientId} attacks {count}"));
            }
            bool seen; seen = known && LastSaw(slot, clientId);
            Type05HitEvidence evidence; evidence = Type05Hearing.HitEvidence(depletes, seen);
            string clueText;
            switch (evidence)
            {
                case Type05HitEvidence.Seen: clueText = "none (seen)"; break;
                case Type05HitEvidence.None: clueText = "none (depletes)"; break;
                default: clueText = "none (not hearing)"; break;
            }
            if (evidence == Type05HitEvidence.Heard && Type05DamageRules.Hears(State.Phase))
            {
                UnityEngine.Vector3 direction; direction = known && hitter.gameplayCamera != null ? hitter.gameplayCamera.transform.forward : UnityEngine.Vector3.zero;
                Type05Point clue; clue = Type05Hearing.HitClue(ToPoint(transform.position), direction.x, direction.z);
                Type05Noise hit; hit = Type05NoiseTable.Describe(Type05NoiseSource.Hit, slot, clue, false, false);
                Type05Noise noise; noise = known ? hit.FromClient(clientId) : hit;
                Admit(round, in noise, 0ul);
                clueText = FormattableString.Invariant($"({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2})");
            }
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] sense hit robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {clientId} hitID {hitID} visible {Flag(seen)} clue {clueText}"));
        }

        /// <summary>
        /// One Animator hash for each of the 39 clips, indexed by clip value, from the clip's state
        /// name.
        /// </summary>
        private static int[] ClipStateHashes()
        {
            int[] hashes; hashes = new int[39];
            for (int index = 0; index < hashes.Length; index++)
            {
                hashes[index] = UnityEngine.Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)index));
            }
            return hashes;
        }

        internal static Type05Point ToPoint(UnityEngine.Vector3 position)
        {
            return new Type05Point(position.x, position.y, position.z);
        }

        private static UnityEngine.Vector3 ToVector(Type05Point point)
        {
            return new UnityEngine.Vector3(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Horizontal length, ignoring height: (3,5,4) gives 5.
        /// </summary>
        private static float Planar(UnityEngine.Vector3 vector)
        {
            return Mathf.Sqrt(vector.x * vector.x + vector.z * vector.z);
        }

        private void StartPresentation()
        {
            if (creatureAnimator != null)
            {
                // With animator speed zero, the animator does not advance on its own.
                creatureAnimator.speed = 0f;
            }
            _headBone = PrefabPrep.FindChildRecursive(transform, "bone_head", false);
            ResetPresentation();
        }

        /// <summary>
        /// Resets the local presentation state. A shown clip of -1 matches no clip, so
        /// UpdateWalkAnchor writes nothing until a leg clip is shown again.
        /// </summary>
        internal void ResetPresentation()
        {
            _lastPosition = transform.position;
            _lastYaw = transform.eulerAngles.y;
            _walkPhase = 0f;
            _walkPhaseTime = 0.0;
            _shownLegClip = -1;
            _shownLegStart = 0.0;
            _walkExit = default(Type05WalkExit);
            _lookWeight = 0f;
            _lookTrack = default(Type05LookTrack);
        }
    }
}
