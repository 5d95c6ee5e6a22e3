/*
 * Drives the robot's server-side body each tick and lights its lamps on every peer. UpdateMotion
 * first runs damage, stun, handover, catch, doors and senses, any of which can end the tick, then
 * dispatches on _step. A patrol leg runs NextStop, then PickStop, StartLeg, a glance or turn, and
 * StartWalk. A hunt leg instead rebuilds its route through RebuildHuntPath and TakeHuntPath.
 * PrepareMind must build the shared buffers (_path, _corners, the pooled candidate paths) before
 * any leg runs; StartLoop calls it first. The lamp objects are created on spawn, set from the
 * synced state by ApplyLamp, and destroyed on despawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;
using BrataVex.World;
namespace BrataVex {
    public sealed partial class Type05AI : EnemyAI {
        // Rebuilds the hunt route toward the target in force: the actor's
        // position while the low grab lives, the snapped last known otherwise.
        // The build is recorded even on failure.  Returns the verdict.
        NavMeshPathStatus RebuildHuntPath(string reason, double ruleNow) {
            // LowGrabActive is read once, so the goal, the snapping choice and _lowPath all agree.
            // _lowPath remembers which kind of goal the current route serves, and UpdateHuntLeg
            // reads it to notice that a low grab has ended.
            bool lowTarget = LowGrabActive;
            _lowPath = lowTarget;
            Type05Point goalPoint = lowTarget ? _lowWatch.Goal : _hunt.LastKnown;
            Vector3 goal = ToVector(goalPoint);
            NavMeshPathStatus status;
            if (lowTarget) {
                status = RouteTo(goal);
            } else {
                // Only the last-known goal is snapped before routing, and RouteTo is not called
                // when snapping fails. The low-grab goal is routed as it stands.
                if (!SnapTrail(goal, out Vector3 point)) {
                    status = NavMeshPathStatus.PathInvalid;
                } else {
                    status = RouteTo(point);
                }
            }
            // The distance is measured to the unsnapped goal, so a snapped route point does not
            // change what is recorded and logged.
            float distance = Vector3.Distance(transform.position, goal);
            _hunt.PathBuilt(goalPoint, distance, ruleNow);
            // The log is written after PathBuilt, so the next-path time it prints is read after
            // this build has been recorded.
            LogHuntPath(reason, goal, distance, status, ruleNow);

            // The route is handed to the agent only for a complete route during a hunt walk. In
            // every other case the verdict is returned without TakeHuntPath running.
            if (status != NavMeshPathStatus.PathComplete || _step != MotionStep.Walk
                || _senseMove != Type05AI.SenseMove.Hunt) {
                return status;
            }
            // A complete route the agent cannot take, because it is off the NavMesh or SetPath
            // refuses it, is reported as PathInvalid so callers treat it as a failed build.
            return TakeHuntPath(ruleNow) ? NavMeshPathStatus.PathComplete
                : NavMeshPathStatus.PathInvalid;
        }

        // Walks the built path.  The corner cursor skips the first corner so
        // a rebuilt path does not send the body back onto its start.
        bool TakeHuntPath(double ruleNow) {
            // Because of the short-circuit, SetPath is never attempted while the agent is off the
            // NavMesh.
            if (!agent.isOnNavMesh || !agent.SetPath(_path)) {
                return false;
            }
            _cornerCursor = 1;
            // The corner factor and sample time are reset together, so corner speed sampling
            // starts over on the new path.
            _cornerFactor = 1f;
            _cornerSampleAt = ruleNow;
            return true;
        }

        // One hunt walk step: ends a due chase-start clip, rebuilds a stale
        // route, and at close range holds still facing the target.
        void UpdateHuntLeg(double clipNow) {
            double ruleNow = RuleNow;
            Vector3 position = transform.position;
            // State is copied once, so every check below sees the same snapshot.
            Type05State state = State;

            // The chase-start clip is ended only while the clip and start time the leg is showing
            // still match the synced state. A clip that has already been replaced is left alone.
            // ChaseStartEnds decides from the walk phase, the time since the walk began, the
            // target read and the distance to the target's feet.
            if (Type05ClipPlan.IsChaseStart((Type05Clip) state.Clip)
                && state.Clip == _shownLegClip
                && state.ClipStartTime == _shownLegStart
                && Type05HuntMind.ChaseStartEnds(_walkPhase, ruleNow - _leg.WalkStart,
                    _huntTargetRead, Vector3.Distance(position, _huntTargetFeet))) {
                EndChaseStart(in state, clipNow, ruleNow);
            }

            // Reaching the low-grab goal ends the walk before any route check, so no rebuild is
            // wasted on an arrival.
            if (LowGrabAtGoal) {
                EndWalk("low grab");
                return;
            }

            bool lowTarget = LowGrabActive;
            bool pathValid = agent.isOnNavMesh && agent.hasPath
                && agent.pathStatus == NavMeshPathStatus.PathComplete;
            // A rebuild happens when the agent's route is lost or incomplete. During a low grab it
            // also happens when the current stop is not the grab goal. Otherwise it happens when
            // the route was built for a low grab or RepathDue says the last-known point calls for
            // a new path. The reason reads "path lost" without a valid path, "low grab ended" when
            // a low-grab route outlives the grab, and "goal moved" otherwise.
            if (!pathValid || (lowTarget ? _stop != LowGrabGoal
                    : _lowPath || _hunt.RepathDue(_hunt.LastKnown, ruleNow))) {
                NavMeshPathStatus status = RebuildHuntPath(pathValid ? (!lowTarget && _lowPath
                        ? "low grab ended" : "goal moved") : "path lost", ruleNow);
                if (status != NavMeshPathStatus.PathComplete) {
                    // Outside a low grab, InterceptRoute gets the failed verdict first, and a true
                    // result keeps the walk alive. Otherwise the failure is recorded and the walk
                    // ends.
                    if (!lowTarget && InterceptRoute(status,
                        ToVector(_hunt.LastKnown), "hunt", true, clipNow)) {
                        return;
                    }
                    HuntRouteFailed(ruleNow);
                    EndWalk("no route");
                    return;
                }
            }

            float feetDistance = Vector3.Distance(position, _huntTargetFeet);
            // Holding applies only outside a low grab. The current held flag is passed in, so the
            // decision can depend on whether the body is already holding.
            if (!lowTarget && Type05HuntMind.HoldsAtTolerance(_hunt.Visible,
                feetDistance, _huntHeld)) {
                // Entry work runs once per hold. Agent rotation is switched off so that
                // FaceHuntPoint alone sets the yaw while the agent is held.
                if (!_huntHeld) {
                    _huntHeld = true;
                    agent.updateRotation = false;
                    LogApproach("hold", feetDistance);
                }
                // HoldAgent and the facing step repeat on every held tick, not just on entry.
                EnemyStun.HoldAgent(this);
                FaceHuntPoint(ToVector(_hunt.LastKnown));
                return;
            }
            // The release undoes the entry in reverse. _huntFacing is also cleared so that a later
            // hold starts without a pending yaw send.
            if (_huntHeld) {
                _huntHeld = false;
                _huntFacing = false;
                EnemyStun.ReleaseAgent(this);
                agent.updateRotation = true;
                LogApproach("release", feetDistance);
            }

            // The ordinary walk update runs only when the body is not holding.
            UpdateWalk();
        }

        // Ends the chase-start clip and hands the leg over to the hunt gait at
        // the speed the agent is moving now.
        void EndChaseStart(in Type05State state, double clipNow, double ruleNow) {
            Type05Clip displayClip;
            float displayStart;
            // The blend starts from the pose currently on screen, so the gait does not snap from
            // the chase-start clip.
            ShownPose(state, clipNow, out displayClip, out displayStart);
            Type05Clip gait = _hunt.GaitClip;
            // The agent's planar speed is scaled by the time scale and divided by the gait's
            // WalkStrides entry. For example, 2 m/s at time scale 1 with an entry of 1.6 gives
            // 1.25 for the new walk phase.
            float speed = Planar(agent.velocity) * Time.timeScale / Plugin.WalkStrides[(int) gait];
            _legClip = gait;
            WritePhase(Type05ClipPlan.BeginWalking(state, clipNow, gait,
                displayClip, displayStart, 0f, speed));
            // The phase write counts as an anchor write, so its time is recorded here.
            _lastAnchorWrite = ruleNow;
        }

        // Turns toward a point while holding still, at 180 degrees a second;
        // the settled yaw is sent once.
        void FaceHuntPoint(Vector3 point) {
            Vector3 toward = point - transform.position;
            float current = transform.eulerAngles.y;
            // Atan2(x, z) gives a Unity yaw, with 0 degrees pointing along +z and 90 degrees along
            // +x.
            float wanted = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            // Points within 0.1 m on the plane, or less than 2 degrees off, count as faced.
            // Otherwise the body turns at 180 degrees a second, for example at most 3 degrees per
            // frame at 60 fps.
            if (Planar(toward) > 0.1f && Mathf.Abs(Mathf.DeltaAngle(current, wanted)) >= 2f) {
                _huntFacing = true;
                transform.rotation = Quaternion.Euler(0f,
                    Mathf.MoveTowardsAngle(current, wanted,
                        2f * 90f * Time.deltaTime), 0f);
                return;
            }
            // A forced send happens only on the first faced tick after some turning, not on every
            // tick of the hold.
            if (!_huntFacing) {
                return;
            }
            _huntFacing = false;
            ForceTransformSend();
        }

        // Fear pressure: while the robot hunts the local player and that player
        // has it in view, the player's fear rises steadily.
        void UpdateFear() {
            // This runs on each peer for that peer's own local player, so nothing happens before
            // the object spawns or without a network manager.
            if (!IsSpawned || GameNetworkManager.Instance == null) {
                return;
            }
            Type05State state = State;
            if (state.SensePhase != Type05SensePhase.Hunting) {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            // Fear rises only for the player whose client id matches the hunted slot, and only
            // while that player is alive and controlled.
            if (local == null || state.TargetSlot != (int) local.playerClientId
                || !local.isPlayerControlled || local.isPlayerDead) {
                return;
            }
            // Sight is tested to a point 0.25 m above the robot's origin. Each tick that passes
            // adds fear through IncreaseFearLevelOverTime.
            if (local.HasLineOfSightToPosition(transform.position
                    + Vector3.up * 0.25f, 80f, 25, 5f, -1)) {
                local.IncreaseFearLevelOverTime(0.8f, 1f);
            }
        }

        // Each exit of a search or a hunt is logged once with its reason.
        void LogHuntCancel(string reason) {
            // Exits from any other sense phase are not logged.
            Type05SensePhase phase = State.SensePhase;
            if (phase != Type05SensePhase.Hunting && phase != Type05SensePhase.Searching) {
                return;
            }
            // The log reports the hunt's Active flag and whether the agent still holds a route at
            // the moment of cancelling.
            bool onPath = agent != null && agent.isOnNavMesh && agent.hasPath;
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt cancel robot {NetworkObjectId} at {RuleNow:F3} {phase}: ")
                + FormattableString.Invariant($"reason {reason}, target cleared {Flag(_hunt.Active)}, ")
                + FormattableString.Invariant($"route held {Flag(onPath)}"));
        }

        // One report per close-range entry and per release of the hold.
        void LogApproach(string what, float distance) {
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] catch approach {what} robot {NetworkObjectId} ")
                + FormattableString.Invariant($"distance {distance:F2}"));
        }

        // Hunt entry, with both the rule clock and the server clock.
        void LogHuntBegin(string source, double ruleNow, double clipNow) {
            // clipNow is the server clock passed in by callers, printed beside the rule clock.
            Type05Point last = _hunt.LastKnown;
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt begin robot {NetworkObjectId} at {ruleNow:F3} ")
                + FormattableString.Invariant($"(server time {clipNow:F3}) slot {_hunt.Slot} client {_hunt.ClientId}: ")
                + FormattableString.Invariant($"source {source}, known ({last.X:F2}, {last.Y:F2}, {last.Z:F2}), ")
                + FormattableString.Invariant($"gait {Type05ClipPlan.StateName(_hunt.GaitClip)}, ")
                + FormattableString.Invariant($"chase start {(_chaseStartPending ? Type05ClipPlan.StateName(_chaseStartClip) : "none")}, ")
                + FormattableString.Invariant($"look {Flag(_huntLooks)}"));
        }

        // The speed fact: what the hunt speed is and what the agent moves at.
        void LogHuntSpeed(string what, float speed, float factor, double ruleNow) {
            // The configured hunt speed is printed next to the agent's actual planar speed, so a
            // slow body can be told apart from a low setting.
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt speed robot {NetworkObjectId} at {ruleNow:F3} ")
                + FormattableString.Invariant($"slot {_hunt.Slot} {what}: aim dot {_hunt.AimDot:F3}, ")
                + FormattableString.Invariant($"away {Flag(_hunt.AimsAway)}, hunt speed {Plugin.ModConfig.HuntSpeed.Value:F3} m/s, ")
                + FormattableString.Invariant($"factor {factor:F2}, burst x{_hunt.ActiveBurstFactor(ruleNow):F2}, requested {speed:F3} m/s, ")
                + FormattableString.Invariant($"actual {Planar(agent.velocity):F2} m/s, ")
                + FormattableString.Invariant($"on NavMesh {Flag(agent.isOnNavMesh)}, on link {Flag(agent.isOnOffMeshLink)}"));
        }

        // Every build of a hunt path: goal, distance, verdict.
        void LogHuntPath(string reason, Vector3 goal, float distance,
                         NavMeshPathStatus status, double ruleNow) {
            // PathInvalid, and any status other than complete or partial, is printed as "none".
            string verdict = status switch { NavMeshPathStatus.PathComplete => "complete",
                NavMeshPathStatus.PathPartial => "partial", _ => "none" };
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt path robot {NetworkObjectId} at {ruleNow:F3} ")
                + FormattableString.Invariant($"slot {_hunt.Slot} ({reason}): goal ({goal.x:F2}, {goal.y:F2}, {goal.z:F2}) ")
                + FormattableString.Invariant($"{distance:F2} m away, route {verdict}, next {_hunt.NextPathAt:F3}"));
        }

        // The last-known point in the lifecycle log.
        void LogTrail(string what, string reason, double ruleNow) {
            Type05Point last = _hunt.LastKnown;
            // The freshness age is shown only once FreshAt has caught up with SeenAt. For example,
            // SeenAt 10, FreshAt 12 and now 15 give "fresh 3.00 s ago"; FreshAt 8 gives "trail not
            // started".
            string info = _hunt.FreshAt >= _hunt.SeenAt
                ? FormattableString.Invariant($"fresh {ruleNow - _hunt.FreshAt:F2} s ago")
                : "trail not started";
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt trail robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} ")
                + FormattableString.Invariant($"client {_hunt.ClientId} event {what} ({reason}): ")
                + FormattableString.Invariant($"seen {ruleNow - _hunt.SeenAt:F2} s ago, {info}, ")
                + FormattableString.Invariant($"points {_hunt.TrailCount}, pushes {_hunt.Pushes}, sounds {_hunt.Sounds}, ")
                + FormattableString.Invariant($"tracked {_hunt.Tracked}, known ({last.X:F2}, {last.Y:F2}, {last.Z:F2})"));
        }

        /// <summary>
        /// Builds the head lamp under the eye transform and the hold fill light under the body.
        /// Both start switched off, and ApplyLamp later drives them from the synced state.
        /// </summary>
        void OnNetworkSpawnLamp() {
            // Inactive child renderers are included as well, so the eye glow covers parts that are
            // hidden at spawn.
            _eyeEmissive = new Type05EyeEmissive(GetComponentsInChildren<Renderer>(true));
            // The head lamp exists only when an eye transform is present. ApplyLamp and despawn
            // check _lamp for null because of this.
            if (eye != null) {
                GameObject lampObject = new GameObject("Type05HeadLamp");
                // worldPositionStays is false, so the lamp sits at the eye's own position and aim.
                lampObject.transform.SetParent(eye, false);
                _lamp = lampObject.AddComponent<Light>();
                _lamp.type = LightType.Spot;
                _lamp.color = LampColor;
                _lamp.shadows = LightShadows.Soft;
                _lamp.enabled = false;
                _lampData = lampObject.AddComponent<HDAdditionalLightData>();
                _lampData.enableSpotReflector = true;
                _lampData.SetColor(LampColor);
                _lampData.EnableShadows(true);
                _lampData.shadowNearPlane = LampShadowNearPlane;
                _lampData.volumetricDimmer = LampVolumetricDimmer;
            }
            // The fill light is always created, at a fixed local offset on the body, with a 3 m
            // range, no shadows and no volumetric effect.
            GameObject holdLightObject = new GameObject("Type05HoldFillLight");
            holdLightObject.transform.SetParent(transform, false);
            holdLightObject.transform.localPosition = HoldFillLocalPosition;
            _holdFillLight = holdLightObject.AddComponent<Light>();
            _holdFillLight.type = LightType.Point;
            _holdFillLight.color = HoldFillColor;
            _holdFillLight.shadows = LightShadows.None;
            _holdFillLight.enabled = false;
            _holdFillData = holdLightObject.AddComponent<HDAdditionalLightData>();
            _holdFillData.SetColor(HoldFillColor);
            _holdFillData.SetRange(3f);
            _holdFillData.SetIntensity(HoldFillLumens, LightUnit.Lumen);
            _holdFillData.EnableShadows(false);
            _holdFillData.affectsVolumetric = false;
            _holdFillData.volumetricDimmer = 0f;
        }

        // The lamp is held by the body; range, beam width and switch are synced.
        void ApplyLamp(in Type05State state) {
            // The hold-dimmed flag drives three outputs together: the lamp's intensity and
            // volumetrics, the fill light, and the eye mode.
            bool holdDimmed = Type05LampRule.IsHoldDimmed(state.Phase, state.CatchStage);
            if (_lamp != null) {
                // Range, beam and intensity are written only while the lamp is lit, so a
                // switched-off lamp keeps its last settings until it is lit again.
                bool lit = state.HeadLampOn && state.HeadLampRange > 0f;
                if (lit) {
                    _lampData.SetRange(state.HeadLampRange);
                    _lampData.SetSpotAngle(state.HeadLampBeamWidth, LampInnerPercent);
                    // While dimmed, the lamp drops to the dim output and stops lighting volumetric
                    // fog.
                    _lampData.SetIntensity(holdDimmed ? HoldDimLampLumens : LampLumens,
                        LightUnit.Lumen);
                    _lampData.affectsVolumetric = !holdDimmed;
                    _lampData.volumetricDimmer = holdDimmed ? 0f : LampVolumetricDimmer;
                }
                _lamp.enabled = lit;
            }
            if (_holdFillLight != null) {
                // The fill light is on exactly while the hold is dimmed.
                _holdFillLight.enabled = holdDimmed;
            }
            if (_eyeEmissive != null) {
                // The eye mode also depends on whether the head lamp is switched on, not only on
                // the phase and catch stage.
                Type05EyeVisualMode mode = Type05LampRule.EyeMode(state.Phase, state.CatchStage,
                    state.HeadLampOn);
                _eyeEmissive.Apply(Type05LampRule.EmissiveScale(mode));
            }
        }

        /// <summary>
        /// Destroys the created light objects, along with their HD data components, and clears
        /// every reference. ApplyLamp's null checks then skip the lights and eyes after despawn.
        /// </summary>
        void OnNetworkDespawnLamp() {
            if (_lamp != null) {
                UnityEngine.Object.Destroy(_lamp.gameObject);
            }
            if (_holdFillLight != null) {
                UnityEngine.Object.Destroy(_holdFillLight.gameObject);
            }
            _lamp = null;
            _lampData = null;
            _holdFillLight = null;
            _holdFillData = null;
            _eyeEmissive = null;
        }

        // Server tick of the body: damage, stun, handover and catch come first,
        // then doors and senses, then the step in progress.
        void UpdateMotion() {
            // Only the spawned server drives motion; clients only see its results through the
            // synced state.
            if (!IsServer || !IsSpawned) {
                return;
            }
            // The forced-yaw flag is cleared at the start of each tick, so a forced send applies
            // only to the tick that requested it.
            _yawSendForced = false;
            if (_closingTurn.Open) {
                LogTurn();
            }
            double clipNow = ServerNow;
            // The catch guard and depletion handover run on every server tick, before any of the
            // steps below can end it.
            GuardCatch(clipNow);
            UpdateDepletionHandover(clipNow);
            // From here each update that returns true ends the tick, so a lower step never runs in
            // the same tick. A stun during an inspection still plays its due scan cue.
            if (UpdateDamage(clipNow)) {
                return;
            }
            if (UpdateStun(clipNow)) {
                if (_searchAct == Type05AI.SearchAct.Inspect) {
                    PlayDueScanCue(clipNow);
                }
                return;
            }
            if (UpdateHandoverWake(clipNow)) {
                return;
            }
            if (UpdateCatch(clipNow)) {
                return;
            }
            UpdateDoors(clipNow);
            UpdateSenses(clipNow);
            // Doors and senses have already run. During an attack or a handover wake, the step
            // machine is paused.
            if (State.Phase == Type05Phase.Attacking || _handoverWake) {
                return;
            }
            StepDirector(clipNow);
            if (UpdateHandover(clipNow)) {
                return;
            }
            switch (_step) {
                case MotionStep.Asleep: {
                    Type05State state = State;
                    // When the wake clip finishes, the loop starts at that clip's exact end time
                    // rather than now, so the next clip begins without a gap.
                    float wakeLength = Plugin.ClipLengths[1];
                    if (Type05ClipPlan.WakeDone(in state, clipNow, wakeLength)) {
                        StartLoop(state.ClipStartTime + wakeLength);
                    }
                    break;
                }
                case MotionStep.Retry:
                    // A retry waits half a second. If the loop has no completed stop yet, it
                    // restarts from the current position before picking again.
                    if (RuleNow >= _stepStart + 0.5) {
                        if (_loop.Done == 0) {
                            BeginLoop();
                        }
                        NextStop(clipNow);
                    }
                    break;
                case MotionStep.Glance:
                    if (clipNow >= _glanceEnd) {
                        ContinueTurn(_glanceEnd);
                    }
                    break;
                case MotionStep.Turn:
                    UpdateTurn(clipNow);
                    break;
                case MotionStep.SmoothTurn:
                    UpdateSmoothTurn(clipNow);
                    break;
                case MotionStep.HoleWait:
                    // A hole wait ends when the NavMesh shows up under the body or after 2
                    // seconds, whichever comes first.
                    if (NavMeshUnderRobot() || RuleNow - _stepStart >= 2d) {
                        BeginWalk(clipNow);
                    }
                    break;
                case MotionStep.Walk:
                    if (_senseMove == Type05AI.SenseMove.Hunt) {
                        UpdateHuntLeg(clipNow);
                    } else if (_senseMove == Type05AI.SenseMove.Search) {
                        UpdateSearchWalk();
                    } else {
                        UpdateWalk();
                        // An investigation step follows the walk update only if that update left
                        // the body still in a plain walk.
                        if (_step == MotionStep.Walk && _senseMove == Type05AI.SenseMove.Walk
                            && _senses.Investigating) {
                            StepInvestigation(clipNow, false);
                        }
                    }
                    break;
                case MotionStep.Settle:
                    UpdateSettle(clipNow);
                    break;
                case MotionStep.Hold:
                    if (clipNow >= _holdEnd) {
                        FinishWalk(clipNow);
                    }
                    break;
                case MotionStep.Work:
                    UpdateWork(clipNow);
                    break;
                case MotionStep.SenseStand:
                    // Investigation takes precedence over hunting, and hunting takes precedence
                    // over searching.
                    if (_senses.Investigating) {
                        StepInvestigation(clipNow, false);
                    } else if (State.SensePhase == Type05SensePhase.Hunting) {
                        StepHuntStand(clipNow);
                    } else if (State.SensePhase == Type05SensePhase.Searching) {
                        StepSearch(clipNow);
                    }
                    break;
                case MotionStep.Door:
                    StepDoor(clipNow);
                    break;
                case MotionStep.HandoverWait:
                    break;
            }
            // The walk anchor updates only on ticks that reach the end, not after any of the early
            // returns above.
            UpdateWalkAnchor();
        }

        // Builds the server-only motion state once, seeded from the map.
        void PrepareMind() {
            // Building happens only once; any later call returns at once.
            if (_loop != null) {
                return;
            }
            // Without a round instance the map seed is 0, so the random stream then depends only
            // on the network id.
            int mapSeed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // The scaled map seed is XORed with the network id, so robots on the same map draw
            // different streams.
            _random = new System.Random(mapSeed * 397 ^ (int) NetworkObjectId);
            _loop = new Type05WorkLoop();
            _path = new NavMeshPath();
            // PickStop indexes these 12 pooled paths by sample slot, so the sample order must
            // yield no more than 12 slots.
            _candidatePaths = new NavMeshPath[12];
            for (int i = 0; i < _candidatePaths.Length; i++) {
                _candidatePaths[i] = new NavMeshPath();
            }
            _candidatePartial = new bool[12];
            _doorPath = new NavMeshPath();
            // With no AI nodes, the node lists start empty and PickStop finds no candidates.
            int nodeCount = allAINodes != null ? allAINodes.Length : 0;
            _candidates = new List<Type05StopCandidate>(12);
            _nodesInRange = new List<int>(nodeCount);
            _sampleOrder = new List<int>(nodeCount);
            _corners = new Vector3[InitialCornerCapacity];
            // _ahead holds one more than the corner buffer, and ReadCorners keeps that margin when
            // it grows the buffer.
            _ahead = new List<Type05Point>(InitialCornerCapacity + 1);
            _world = new BrataVex.World.Type05SearchWorld(agent, NetworkObjectId);
            // The search plan takes the world built just above, so these two lines must stay in
            // this order.
            _plan = new Type05SearchPlan(_world, _memory, _personality);
            CreateDirector();
            CreateSenses();
            // The invariant is logged only when a ledger exists.
            if (_ledger != null) {
                LogInvariant(RuleNow);
            }
        }

        /// <summary>
        /// Starts the work loop at the given clip time. It builds the mind if needed, starts the
        /// senses and resets the loop, then serves a pending noise or picks the first stop.
        /// </summary>
        void StartLoop(double start) {
            PrepareMind();
            StartSenses();
            BeginLoop();
            if (!StartPendingNoise(start)) {
                NextStop(start);
            }
        }

        void BeginLoop() {
            // The current position becomes the loop's last stop, and the loop restarts from it
            // using the shared random stream.
            _lastStop = transform.position;
            _loop.Begin(ToPoint(_lastStop), _random);
        }

        // Picks the next stop; with none found, the loop restarts, hands over,
        // cuts toward a stop or idles and retries.
        void NextStop(double start) {
            // A withdrawal stop takes precedence, and PickStop is not called at all while
            // withdrawing.
            _withdrawLeg = WithdrawalStop();
            bool found = _withdrawLeg || PickStop();
            // With no stop and no idle delay configured, a work handover is tried first. Otherwise
            // the loop restarts from here and gets one more pick.
            if (!found && _loop.NoStopDelay <= 0f) {
                if (ScheduleWorkHandover(start)) {
                    return;
                }
                BeginLoop();
                found = PickStop();
            }
            if (found) {
                StartLeg(start);
                return;
            }
            if (CutTowardStop(start)) {
                return;
            }
            // The flag mutes repeated "no stop" logs during retries; PickStop clears it on
            // success.
            _noStopLogged = true;
            StopAgent();
            EnterIdle(start);
            _step = MotionStep.Retry;
            _stepStart = RuleNow;
        }

        // Samples AI nodes in range, builds a path to each and lets the loop
        // choose one; the chosen path becomes the walk path.
        bool PickStop() {
            // The raw timestamp is taken only to report how long the pick took.
            long started = Stopwatch.GetTimestamp();
            Vector3 position = transform.position;
            int areaMask = agent.areaMask;
            float snapRange = Type05BodyTuning.Metres(NodeSnapUnits);
            float nodeRange = Type05BodyTuning.Metres(1200f);
            int reachable = 0;
            _nodesInRange.Clear();
            _candidates.Clear();
            // If the robot cannot be snapped to the NavMesh or there are no nodes, the candidate
            // list stays empty and Choose decides with nothing to choose from.
            if (allAINodes != null && NavMesh.SamplePosition(position, out NavMeshHit origin, snapRange, areaMask)) {
                for (int node = 0; node < allAINodes.Length; node++) {
                    if (allAINodes[node] != null
                        && Vector3.Distance(allAINodes[node].transform.position, position) <= nodeRange) {
                        _nodesInRange.Add(node);
                    }
                }
                // _sampleOrder holds positions in _nodesInRange in a random order.
                Type05WorkLoop.SampleOrder(_nodesInRange.Count, _random, _sampleOrder);
                for (int slot = 0; slot < _sampleOrder.Count; slot++) {
                    Vector3 point = allAINodes[_nodesInRange[_sampleOrder[slot]]].transform.position;
                    // A NaN length marks a stop without a complete path. Partial paths also keep
                    // NaN but are flagged in _candidatePartial.
                    float length = float.NaN;
                    if (NavMesh.SamplePosition(point, out NavMeshHit snapped, snapRange, areaMask)) {
                        point = snapped.position;
                        NavMeshPath candidatePath = _candidatePaths[slot];
                        bool built = NavMesh.CalculatePath(origin.position, point, areaMask, candidatePath);
                        if (built && candidatePath.status == NavMeshPathStatus.PathComplete) {
                            length = PathLength(candidatePath);
                            reachable++;
                        }
                        _candidatePartial[slot] = built && candidatePath.status == NavMeshPathStatus.PathPartial;
                    } else {
                        _candidatePartial[slot] = false;
                    }
                    // Every sampled slot adds exactly one candidate, so an index into _candidates
                    // also indexes _candidatePaths and _candidatePartial.
                    _candidates.Add(new Type05StopCandidate(ToPoint(point), length));
                }
            }
            _pickReachable = reachable;
            Vector3 forward = transform.forward;
            int chosen = _loop.Choose(_candidates, ToPoint(position), forward.x, forward.z, RuleNow);
            double elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            if (chosen < 0) {
                // A failed pick is logged only once until a pick succeeds.
                if (!_noStopLogged) {
                    Plugin.Log.LogInfo(
                        FormattableString.Invariant($"[Type05] pick found no stop in {elapsedMs:F2} ms: {_nodesInRange.Count} nodes in range, ")
                        + FormattableString.Invariant($"{_candidates.Count} tried, {reachable} reachable; loop {_loop.Done}/{_loop.Target} ")
                        + FormattableString.Invariant($"{(_loop.NoStopDelay <= 0f ? "ends early" : "idles and retries")}"));
                }
                return false;
            }
            _noStopLogged = false;
            // The chosen pooled path is swapped with _path rather than copied. The old walk path
            // goes back into the pool, and no path is allocated.
            NavMeshPath chosenPath = _candidatePaths[chosen];
            _candidatePaths[chosen] = _path;
            _path = chosenPath;
            _stop = ToVector(_candidates[chosen].Point);
            // PathLength overwrote _corners with each candidate's corners in turn, so the chosen
            // path's corners are read again here for LegHeading and the walk.
            _cornerCount = ReadCorners(_path);
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] pick stop {_loop.Done + 1}/{_loop.Target} in {elapsedMs:F2} ms: ")
                + FormattableString.Invariant($"{_nodesInRange.Count} nodes in range, {_candidates.Count} tried, {reachable} reachable, ")
                + FormattableString.Invariant($"chose ({_stop.x:F2}, {_stop.y:F2}, {_stop.z:F2}) path {_candidates[chosen].PathLength:F2} m"));
            return true;
        }

        float PathLength(NavMeshPath path) {
            // Reading the corners replaces the shared _corners buffer. Zero or one corner gives
            // length 0, and corners (0,0,0), (3,0,0), (3,0,4) give 3 + 4 = 7.
            int count = ReadCorners(path);
            float length = 0f;
            for (int i = 1; i < count; i++) {
                length += Vector3.Distance(_corners[i - 1], _corners[i]);
            }
            return length;
        }

        // Reads the path corners, growing the buffer until they all fit.
        int ReadCorners(NavMeshPath path) {
            int count = path.GetCornersNonAlloc(_corners);
            // A completely full buffer may mean the corners were cut off, so the buffer doubles,
            // for example from 16 to 32, and reads again until some room is left.
            while (count == _corners.Length) {
                _corners = new Vector3[_corners.Length * 2];
                _ahead.Capacity = _corners.Length + 1;
                count = path.GetCornersNonAlloc(_corners);
            }
            return count;
        }

        // Opens a walk leg: a wide turn first glances toward the heading with
        // the head, otherwise the turn starts at once.
        void StartLeg(double start) {
            // The leg is numbered by the stop it walks to, one past the stops already done.
            BeginLegStats(_loop.Done + 1);
            _legClip = Type05Clip.Walk;
            // Walk speed and head look are read from config at leg start, so a change applies from
            // the next leg on.
            _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
            _headLook = Plugin.ModConfig.HeadLook.Value;
            _wantedYaw = LegHeading();
            float turn = Mathf.DeltaAngle(transform.eulerAngles.y, _wantedYaw);
            _glanced = _headLook && Type05TurnPlan.NeedsGlance(turn);
            if (!_glanced) {
                ContinueTurn(start);
                return;
            }
            // The glance yaw is the turn clamped between InsideSightCeiling and 80 degrees, aimed
            // at a point 10 m out from the eye.
            float lookYaw = transform.eulerAngles.y + Mathf.Clamp(turn, InsideSightCeiling, 80f);
            Vector3 look = eye.position + Quaternion.Euler(0f, lookYaw, 0f) * Vector3.forward * 10f;
            Type05State state = State;
            // An idle body only gets the look written. Otherwise idle begins from the shown pose
            // with the look attached.
            if (state.Phase == Type05Phase.Idle) {
                WriteLook(Type05ClipPlan.WithLook(state, true, look.x, look.y, look.z));
            } else {
                ShownPose(in state, start, out Type05Clip shownClip, out float shownStart);
                WritePhase(Type05ClipPlan.WithLook(Type05ClipPlan.BeginIdle(state, start, shownClip, shownStart),
                    true, look.x, look.y, look.z));
            }
            _lastLookWrite = RuleNow;
            // The glance lasts 0.35 s, and the Glance case in UpdateMotion continues the turn at
            // exactly this time.
            _glanceEnd = start + 0.35f;
            PlayCueHost(LookingCue, PersonalityLookVolume, 1f, Type05CueGroup.Personality,
                Type05FootSide.None);
            _step = MotionStep.Glance;
        }

        // Heading toward the first path corner that is not underfoot.
        float LegHeading() {
            Vector3 position = transform.position;
            // Corner 0 is the path's start and is skipped. Corners within 0.1 m on the plane are
            // skipped too, and with none left the current yaw is kept.
            for (int i = 1; i < _cornerCount; i++) {
                Vector3 toward = _corners[i] - position;
                if (Planar(toward) > 0.1f) {
                    return Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                }
            }
            return transform.eulerAngles.y;
        }

        /// <summary>
        /// Replaces the leg stats with a fresh record numbered one past the previous leg. The
        /// minimum speed and nearest distance start at positive infinity, and the full-speed time
        /// and nearest body start at -1.
        /// </summary>
        void BeginLegStats(int stop) {
            _leg = new Type05AI.LegStats {
                Number = _leg.Number + 1,
                Stop = stop,
                Target = _loop.Target,
                Start = RuleNow,
                CornerMinSpeed = float.PositiveInfinity,
                FullSpeedSeconds = -1f,
                NearestBody = -1,
                NearestDistance = float.PositiveInfinity
            };
        }

        // Turns by clip while the remainder needs one, smoothly for a small
        // remainder, and finishes the turn when aligned.
        void ContinueTurn(double start) {
            float yaw = transform.eulerAngles.y;
            float remaining = Mathf.DeltaAngle(yaw, _wantedYaw);
            // A clip turn stores its starting yaw and step in the state, and UpdateTurn applies
            // them when the clip ends.
            if (Type05TurnPlan.NeedsClip(remaining)) {
                OpenTurn(yaw, true);
                float step = Type05TurnPlan.Step(remaining);
                Type05Clip clip = Type05TurnPlan.ClipFor(step);
                Type05State state = State;
                ShownPose(in state, start, out Type05Clip shownClip, out float shownStart);
                WritePhase(Type05ClipPlan.BeginTurning(state, start, clip, yaw, step, shownClip, shownStart));
                Plugin.Log.LogInfo(
                    FormattableString.Invariant($"[Type05] turn {Type05ClipPlan.StateName(clip)} {step:F1} deg from yaw {yaw:F1} ")
                    + FormattableString.Invariant($"toward {_wantedYaw:F1} (remaining {remaining:F1} deg)"));
                _step = MotionStep.Turn;
                return;
            }
            // Remainders of 2 degrees or more that need no clip are turned smoothly from idle.
            // Smaller ones finish the turn at once.
            if (Mathf.Abs(remaining) >= 2f) {
                OpenTurn(yaw, false);
                EnterIdle(start);
                _step = MotionStep.SmoothTurn;
                _stepStart = RuleNow;
                return;
            }
            TurnDone(start);
        }

        // At the end of a turn clip the body takes the clip's yaw.
        void UpdateTurn(double clipNow) {
            Type05State state = State;
            // The clip's end is its start plus the length of the clip recorded in the state.
            double clipEnd = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
            if (clipNow < clipEnd) {
                return;
            }
            // The body takes the clip's own yaw, TurnYaw plus TurnStep, not the wanted yaw.
            // ContinueTurn then measures the remainder again from the clip's end, so any angle the
            // step left over is turned next.
            transform.rotation = Quaternion.Euler(0f, state.TurnYaw + state.TurnStep, 0f);
            ForceTransformSend();
            ContinueTurn(clipEnd);
        }

        // Rotates toward the wanted yaw for at most 1.2 seconds.
        void UpdateSmoothTurn(double clipNow) {
            float yaw = transform.eulerAngles.y;
            // Smooth turning runs at 180 degrees a second and stops after 1.2 s even if the body
            // is not yet aligned. The yaw reached is then sent and treated as done.
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, _wantedYaw)) >= 2f && RuleNow - _stepStart < 1.2f) {
                float next = Mathf.MoveTowardsAngle(yaw, _wantedYaw, 180f * Time.deltaTime);
                transform.rotation = Quaternion.Euler(0f, next, 0f);
                return;
            }
            ForceTransformSend();
            TurnDone(clipNow);
        }

        /// <summary>
        /// Closes the turn and routes on what asked for it: a door positioning turn reports the
        /// door as faced, a sense turn stands for the sense, and anything else starts the walk.
        /// </summary>
        void TurnDone(double start) {
            CloseTurn();
            if (_senseMove == Type05AI.SenseMove.Door && _doorOp.Stage == Type05DoorStage.Position) {
                _senseMove = Type05AI.SenseMove.None;
                DoorFaced(start);
                return;
            }
            if (_senseMove != Type05AI.SenseMove.Turn) {
                StartWalk(start);
                return;
            }
            _senseMove = Type05AI.SenseMove.None;
            StandForSense(start);
        }

        // Walks at once when the agent drives the body or stands on the
        // NavMesh; otherwise waits for the mesh under the robot.
        void StartWalk(double start) {
            // Otherwise the HoleWait case in UpdateMotion starts the walk once the mesh is found,
            // or after 2 seconds.
            if (agent.updatePosition || NavMeshUnderRobot()) {
                BeginWalk(start);
                return;
            }
            EnterIdle(start);
            _step = MotionStep.HoleWait;
            _stepStart = RuleNow;
        }

        /// <summary>
        /// Reports true only when some NavMesh on the agent's area mask lies within 0.1 m of the
        /// body's position.
        /// </summary>
        bool NavMeshUnderRobot() {
            return NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 0.1f, agent.areaMask);
        }
    }
}
