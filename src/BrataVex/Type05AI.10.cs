/*
 * Runs the search behaviour of the Type05 robot. The hunt object's stage picks what each step
 * does: listen in place, travel to the search point, run a timed search action, or wait out the
 * clear phase. Search actions are inspect clips with an optional scanner cue, turns, holds and
 * walks toward ranked leads, fallback points or watch spots. The fields _searchAct, _searchWalk,
 * _searchCut and _searchGeneration carry this state between steps, and each new action takes a
 * fresh generation from _hunt.NextAction so that completions from older actions can be told apart.
 * Routes are checked on the NavMesh: a complete route starts a walk, otherwise a route cut is
 * tried, and failing that the failure goes into the plan's memory. Two clocks run through the
 * code: ruleNow (RuleNow) for rule deadlines and clipNow for animation timing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using DunGen;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Serialization;
using UnityEngine.Video;
using Dissonance;
using GameNetcodeStuff;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI {
    /// <summary>
    /// Builds the snapshot the search plan reasons from: the given origin, the robot and eye
    /// positions, the planar forward (y is dropped), timing and the config toggles. Callers pass
    /// StepOrigin() or the point just inspected as the origin.
    /// </summary>
    private Type05SearchInput SearchInput(Type05Point origin, double ruleNow) {
        Type05Config config = Plugin.ModConfig;
        Vector3 forward = base.transform.forward;
        return new Type05SearchInput {
            Origin = origin,
            Robot = ToPoint(base.transform.position),
            Eye = ToPoint(SightEye.position),
            ForwardX = forward.x,
            ForwardZ = forward.z,
            Now = ruleNow,
            SearchUntil = _hunt.Until,
            WalkSpeed = config.WalkSpeed.Value,
            HuntSpeed = config.HuntSpeed.Value,
            TargetClientId = _searchClientId,
            InvestigationMemory = config.InvestigationMemory.Value,
            PredictiveSearch = config.PredictiveSearch.Value,
            HidingMemory = config.HidingMemory.Value,
            SearchMemory = config.SearchMemory.Value,
            PersonalityLearning = PersonalityPart(config.PersonalityLearning.Value)
        };
    }

    /// <summary>
    /// Does nothing until the hunt's deadline passes, then ends the search with reason "deadline".
    /// EndSearch records a cold trail for that reason when the search source is Real.
    /// </summary>
    private void UpdateSearch(double ruleNow, double clipNow) {
        if (!_hunt.SearchExpired(ruleNow)) {
            return;
        }
        EndSearch("deadline", clipNow);
    }

    private void StepSearch(double clipNow) {
        double ruleNow = RuleNow;
        // A failed route cut is handled before anything else. For lead and fallback walks the goal
        // is dropped so StepOrigin falls back to the hunt's search point. The cut is then finished
        // as a failed walk ("route none"), which records the failure and picks the next step.
        if (_searchCut == SearchCut.Failed) {
            _searchCut = SearchCut.None;
            if (_searchWalk == SearchWalk.Lead || _searchWalk == SearchWalk.Fallback) {
                _searchHasGoal = false;
            }
            SearchWalkEnded("route none", clipNow);
            return;
        }
        switch (_hunt.Stage) {
            case Type05SearchStage.Listen:
                // Once listening is done the robot faces the search point, so the later travel
                // starts from that heading.
                if (_hunt.ListenDone(ruleNow)) {
                    _hunt.EndListen();
                    LogListen("end", "done", ruleNow);
                    LookAtSearchPoint(ruleNow);
                }
                return;
            case Type05SearchStage.Travel:
                StartSearchWalk(clipNow);
                return;
            case Type05SearchStage.Clear:
                if (_hunt.Cleared(ruleNow)) {
                    EndSearch("cleared", clipNow);
                }
                return;
            // Any other stage runs whatever search action is active.
            default:
                StepSearchAct(clipNow, ruleNow);
                return;
        }
    }

    /// <summary>
    /// Steps the timed sub-action. _searchActEnd is read on the clip clock for Inspect but on the
    /// rule clock for FocusHold and Pause, which matches the clock each setter used when it stored
    /// the value.
    /// </summary>
    private void StepSearchAct(double clipNow, double ruleNow) {
        switch (_searchAct) {
            case SearchAct.Inspect:
                PlayDueScanCue(clipNow);
                if (clipNow >= _searchActEnd) {
                    EndInspect();
                }
                return;
            case SearchAct.FocusTurn:
                InspectFocus(clipNow);
                return;
            case SearchAct.FocusHold:
                if (ruleNow >= _searchActEnd) {
                    LeadInspected(clipNow);
                }
                return;
            case SearchAct.WatchTurn:
                // A watch turn that reaches this point becomes a watch hold. The hold lasts until
                // the plan's WatchUntil.
                _searchAct = SearchAct.WatchHold;
                return;
            case SearchAct.WatchHold:
                if (ruleNow >= _plan.WatchUntil) {
                    StepRanked(clipNow);
                }
                return;
            case SearchAct.PauseTurn:
                _searchAct = SearchAct.Pause;
                // The pause after turning right lasts 0.3 s of rule time, then the next ranked
                // step is chosen.
                _searchActEnd = ruleNow + 0.3;
                return;
            case SearchAct.Pause:
                if (ruleNow >= _searchActEnd) {
                    StepRanked(clipNow);
                }
                return;
            // SearchAct.None, GlanceTurn and any other act go straight to choosing the next ranked
            // step.
            default:
                StepRanked(clipNow);
                return;
        }
    }

    /// <summary>
    /// Starts the walk toward the hunt's search point. Inside the radius the robot counts as
    /// already arrived and skips routing: route is set to PathInvalid, so walkable is false.
    /// </summary>
    private void StartSearchWalk(double clipNow) {
        _searchCut = SearchCut.None;
        Vector3 point = ToVector(_hunt.SearchPoint);
        float metres = Vector3.Distance(base.transform.position, point);
        float radius = Type05BodyTuning.Metres(39.37008f);
        bool already = metres <= radius;
        // When the cut below is not taken, an arrived robot ends the walk with a null end, which
        // counts as success, and any other robot ends it with "route none".
        NavMeshPathStatus route = already ? NavMeshPathStatus.PathInvalid : RouteSearch(point);
        bool walkable = route == NavMeshPathStatus.PathComplete;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search walk robot {NetworkObjectId} at {RuleNow:F3}: point ({point.x:F2}, {point.y:F2}, {point.z:F2}) {metres:F2} m away, route {(already ? "arrived" : walkable ? "complete" : route == NavMeshPathStatus.PathPartial ? "partial" : "none")}"));
        if (walkable) {
            // Travel walks get NaN as their until value, while lead walks get a deadline computed
            // in StepRanked.
            GoSearch(SearchWalk.Travel, point, radius, double.NaN, clipNow);
        } else if (CutTowardSearch(SearchWalk.Travel, point, radius, double.NaN, route, false, clipNow)) {
        } else {
            // The aim is still stored so that SearchWalkEnded sees the Travel kind and
            // FailedApproach sees the right goal.
            AimSearchWalk(SearchWalk.Travel, point, radius, double.NaN);
            SearchWalkEnded(already ? null : "route none", clipNow);
        }
    }

    private NavMeshPathStatus RouteSearch(Vector3 point) {
        return RouteTo(SearchGoal(point));
    }

    /// <summary>
    /// Stores the walk target, looks at a point raised above the goal, and resets the walk speed,
    /// head look and glance flag from config. It then starts the walk clip and leg stats, and
    /// begins turning toward the leg heading.
    /// </summary>
    private void GoSearch(SearchWalk kind, Vector3 goal, float radius, double until, double clipNow) {
        AimSearchWalk(kind, goal, radius, until);
        _senseLook = SearchLook(goal);
        _senseHasLook = true;
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _legClip = Type05Clip.Walk;
        _senseMove = SenseMove.Search;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Records a walk's kind, goal, arrival radius and deadline without moving the robot. Taking a
    /// new generation makes any older action's completion stale.
    /// </summary>
    private void AimSearchWalk(SearchWalk kind, Vector3 goal, float radius, double until) {
        _searchAct = SearchAct.None;
        _searchWalk = kind;
        _searchWalkGoal = goal;
        _searchWalkRadius = radius;
        _searchWalkUntil = until;
        _searchGeneration = _hunt.NextAction();
    }

    /// <summary>
    /// Snaps the point onto the agent's NavMesh areas within NodeSnapUnits. If nothing is found
    /// within that distance the raw point is returned, so routing is still attempted.
    /// </summary>
    private Vector3 SearchGoal(Vector3 point) {
        if (!NavMesh.SamplePosition(point, out NavMeshHit hit, Type05BodyTuning.Metres(NodeSnapUnits), agent.areaMask)) {
            return point;
        }
        return hit.position;
    }

    /// <summary>
    /// Coming within the stored radius ends the walk with a null end, which means it was reached.
    /// Failed walks store a radius of 0, so only an exact arrival would count.
    /// </summary>
    private void UpdateSearchWalk() {
        if (Vector3.Distance(base.transform.position, _searchWalkGoal) <= _searchWalkRadius) {
            EndWalk(null);
        } else {
            UpdateWalk();
        }
    }

    /// <summary>
    /// Decides what follows a finished search walk. A null end means the goal was reached, and any
    /// other value is the failure reason, which is recorded in memory first.
    /// </summary>
    private void SearchWalkEnded(string end, double clipNow) {
        double ruleNow = RuleNow;
        if (end != null) {
            FailedApproach(end, ruleNow);
        }
        switch (_searchWalk) {
            case SearchWalk.Travel:
                // The robot only runs its own scan when scanning is enabled and no scan is already
                // playing or pending. The initial inspect is started even after a failed approach,
                // with the failure reason put in front of the logged lidar reason.
                _hunt.SearchReached(end == null);
                if (_searchRestartDue) {
                    _searchRestartDue = false;
                    _hunt.RestartSearch(ruleNow, _searchSeconds);
                }
                bool ownScan = Plugin.ModConfig.Scan.Value;
                bool runOwnScan = ownScan && !ScanActive(clipNow);
                string requestedScan = LidarReason(true, runOwnScan, ownScan, true);
                StartInspect(SearchInspect.Initial, AheadLook(), runOwnScan, true, end == null ? requestedScan : FormattableString.Invariant($"approach failed ({end}), {requestedScan}"), clipNow);
                return;
            case SearchWalk.Watch:
                // A reached watch spot asks the plan for its next watch step. A Turn step is
                // carried out at once; otherwise the robot holds if the plan is still watching, or
                // drops to no action, and stands.
                Type05WatchStep watchStep = end == null ? _plan.WatchStep(SearchInput(StepOrigin(), ruleNow)) : Type05WatchStep.None;
                if (watchStep == Type05WatchStep.Turn) {
                    StepWatch(watchStep, clipNow);
                    return;
                }
                _searchAct = _plan.Watching ? SearchAct.WatchHold : SearchAct.None;
                StandForSense(clipNow);
                return;
            default:
                // A lead or fallback walk that was reached gets inspected; a failed one just
                // stands.
                if (end == null) {
                    InspectLead(clipNow);
                    return;
                }
                StandForSense(clipNow);
                return;
        }
    }

    /// <summary>
    /// The failed goal goes into plan memory only when tactics and InvestigationMemory are both on.
    /// The third flag is true only when a lead walk ran out its deadline.
    /// </summary>
    private void FailedApproach(string end, double ruleNow) {
        Vector3 failedGoal = _searchWalkGoal;
        _plan.ApproachFailed(ToPoint(failedGoal), _hunt.Tactics && Plugin.ModConfig.InvestigationMemory.Value, _searchWalk == SearchWalk.Lead && end == "deadline", ruleNow);
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search memory robot {NetworkObjectId} at {ruleNow:F3} point ({failedGoal.x:F2}, {failedGoal.y:F2}, {failedGoal.z:F2}) failed ({end}), {WalkText(_searchWalk)} walk"));
    }

    /// <summary>
    /// A lead with a focus point first turns toward it (FocusTurn); the next search step then runs
    /// InspectFocus. Without a focus, a random roll decides whether lidar is requested.
    /// </summary>
    private void InspectLead(double clipNow) {
        if (_searchLead.HasFocus) {
            Vector3 focus = ToVector(_searchLead.Focus);
            _senseLook = focus;
            _senseHasLook = true;
            TurnToward(focus);
            TurnSearch(SearchAct.FocusTurn, clipNow);
            return;
        }
        Type05Config config = Plugin.ModConfig;
        double roll = _random.NextDouble();
        bool requested = Type05SearchPlan.LidarRequested(false, roll);
        bool runs = Type05SearchPlan.LidarRuns(requested, config.Scan.Value, config.SearchLidar.Value, ScanActive(clipNow));
        string chance = FormattableString.Invariant($"roll {roll:F2}, {LidarReason(requested, runs, config.Scan.Value, config.SearchLidar.Value)}");
        if (runs) {
            StartInspect(SearchInspect.Lead, AheadLook(), true, true, chance, clipNow);
            return;
        }
        // When no scan runs, the inspect is logged with equal start and end times and the lead is
        // finished at once.
        double time = RuleNow;
        LogInspect(SearchInspect.Lead, "none", time, time, requested, false, chance, time);
        StandForSense(clipNow);
        LeadInspected(clipNow);
    }

    /// <summary>
    /// A focus is always treated as a lidar request. If the scan cannot run, the robot holds its
    /// look on the focus for 2 s of rule time and then finishes the lead.
    /// </summary>
    private void InspectFocus(double clipNow) {
        Type05Config config = Plugin.ModConfig;
        bool runs = Type05SearchPlan.LidarRuns(true, config.Scan.Value, config.SearchLidar.Value, ScanActive(clipNow));
        string reason = LidarReason(true, runs, config.Scan.Value, config.SearchLidar.Value);
        if (runs) {
            StartInspect(SearchInspect.Focus, ToVector(_searchLead.Focus), true, true, reason, clipNow);
            return;
        }
        double time = RuleNow;
        _searchAct = SearchAct.FocusHold;
        _searchActEnd = time + 2.0;
        _searchGeneration = _hunt.NextAction();
        LogInspect(SearchInspect.Focus, "none", time, _searchActEnd, true, false, reason, time);
    }

    /// <summary>
    /// Starts an inspect clip that blends from the pose currently shown. With project set, a
    /// scanner movie is picked and scheduled at the clip's search offset; otherwise the scan fields
    /// are zeroed. _searchActEnd is on the clip clock: start plus the length of the chosen clip.
    /// </summary>
    private void StartInspect(SearchInspect kind, Vector3 look, bool project, bool requested, string reason, double start) {
        Type05Clip inspectClip = Type05ClipPlan.PickInspect(_random);
        _senseLook = look;
        _senseHasLook = true;
        Type05State source = State;
        ShownPose(source, start, out Type05Clip shownClip, out float shownTime);
        Type05State inspect = Type05ClipPlan.BeginInspecting(source, start, inspectClip, shownClip, shownTime);
        _scanCueDue = project;
        _scanCueSent = false;
        if (project) {
            _scanCueMovie = Type05ScanPlan.PickMovie(_random);
            _scanCueStart = start + Type05ScanPlan.SearchStartOffset(inspectClip);
            inspect = Type05ClipPlan.WithSearchScan(inspect, _scanCueMovie, Plugin.ModConfig.SearchScanBrightness.Value, _scanCueStart);
        } else {
            inspect = Type05ClipPlan.WithSearchScan(inspect, 0, 0f, 0.0);
        }
        WritePhase(inspect);
        _searchInspect = kind;
        _searchAct = SearchAct.Inspect;
        _searchActEnd = start + Plugin.ClipLengths[(int)inspectClip];
        _searchGeneration = _hunt.NextAction();
        _step = MotionStep.SenseStand;
        LogInspect(kind, Type05ClipPlan.StateName(inspectClip), start, _searchActEnd, requested, project, reason, RuleNow);
    }

    /// <summary>
    /// The cue fires at most once per inspect. If the step arrives more than 3.003 s after the cue
    /// was due, the cue is dropped. CancelSearchAction uses the same window to decide whether a
    /// sent cue still needs stopping.
    /// </summary>
    private void PlayDueScanCue(double clipNow) {
        if (!_scanCueDue || clipNow < _scanCueStart) {
            return;
        }
        _scanCueDue = false;
        if (clipNow >= _scanCueStart + 3.003) {
            return;
        }
        _scanCueSent = true;
        PlayCueHost(Type05ScanPlan.CueName(_scanCueMovie), 1f, 1f, Type05CueGroup.Scanner, Type05FootSide.None);
    }

    private void EndInspect() {
        // Uses the planned clip end, not the current time, so the idle pose starts exactly where
        // the inspect clip ended even if this step runs late.
        double time = _searchActEnd;
        _searchAct = SearchAct.None;
        _scanCueDue = false;
        _scanCueSent = false;
        Type05State source = Type05ClipPlan.WithSearchScan(State, 0, 0f, 0.0);
        ShownPose(source, time, out Type05Clip clip, out float shownTime);
        WritePhase(Type05ClipPlan.BeginIdle(source, time, clip, shownTime));
        if (_searchInspect != SearchInspect.Initial) {
            LeadInspected(time);
            return;
        }
        double ruleNow = RuleNow;
        // For the initial inspect, the hunt decides with a random draw whether the search moves
        // on. If it returns false, nothing else happens on this step.
        if (!_hunt.InspectDone(_searchGeneration, ruleNow, _random.NextDouble())) {
            return;
        }
        if (_hunt.Stage == Type05SearchStage.Clear) {
            ShowClear(time);
        } else {
            if (_hunt.Arrived) {
                RecordInspection(_hunt.SearchPoint, ruleNow);
            }
            Glance(time);
        }
    }

    /// <summary>
    /// Ignores the completion when another action has taken a newer generation since this one
    /// began, for example after a clue redirect.
    /// </summary>
    private void LeadInspected(double start) {
        if (!_hunt.Current(_searchGeneration)) {
            return;
        }
        _searchAct = SearchAct.None;
        RecordInspection(_searchLead.Point, RuleNow);
        StepRanked(start);
    }

    /// <summary>
    /// Only runs when tactics and InvestigationMemory are both on. The plan samples what is visible
    /// from the point within the sight range and reports visible and blocked sample counts.
    /// </summary>
    private void RecordInspection(Type05Point point, double ruleNow) {
        if (!_hunt.Tactics || !Plugin.ModConfig.InvestigationMemory.Value) {
            return;
        }
        int visible = _plan.RecordInspection(SearchInput(point, ruleNow), point, _sensesSettings.SightRange, out int blocked);
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search memory robot {NetworkObjectId} at {ruleNow:F3} visible samples {visible} blocked samples {blocked}"));
    }

    /// <summary>
    /// Glances 20 to 60 degrees to a random side. For example, a draw of 0.5 gives 40 degrees, and
    /// Next(2) returning 0 turns to the current yaw minus 40.
    /// </summary>
    private void Glance(double start) {
        float offset = 20f + 40f * (float)_random.NextDouble();
        _wantedYaw = base.transform.eulerAngles.y + (_random.Next(2) == 0 ? -offset : offset);
        LookAlongWantedYaw();
        TurnSearch(SearchAct.GlanceTurn, start);
    }

    /// <summary>
    /// A positive yaw change turns clockwise seen from above, so this faces 90 degrees to the
    /// robot's right.
    /// </summary>
    private void PauseRight(double start) {
        _wantedYaw = base.transform.eulerAngles.y + 90f;
        LookAlongWantedYaw();
        TurnSearch(SearchAct.PauseTurn, start);
    }

    /// <summary>
    /// Puts the look point 2.54 units out from the eye along the wanted yaw, level with the eye.
    /// </summary>
    private void LookAlongWantedYaw() {
        _senseLook = SightEye.position + Quaternion.Euler(0f, _wantedYaw, 0f) * Vector3.forward * 2.54f;
        _senseHasLook = true;
    }

    /// <summary>
    /// Gives the Unity yaw of the planar direction: (1, 0, 0) gives 90 degrees and (0, 0, 1) gives
    /// 0. Below 0.1 of planar distance the current yaw is kept, since Atan2 of a near-zero vector
    /// gives no useful heading.
    /// </summary>
    private void TurnToward(Vector3 target) {
        Vector3 direction = target - base.transform.position;
        _wantedYaw = Planar(direction) < 0.1f ? base.transform.eulerAngles.y : Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
    }
    /// <summary>
    /// Writes the look into the state right away and stamps _lastLookWrite before the turn begins.
    /// </summary>
    private void TurnSearch(SearchAct act, double start) {
        _searchAct = act;
        _searchGeneration = _hunt.NextAction();
        WriteLook(State);
        _lastLookWrite = RuleNow;
        _senseMove = SenseMove.Turn;
        ContinueTurn(start);
    }

    /// <summary>
    /// Chooses the next search move. The order is: deadline, kept clue, watch, then a lead or
    /// fallback point, one extra ranked lead, a watch again, and finally a pause to the right.
    /// </summary>
    private void StepRanked(double clipNow) {
        double ruleNow = RuleNow;
        _searchAct = SearchAct.None;
        // After a route cut succeeded on a lead or fallback walk (Retry), the same lead is tried
        // again instead of asking the plan for a new one.
        bool retryCutLead = _searchCut == SearchCut.Retry && (_searchWalk == SearchWalk.Lead || _searchWalk == SearchWalk.Fallback);
        _searchCut = SearchCut.None;
        if (_hunt.SearchExpired(ruleNow)) {
            EndSearch("deadline", clipNow);
            return;
        }
        // A clue that was kept during the last action is applied now: the watch and goal are
        // dropped and the search is planned again.
        if (_hunt.TakeKeptClue()) {
            retryCutLead = false;
            _plan.CancelWatch();
            _searchHasGoal = false;
            PlanSearch(ruleNow);
        }
        Type05Point input = StepOrigin();
        Type05SearchInput search = SearchInput(input, ruleNow);
        if (!retryCutLead && _plan.Watching && StepWatch(_plan.WatchStep(search), clipNow)) {
            return;
        }
        // With an empty lead queue, a watch spot is tried before a fallback point.
        if (!retryCutLead && _plan.QueueCount == 0 && StepWatch(_plan.WatchStep(search), clipNow)) {
            return;
        }
        Type05Lead lead;
        bool ranked;
        if (retryCutLead) {
            lead = _searchLead;
            ranked = _searchWalk == SearchWalk.Lead;
        } else {
            // When no ranked lead is left, the plan supplies a fallback point. The fallback is
            // never logged as a lead and never written to memory in LeadChecked.
            ranked = _plan.NextLead(ruleNow, out lead);
            if (!ranked) {
                _plan.Fallback(search, input, _random, out Type05Point fallback);
                lead = new Type05Lead { Point = fallback };
            }
        }
        Type05LeadReject reject = _plan.Walkable(search.Robot, lead.Point, out float metres);
        if (LeadChecked(in lead, ranked, reject, metres, in search, clipNow, ruleNow)) {
            return;
        }
        // After a rejection only one more ranked lead is tried. If it is also rejected, the code
        // falls through to the watch and pause below.
        if (reject != Type05LeadReject.None && _plan.NextLead(ruleNow, out lead)) {
            ranked = true;
            reject = _plan.Walkable(search.Robot, lead.Point, out metres);
            if (LeadChecked(in lead, true, reject, metres, in search, clipNow, ruleNow)) {
                return;
            }
        }
        // The accepted lead becomes the goal, so StepOrigin plans from it. A complete route walks
        // there with a deadline of ruleNow plus ApproachSeconds for the metres to the lead at walk
        // speed.
        if (reject == Type05LeadReject.None) {
            Vector3 goal = ToVector(lead.Point);
            _searchLead = lead;
            _searchHasGoal = true;
            _searchGoal = goal;
            if (!ranked) {
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search fallback robot {NetworkObjectId} at {ruleNow:F3} point ({goal.x:F2}, {goal.y:F2}, {goal.z:F2})"));
            }
            NavMeshPathStatus route = RouteSearch(goal);
            if (route == NavMeshPathStatus.PathComplete) {
                GoSearch(ranked ? SearchWalk.Lead : SearchWalk.Fallback, goal, Type05BodyTuning.Metres(39.37008f), ruleNow + Type05SearchPlan.ApproachSeconds(metres, search.WalkSpeed), clipNow);
                return;
            }
            if (CutTowardLead(in lead, ranked, route, clipNow, ruleNow)) {
                return;
            }
            // With no route and no cut, the failure is recorded against this goal using radius 0
            // and a deadline of now.
            AimSearchWalk(ranked ? SearchWalk.Lead : SearchWalk.Fallback, goal, 0f, ruleNow);
            FailedApproach("route none", ruleNow);
        }
        // Reached both when every lead was rejected and after the route failure above. The robot
        // then tries a watch step and otherwise pauses facing right.
        _searchHasGoal = false;
        if (StepWatch(_plan.WatchStep(search), clipNow)) {
            return;
        }
        PauseRight(clipNow);
    }

    /// <summary>
    /// Logs ranked leads only. Only a NoRoute rejection gets a route cut, and only when
    /// RouteCutAllowed is set. Returns true only when the cut was taken; a ranked lead that cannot
    /// be cut toward is recorded as a failed approach.
    /// </summary>
    private bool LeadChecked(in Type05Lead lead, bool ranked, Type05LeadReject reject, float metres, in Type05SearchInput input, double clipNow, double ruleNow) {
        if (ranked) {
            LogLead(in lead, reject, metres, ruleNow);
        }
        if (reject != Type05LeadReject.NoRoute) {
            return false;
        }
        if (RouteCutAllowed && CutTowardLead(in lead, ranked, RouteSearch(ToVector(lead.Point)), clipNow, ruleNow)) {
            return true;
        }
        if (ranked) {
            _plan.ApproachFailed(lead.Point, input.InvestigationMemory, false, ruleNow);
        }
        return false;
    }

    /// <summary>
    /// When the cut is taken, the lead becomes the current goal just as a routed walk would make
    /// it.
    /// </summary>
    private bool CutTowardLead(in Type05Lead lead, bool ranked, NavMeshPathStatus route, double clipNow, double ruleNow) {
        Vector3 goal = ToVector(lead.Point);
        if (!CutTowardSearch(ranked ? SearchWalk.Lead : SearchWalk.Fallback, goal, Type05BodyTuning.Metres(39.37008f), ruleNow, route, false, clipNow)) {
            return false;
        }
        _searchLead = lead;
        _searchHasGoal = true;
        _searchGoal = goal;
        return true;
    }

    /// <summary>
    /// InterceptRoute decides whether a cut is possible. When it is, the walk is aimed and the cut
    /// is marked Running while DoorBusy is set, and Failed otherwise. StepSearch turns Failed into
    /// a "route none" walk end on its next step.
    /// </summary>
    private bool CutTowardSearch(SearchWalk kind, Vector3 goal, float radius, double until, NavMeshPathStatus route, bool walking, double clipNow) {
        if (!InterceptRoute(route, goal, "search", walking, clipNow)) {
            return false;
        }
        AimSearchWalk(kind, goal, radius, until);
        _searchCut = DoorBusy ? SearchCut.Running : SearchCut.Failed;
        return true;
    }

    /// <summary>
    /// Only a running cut is resolved: success becomes Retry, which StepRanked uses to retry the
    /// same lead, and failure becomes Failed.
    /// </summary>
    private void SearchCutEnded(bool cut) {
        if (_searchCut == SearchCut.Running) {
            _searchCut = cut ? SearchCut.Retry : SearchCut.Failed;
        }
    }
    /// <summary>
    /// Plans from the current lead goal when there is one, otherwise from the hunt's search point.
    /// </summary>
    private Type05Point StepOrigin() {
        if (!_searchHasGoal) {
            return _hunt.SearchPoint;
        }
        return ToPoint(_searchGoal);
    }

    /// <summary>
    /// Returns true when the watch step took over the robot; None returns false and the caller goes
    /// on. A failed route still counts, because the robot then holds the watch in place.
    /// </summary>
    private bool StepWatch(Type05WatchStep step, double clipNow) {
        double ruleNow = RuleNow;
        Type05Point watchPoint = _plan.WatchPoint;
        Type05Point watchLook = _plan.WatchLook;
        switch (step) {
            case Type05WatchStep.Walk:
                LogWatch(ruleNow);
                Vector3 point = ToVector(watchPoint);
                NavMeshPathStatus route = RouteSearch(point);
                if (route == NavMeshPathStatus.PathComplete) {
                    // Watch walks finish within 0.762 units of the spot and carry the plan's
                    // WatchUntil as their deadline.
                    GoSearch(SearchWalk.Watch, point, 0.762f, _plan.WatchUntil, clipNow);
                    return true;
                }
                if (CutTowardSearch(SearchWalk.Watch, point, 0.762f, _plan.WatchUntil, route, false, clipNow)) {
                    return true;
                }
                AimSearchWalk(SearchWalk.Watch, point, 0f, _plan.WatchUntil);
                FailedApproach("route none", ruleNow);
                _searchAct = SearchAct.WatchHold;
                StandForSense(clipNow);
                return true;
            case Type05WatchStep.Turn:
                LogWatch(ruleNow);
                _senseLook = ToVector(watchLook);
                _senseHasLook = true;
                TurnToward(_senseLook);
                TurnSearch(SearchAct.WatchTurn, clipNow);
                return true;
            case Type05WatchStep.Hold:
                _senseLook = ToVector(watchLook);
                _senseHasLook = true;
                WriteLook(State);
                _lastLookWrite = ruleNow;
                _searchAct = SearchAct.WatchHold;
                StandForSense(clipNow);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// When the hunt gives a flight direction, the robot looks far along it and turns to the
    /// matching yaw; otherwise it stands. x and z are used as a planar direction.
    /// </summary>
    private void ShowClear(double clipNow) {
        double ruleNow = RuleNow;
        bool flight = _hunt.TryFlight(out float x, out float z);
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search clear robot {NetworkObjectId} at {ruleNow:F3}: until {_hunt.ClearAt:F3}, flight {(flight ? FormattableString.Invariant($"({x:F2}, {z:F2})") : "none")}"));
        if (!flight) {
            StandForSense(clipNow);
            return;
        }
        _senseLook = FlightLook(x, z);
        _senseHasLook = true;
        WriteLook(State);
        _lastLookWrite = ruleNow;
        _wantedYaw = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
        _senseMove = SenseMove.Turn;
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Handles a new clue during a search. Hearing decides whether the running inspect or routed
    /// walk should go on. If so, the clue is only kept for StepRanked to pick up later; if not, it
    /// replaces the search point.
    /// </summary>
    private void SearchClue(string source, int slot, bool hasClient, ulong clientId, Type05Point clue, double clipNow) {
        double ruleNow = RuleNow;
        double until = _hunt.Until;
        bool wasListening = _hunt.Stage == Type05SearchStage.Listen;
        bool cancelSpecific = Type05Hearing.KeepsRunningSearch(Inspecting, RoutedSearchWalk, _world, ToPoint(base.transform.position), _hunt.SearchPoint, clue);
        bool accepted = cancelSpecific ? _hunt.KeepClue(clue, ruleNow, _searchSeconds) : _hunt.SearchClue(clue, ruleNow, _searchSeconds);
        _senses.Searching = true;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search clue robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {(hasClient ? clientId.ToString(CultureInfo.InvariantCulture) : "none")}: source {source}, accepted {Flag(accepted)}{(cancelSpecific & accepted ? (Inspecting ? ", inspect kept" : ", walk kept") : "")}, point ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), until {until:F3} -> {_hunt.Until:F3}"));
        // Accepted clues promote a search that is not Real. ulong.MaxValue stands in when no
        // client is known.
        if (accepted && _searchSource != Type05SearchSource.Real) {
            PromoteOrder(hasClient ? clientId : ulong.MaxValue, source, ruleNow);
        }
        // Rejected clues and clues kept for later leave the current action running.
        if (!accepted || cancelSpecific) {
            return;
        }
        // A redirecting clue cancels the action and the watch, drops the goal and plans again when
        // tactics are on. The robot then faces the new point and redirects any walk.
        CancelSearchAction("clue", clipNow, true);
        _plan.CancelWatch();
        _searchHasGoal = false;
        if (_hunt.Tactics) {
            PlanSearch(ruleNow);
        }
        if (wasListening) {
            LogListen("end", source == "sight" ? "sight" : "clue", ruleNow);
        }
        LookAtSearchPoint(ruleNow);
        RedirectSearch(clipNow);
    }

    /// <summary>
    /// Only acts when the dropped walk would lead to standing and the robot is not in the
    /// standing-sense step. A search walk that is settling or holding just flags the move; one that
    /// is walking is repathed in place.
    /// </summary>
    private void RedirectSearch(double clipNow) {
        if (_walkDropped != SenseNext.Stand || _step == MotionStep.SenseStand) {
            return;
        }
        if (_senseMove == SenseMove.Search) {
            if (_step == MotionStep.Settle || _step == MotionStep.Hold) {
                _clueMoved = true;
                return;
            }
            if (_step == MotionStep.Walk) {
                Vector3 point = ToVector(_hunt.SearchPoint);
                AimSearchWalk(SearchWalk.Travel, point, Type05BodyTuning.Metres(39.37008f), double.NaN);
                NavMeshPathStatus route = RouteSearch(point);
                if (route == NavMeshPathStatus.PathComplete && agent.isOnNavMesh && agent.SetPath(_path)) {
                    double ruleNow = RuleNow;
                    // The new path starts from its first corner with a fresh corner factor and an
                    // approach deadline based on the current distance to the stop point.
                    _cornerCursor = 1;
                    _cornerFactor = 1f;
                    _cornerSampleAt = ruleNow;
                    _deadline = ruleNow + Type05Gait.ApproachDeadline(Vector3.Distance(base.transform.position, _stop), _walkSpeed);
                    return;
                }
                if (CutTowardSearch(SearchWalk.Travel, point, Type05BodyTuning.Metres(39.37008f), double.NaN, route, true, clipNow)) {
                    return;
                }
                EndWalk("route none");
                return;
            }
        }
        // Every other motion is stopped with SenseNext.Stand for the clue.
        StopForSense(SenseNext.Stand, "search clue", clipNow);
    }
    private void EndSearch(string reason, double clipNow) {
        // A cold trail is recorded only when a Real search runs out its deadline.
        if (reason == "deadline" && _searchSource == Type05SearchSource.Real) {
            RecordColdTrail(RuleNow);
        }
        EndSearchAction(reason, clipNow, true);
        _senses.Outcome(-1, false, false);
        WriteSense(Type05ClipPlan.EndSense(State));
        LogSearchEnd(reason, "work", RuleNow);
        StopForSense(SenseNext.FreshStop, reason, clipNow);
    }

    /// <summary>
    /// Cancels the action and also clears the plan and the goal, so the next search starts with
    /// nothing planned.
    /// </summary>
    private void EndSearchAction(string reason, double clipNow, bool idle) {
        CancelSearchAction(reason, clipNow, idle);
        _plan.Clear();
        _searchHasGoal = false;
    }

    private void CancelSearchAction(string reason, double clipNow, bool idle) {
        // Taking a new generation makes any pending completion of the old action stale, for
        // example in LeadInspected.
        _hunt.NextAction();
        if (_scanCueSent && clipNow < _scanCueStart + 3.003) {
            StopCueGroupHost(Type05CueGroup.Scanner);
        }
        if (Inspecting) {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search inspect robot {NetworkObjectId} at {RuleNow:F3} interrupted ({reason})"));
        }
        ResetSearchAction();
        Type05State source = State;
        // Only when idle is requested and the state is still Inspecting does the pose go back to
        // idle, with the scan fields cleared first.
        if (!idle || source.Phase != Type05Phase.Inspecting) {
            return;
        }
        source = Type05ClipPlan.WithSearchScan(source, 0, 0f, 0.0);
        ShownPose(source, clipNow, out Type05Clip clip, out float shownTime);
        WritePhase(Type05ClipPlan.BeginIdle(source, clipNow, clip, shownTime));
    }

    private void ResetSearchAction() {
        _searchAct = SearchAct.None;
        _scanCueDue = false;
        _scanCueSent = false;
        _searchCut = SearchCut.None;
    }

    /// <summary>
    /// FocusHold counts as inspecting, so a clue that arrives during a focus hold can be kept
    /// rather than redirecting the robot.
    /// </summary>
    private bool Inspecting => _searchAct == SearchAct.Inspect || _searchAct == SearchAct.FocusHold;
    private bool RoutedSearchWalk => _senseMove == SenseMove.Search;

    /// <summary>
    /// A scan counts as active while its movie is playing or while one is scheduled ahead.
    /// </summary>
    private bool ScanActive(double clipNow) {
        Type05State state = State;
        return Type05ScanPlan.MovieTime(state, IsSpawned, clipNow, out _) || Type05ScanPlan.Ahead(state, IsSpawned, clipNow);
    }

    private void LookAtSearchPoint(double ruleNow) {
        _senseLook = SearchLook(ToVector(_hunt.SearchPoint));
        _senseHasLook = true;
        WriteLook(State);
        _lastLookWrite = ruleNow;
    }

    /// <summary>
    /// Raises a ground point by Metres(40) to give a look target above the point.
    /// </summary>
    private static Vector3 SearchLook(Vector3 point) {
        return point + Vector3.up * Type05BodyTuning.Metres(40f);
    }

    /// <summary>
    /// Looks at a raised point 2.54 units in front of the robot.
    /// </summary>
    private Vector3 AheadLook() {
        return SearchLook(base.transform.position + base.transform.forward * 2.54f);
    }

    /// <summary>
    /// Looks far out from the eye along the planar flight direction, scaled by Metres(120).
    /// </summary>
    private Vector3 FlightLook(float x, float z) {
        return SightEye.position + new Vector3(x, 0f, z) * Type05BodyTuning.Metres(120f);
    }

    /// <summary>
    /// The first failing condition names the reason. "scan running" is left when the request, scan
    /// and search lidar are all on but the scan was still blocked, which in InspectFocus and
    /// InspectLead happens only while a scan is active.
    /// </summary>
    private static string LidarReason(bool requested, bool runs, bool scan, bool searchLidar) {
        if (runs) {
            return "runs";
        }
        if (!requested) {
            return "not requested";
        }
        if (!scan) {
            return "scan off";
        }
        if (!searchLidar) {
            return "search lidar off";
        }
        return "scan running";
    }

    private void LogInspect(SearchInspect kind, string clip, double start, double end, bool requested, bool allowed, string reason, double ruleNow) {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search inspect robot {NetworkObjectId} at {ruleNow:F3} {InspectText(kind)} clip {clip} start {start:F3} end {end:F3} lidar requested {Flag(requested)} allowed {Flag(allowed)} ({reason})"));
    }

    private void LogLead(in Type05Lead lead, Type05LeadReject reject, float metres, double ruleNow) {
        Type05Point point = lead.Point;
        // Accepted leads log their route length, and rejected ones log the reject text.
        string result = reject == Type05LeadReject.None ? FormattableString.Invariant($"complete ({metres:F2} m)") : "rejected (" + RejectText(reject) + ")";
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search lead robot {NetworkObjectId} at {ruleNow:F3} rank {lead.Rank} kind {KindText(lead.Kind)} score {lead.Score:F2} point ({point.X:F2}, {point.Y:F2}, {point.Z:F2}) route {result}"));
    }
}
