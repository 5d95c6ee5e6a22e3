/*
 * Runs the robot's sensing each tick and turns what it senses into a reaction. UpdateSenses gates
 * the work on the sense mind's tick, refreshes the head lamp and reads every player slot through
 * ReadPlayers and ReadPlayer. That reading combines view geometry, line-of-sight casts and light
 * from the player, the lamp and powered lights. The sense mind's EndTick then yields one cue,
 * which React turns into a glimpse, a scan, a hunt or a search; StepInvestigation and
 * StartClueWalk then drive turning or walking toward a glimpsed clue. CreateSenses must run first,
 * because it sizes the per-slot arrays from the player count. After OnNetworkDespawnSenses nulls
 * the sense mind, UpdateSenses returns before any reading. _senseTrace is the shared per-slot
 * scratch that holds the last read, the cached ambient light and the log state.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// FormattableString.Invariant formats every number in these lines with a dot separator
    /// whatever the machine's culture is, so logs from different hosts read the same.
    /// </summary>
    private void LogWatch(double ruleNow)
    {
        var point = _plan.WatchPoint;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search watch robot {NetworkObjectId} at {ruleNow:F3} point ({point.X:F2}, {point.Y:F2}, {point.Z:F2}) until {_plan.WatchUntil:F3}"));
    }

    private void LogSearchEnd(string reason, string next, double ruleNow)
    {
        // While the hunt stage still holds its default value, the listen window is logged as ended
        // before the search end line.
        if (_hunt.Stage == default) LogListen("end", reason, ruleNow);
        var point = _hunt.SearchPoint;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search end robot {NetworkObjectId} at {ruleNow:F3} ({reason}): point ({point.X:F2}, {point.Y:F2}, {point.Z:F2}), next {next}"));
    }

    private void LogListen(string what, string reason, double ruleNow)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] search listen robot {NetworkObjectId} at {ruleNow:F3} {what} ({reason}): until {_hunt.ListenUntil:F3}"));
    }

    /// <summary>
    /// Each mapper's discard arm takes every value not listed, so any other inspect kind prints
    /// "lead", and the same holds for "watch", "adjacent" and "none" below.
    /// </summary>
    private static string InspectText(SearchInspect kind) => kind switch
    {
        SearchInspect.Focus => "focus",
        SearchInspect.Initial => "initial",
        _ => "lead",
    };

    private static string WalkText(SearchWalk kind) => kind switch
    {
        SearchWalk.Travel => "point",
        SearchWalk.Lead => "lead",
        SearchWalk.Fallback => "fallback",
        _ => "watch",
    };

    private static string KindText(Type05LeadKind kind) => kind switch
    {
        Type05LeadKind.Flank => "flank",
        Type05LeadKind.Intercept => "intercept",
        Type05LeadKind.Branch => "branch",
        Type05LeadKind.Prediction => "predict",
        Type05LeadKind.HidingArea => "hiding",
        Type05LeadKind.PropCover => "cover",
        Type05LeadKind.HidingSpot => "spot",
        _ => "adjacent",
    };

    private static string RejectText(Type05LeadReject reject) => reject switch
    {
        Type05LeadReject.NoSnap => "no snap",
        Type05LeadReject.NoRoute => "no route",
        Type05LeadReject.Duplicate => "duplicate",
        Type05LeadReject.Origin => "origin",
        Type05LeadReject.Penalty => "penalty",
        Type05LeadReject.Near => "too near",
        Type05LeadReject.NoFit => "no fit",
        _ => "none",
    };

    /// <summary>
    /// Unity's overloaded != also treats a destroyed eye as null, so sight then falls back to the
    /// robot's own transform.
    /// </summary>
    private UnityEngine.Transform SightEye =>
        eye != null ? eye : transform;

    /// <summary>
    /// With no StartOfRound instance the slot count is 0 and every per-slot array is empty. The
    /// selection-factor array is handed to the sense mind by reference, so FillSelectionFactors
    /// writes into the same instance the mind reads.
    /// </summary>
    private void CreateSenses()
    {
        int slots = StartOfRound.Instance != null
            ? StartOfRound.Instance.allPlayerScripts.Length : 0;
        _senses = new Type05SenseMind(slots);
        _senseTrace = new SenseTrace[slots];
        _selectionFactors = new float[slots];
        _senses.DistanceFactors = _selectionFactors;
        _hunt = new Type05HuntMind();
        _breaker = FindObjectOfType<BreakerBox>();
        _sensesSettings = Plugin.ModConfig.Senses;
        _senses.Settings = _sensesSettings;
    }

    /// <summary>
    /// Resets every sense, plan and hunt state to a fresh start. The lamp is evaluated as if it
    /// were already on, and the next lamp probe is set 0.3 s later so UpdateSenses does not
    /// re-evaluate it at once.
    /// </summary>
    private void StartSenses()
    {
        _personality.ClearAction();
        _plan.Clear();
        ResetSearchAction();
        _searchHasGoal = false;
        _senses.ResetSight();
        _hunt.Clear();
        Array.Clear(_senseTrace, 0, _senseTrace.Length);
        _sensesSettings = Plugin.ModConfig.Senses;
        _senses.Settings = _sensesSettings;
        bool on = EvaluateAutoLamp(currentlyOn: true);
        _lampProbeAt = RuleNow + 0.3;
        WriteSense(Type05ClipPlan.WithLamp(State, on, _sensesSettings.LampRange,
                                           _sensesSettings.LampBeamWidth));
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense start robot {NetworkObjectId} at {RuleNow:F3}: {_senses.Slots} slots, tick {_senses.CadenceSeconds:F2} s, breaker {(_breaker != null ? "found" : "none")}, lamp {_sensesSettings.LampRange:F2} m {_sensesSettings.LampBeamWidth:F1} deg"));
    }

    /// <summary>
    /// The hunt cancel is logged only when a hunt object exists. After the fields are nulled,
    /// UpdateSenses stops at its null check, although noise draining before that check still runs.
    /// </summary>
    private void OnNetworkDespawnSenses()
    {
        if (_hunt != null)
        {
            LogHuntCancel("despawn");
            _hunt.Clear();
        }

        _senses?.Clear();
        _senses = null;
        _senseTrace = null;
        _breaker = null;
        _hunt = null;
        _hearing?.Clear();
        _hearing = null;
    }

    /// <summary>
    /// Noises are dropped or drained on every frame, even before the null and handover checks.
    /// While a door is busy, queued noises are discarded rather than heard, and React is skipped at
    /// the end.
    /// </summary>
    private void UpdateSenses(double clipNow)
    {
        bool doorBusy = DoorBusy;
        if (doorBusy) DropNoises();
        else DrainNoises(clipNow);
        if (_senses == null || _handoverWake) return;

        if (_senses.Verifying && !doorBusy) UpdateVerify(clipNow);

        double ruleNow = RuleNow;
        ApplyTemper(ruleNow);

        // When BeginTick declines, nothing below runs this frame: no lamp update, no player reads
        // and no reaction.
        if (StartOfRound.Instance == null || !_senses.BeginTick(ruleNow)) return;
        _sensesSettings = Plugin.ModConfig.Senses; // an edited preset reaches the next read
        _senses.Settings = _sensesSettings;

        var lampState = State;
        bool lampOn = lampState.HeadLampOn;
        // The automatic lamp is re-evaluated at most every 0.3 s. Between probes the current lamp
        // state is kept, but range and width changes from settings still apply.
        if (ruleNow >= _lampProbeAt)
        {
            _lampProbeAt = ruleNow + 0.3;
            lampOn = EvaluateAutoLamp(lampState.HeadLampOn);
        }
        // float.Equals treats NaN as equal to NaN, unlike ==, so a NaN setting does not rewrite
        // the lamp state on every tick. A write happens only when something actually differs.
        if (lampOn != lampState.HeadLampOn
            || !lampState.HeadLampRange.Equals(_sensesSettings.LampRange)
            || !lampState.HeadLampBeamWidth.Equals(_sensesSettings.LampBeamWidth))
            WriteSense(Type05ClipPlan.WithLamp(lampState, lampOn, _sensesSettings.LampRange,
                                               _sensesSettings.LampBeamWidth));

        var change = ReadPlayers(ruleNow);
        if (doorBusy) WatchDuringDoorWork(ruleNow);
        else if (State.SensePhase == Type05SensePhase.Hunting)
        {
            UpdateHunt(change, ruleNow, clipNow);
            // An attack or handover started by the hunt update ends this tick before the
            // end-of-tick bookkeeping.
            if (State.Phase == Type05Phase.Attacking || _handoverWake) return;
        }
        else if (State.SensePhase == Type05SensePhase.Searching) UpdateSearch(ruleNow, clipNow);

        // The phase is read again because the hunt or search update above may have changed it.
        var phase = State.SensePhase;
        _senses.RecentHunt = _hunt.RecentHunt(
            phase == Type05SensePhase.Verifying
            || phase == Type05SensePhase.Hunting
            || (phase == Type05SensePhase.Searching
                && _searchSource == Type05SearchSource.Real),
            ruleNow);
        FillSelectionFactors(ruleNow);
        var sharedAward = _senses.EndTick(out int slot, out bool identify);
        LogSight(ruleNow);
        if (!doorBusy) React(sharedAward, slot, identify, clipNow, ruleNow);
    }

    /// <summary>
    /// Walks the slots up to the smaller of the player array and the sense mind's slot count. Only
    /// a change on the chased slot is returned; changes on other slots are logged and cleared here.
    /// </summary>
    private Type05SlotChange ReadPlayers(double ruleNow)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        var sightEye = SightEye;
        var robotFeet = transform.position;
        bool powerOff = PowerOff();
        int slots = Math.Min(players.Length, _senses.Slots);

        var change = Type05SlotChange.None;
        for (int i = 0; i < slots; i++)
        {
            var player = players[i];
            bool body = player != null;
            var step = _senses.TrackPlayer(
                i,
                body && player.isPlayerControlled,
                body && player.isPlayerDead,
                body ? player.actualClientId : 0);
            if (step != Type05SlotChange.None)
            {
                // A change of any kind wipes that slot's trace and hearing. Personality memory is
                // dropped only for Left, Replaced and Arrived.
                _senseTrace[i] = default;
                _hearing?.Forget(i);
                if (step == Type05SlotChange.Left
                    || step == Type05SlotChange.Replaced
                    || step == Type05SlotChange.Arrived) _personality.Forget(i);
                if (i == _senses.ChasedSlot) change = step;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] sense forget robot {NetworkObjectId} at {ruleNow:F3} slot {i}: {step}"));
            }
            // The read is written after the wipe, so a slot that just changed still gets a fresh
            // reading this tick.
            _senseTrace[i].Read = body && CatchTargetable(i, player)
                ? ReadPlayer(i, player, sightEye, robotFeet, powerOff, ruleNow)
                : SightRead.NotTargetable;
        }
        return change;
    }

    /// <summary>
    /// The sight target is the midpoint of feet and camera: feet at y 0 and camera at y 1.6 give a
    /// centre at y 0.8. A non-finite view is reported before a missing previous position, although
    /// speed is asked first.
    /// </summary>
    private SightRead ReadPlayer(int slot, PlayerControllerB player, UnityEngine.Transform sightEye,
                                 Vector3 robotFeet, bool powerOff, double ruleNow)
    {
        if (player.gameplayCamera == null) return SightRead.NotTargetable;
        var camera = player.gameplayCamera.transform;
        var cameraPosition = camera.position;
        var feet = player.transform.position;
        var centre = 0.5f * (feet + cameraPosition);
        bool hasSpeed = _senses.TrySpeed(slot, ToPoint(feet), out float speed);
        var eyePosition = sightEye.position;
        var eyeForward = sightEye.forward;
        var robotForward = transform.forward;
        if (!Type05SightObservation.TryView(ToPoint(eyePosition), eyeForward.x, eyeForward.y, eyeForward.z,
                                            robotForward.x, robotForward.y, robotForward.z,
                                            ToPoint(centre), slot == _senses.ChasedSlot, out var sample))
            return SightRead.NonFinite;
        if (!hasSpeed) return SightRead.NoPreviousPosition;

        // The warning appears once per robot, because the flag is never cleared in this code.
        if (!isOutside && cameraPosition.y > InsideSightCeiling && !_sightCeilingLogged)
        {
            _sightCeilingLogged = true;
            Plugin.Log.LogWarning(FormattableString.Invariant(
                $"[Type05] sense robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: the player's camera is at y {cameraPosition.y:F2}, above {InsideSightCeiling:F0}, where vanilla's sight sees nothing for an enemy inside"));
        }

        var settings = _sensesSettings;
        // The range test comes before any cast, so out-of-range players cost no line-of-sight
        // checks.
        if (sample.Distance > settings.SightRange) return SightRead.BeyondRange;

        // The camera line decides hidden. The eye line is cast only when not hidden, and the
        // centre line only when not hidden and either the eye line is blocked or the player stands
        // in the lamp beam. The single | evaluates both operands, which gives the same result
        // here.
        bool hidden = !CheckLineOfSightForPosition(cameraPosition, SightCallWidth, int.MaxValue, -1f, camera);
        bool eyeLineClear = !hidden
            && CheckLineOfSightForPosition(cameraPosition, SightCallWidth, int.MaxValue, -1f, sightEye);
        bool playerLight = PlayerLightOn(player);
        // The beam test uses half the width: a 40 degree beam covers gaze angles up to 20 degrees.
        // A player's own light excludes the beam case.
        bool inLampBeam = State.HeadLampOn && settings.SightLight && !playerLight
            && sample.Distance < settings.LampRange
            && sample.GazeAngle <= settings.LampBeamWidth / 2f;
        bool centreTested = !hidden && (!eyeLineClear | inLampBeam);
        bool centreClear = centreTested
            && CheckLineOfSightForPosition(centre, SightCallWidth, int.MaxValue, -1f, sightEye);
        Type05SightObservation.SetLines(ref sample, hidden, eyeLineClear, centreClear);

        // Ambient light is sampled only when sight light is enabled, the player carries no light
        // and power is on; otherwise lux stays 0.
        bool ambientRead = settings.SightLight && !playerLight && !powerOff;
        int lights = 0;
        int occluded = 0;
        float lux = ambientRead ? CachedAmbientLux(slot, centre, ruleNow, out lights, out occluded) : 0f;
        float ambient = Type05AmbientLight.Normalize(lux);
        float lit = Type05LightRule.Lit(in settings, playerLight, ambient, powerOff, sample.Distance,
                                        sample.GazeAngle, sample.CentreLineClear, State.HeadLampOn);
        LogLight(slot, ruleNow, ambientRead, lux, lights, occluded, ambient, powerOff, playerLight,
                 in sample, centreTested, lit);

        // A failure to finish the sample or to observe it is reported as NonFinite, and the trace
        // flags are then left unchanged.
        if (!Type05SightObservation.TryFinish(ref sample, lit, player.isCrouching, speed)
            || !_senses.Observe(slot, in sample, ToPoint(feet), Vector3.Distance(robotFeet, feet)))
            return SightRead.NonFinite;
        _senseTrace[slot].Hidden = hidden;
        _senseTrace[slot].CentreTested = centreTested;
        return SightRead.Read;
    }

    /// <summary>The circuit the robot cannot repair: the map's flag, or the level's own breaker off.</summary>
    private bool PowerOff()
    {
        var roundManager = RoundManager.Instance;
        return (roundManager != null && roundManager.powerOffPermanently)
            || (_breaker != null && !_breaker.isPowerOn);
    }

    private bool EvaluateAutoLamp(bool currentlyOn)
    {
        // With power off the lamp is always wanted on, without sampling any light.
        if (PowerOff()) return true;

        var sightEye = SightEye;
        var eyeWorld = sightEye.position;
        float eyeLux = AmbientLux(eyeWorld, out _, out _);
        float lux = eyeLux;
        var beam = sightEye.forward;
        // The probe looks up to 3.5 m ahead and stops 0.25 m before the first hit collider. A hit
        // at 2 m samples at 1.75 m, while a hit at 0.6 m gives 0.35, which is too short, so only
        // the eye's own lux is used.
        float probe = 3.5f;
        var roomMask = StartOfRound.Instance;
        if (roomMask != null
            && Physics.Raycast(eyeWorld, beam, out var blocked, probe,
                               roomMask.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            probe = Mathf.Max(0f, blocked.distance - 0.25f);
        if (probe > 0.5f)
        {
            float nearLux = AmbientLux(eyeWorld + beam * probe, out _, out _);
            lux = Mathf.Min(eyeLux, nearLux); // darker of the two
        }
        return Type05LampRule.ShouldLampBeOn(currentlyOn, false, lux);
    }

    /// <summary>
    /// The player's own light: a lit flashlight the player holds or carries in a pocket, or an
    /// enabled helmet light.
    /// </summary>
    private static bool PlayerLightOn(PlayerControllerB player)
    {
        // The type pattern rejects a null reference, and Unity's != also rejects a destroyed
        // flashlight. A pocketed light counts only when this player holds it.
        if (player.currentlyHeldObjectServer is FlashlightItem held
            && held != null && held.isBeingUsed) return true;
        if (player.pocketedFlashlight is FlashlightItem pocketed
            && pocketed != null && pocketed.isBeingUsed && pocketed.isPocketed
            && pocketed.playerHeldBy == player) return true;
        var helmets = player.allHelmetLights;
        if (helmets != null)
            for (int i = 0; i < helmets.Length; i++)
                if (helmets[i] != null && helmets[i].enabled) return true;
        return false;
    }

    /// <summary>
    /// A cached reading is reused when it is younger than AmbientCacheSeconds and the point has
    /// moved under 0.5 m, because a squared distance under 0.25 means a distance under 0.5.
    /// Otherwise all six cache fields are rewritten together.
    /// </summary>
    private float CachedAmbientLux(int slot, Vector3 point, double ruleNow, out int lights, out int occluded)
    {
        ref var trace = ref _senseTrace[slot];
        if (trace.AmbientCached && ruleNow - trace.AmbientCachedAt < AmbientCacheSeconds
            && (point - trace.AmbientCachedPoint).sqrMagnitude < 0.25f)
        {
            lights = trace.AmbientCachedLights;
            occluded = trace.AmbientCachedOccluded;
            return trace.AmbientCachedLux;
        }
        float lux = AmbientLux(point, out lights, out occluded);
        trace.AmbientCached = true;
        trace.AmbientCachedAt = ruleNow;
        trace.AmbientCachedPoint = point;
        trace.AmbientCachedLux = lux;
        trace.AmbientCachedLights = lights;
        trace.AmbientCachedOccluded = occluded;
        return lux;
    }

    /// <summary>
    /// Sums point and spot light contributions at a point and counts which lights reach it and
    /// which are blocked.
    /// </summary>
    private static float AmbientLux(Vector3 point, out int lights, out int occluded)
    {
        lights = 0;
        occluded = 0;
        var roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.allPoweredLights == null) return 0f;
        var list = roundManager.allPoweredLights;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float lux = 0f;
        // The loop stops once the sum reaches 10, so the result can exceed 10 only by the last
        // light's contribution.
        for (int i = 0; i < list.Count && lux < 10f; i++)
        {
            var light = list[i];
            // The negated comparison also skips a NaN intensity, not just zero or negative ones.
            if (light == null || !light.isActiveAndEnabled || !(light.intensity > 0f)) continue;
            var type = light.type;
            if (type != LightType.Point && type != LightType.Spot) continue;
            var lightTransform = light.transform;
            var toPoint = point - lightTransform.position;
            float distance = toPoint.magnitude;
            float contribution = type == LightType.Spot
                ? Type05AmbientLight.Spot(light.intensity, distance, light.range,
                                          Vector3.Angle(lightTransform.forward, toPoint),
                                          light.spotAngle)
                : Type05AmbientLight.Point(light.intensity, distance, light.range);
            // A contribution below TraceLux is skipped without being counted as lit or occluded.
            if (contribution < Type05AmbientLight.TraceLux) continue;
            float nearPlane = LampShadowNearPlane;
            // The cast runs from the point toward the light and ends LampShadowNearPlane metres
            // short of it. At 5 m with a 0.5 m near plane, it covers 4.5 m. When the distance is
            // within the near plane, including 0, no cast is made and there is no division, so the
            // light counts as reaching the point.
            float pullMetres = distance - nearPlane;
            if (pullMetres > 0f && Physics.Linecast(point,
                    point - toPoint * (pullMetres / distance), mask, QueryTriggerInteraction.Ignore))
            {
                occluded++;
                continue;
            }
            lights++;
            lux += contribution;
        }
        return lux;
    }

    private void LogLight(int slot, double ruleNow, bool ambientWasRead, float lux, int lights,
                          int occluded, float ambient, bool powerOff, bool playerLight,
                          in Type05SightSample sample, bool centreTested, float lit)
    {
        // Logs the first reading of a slot, then again only when lit moves by 0.1 or more or the
        // player light or power flips. Even then it logs at most once per second.
        if (!VerboseLog) return;
        ref var trace = ref _senseTrace[slot];
        bool moved = !trace.LightLogged
            || Math.Abs(lit - trace.LoggedLit) >= 0.1f
            || playerLight != trace.LoggedPlayerLight
            || powerOff != trace.LoggedPowerOff;
        if (!moved || (trace.LightLogged && ruleNow - trace.LightLoggedAt < 1d)) return;
        trace.LightLogged = true;
        trace.LightLoggedAt = ruleNow;
        trace.LoggedLit = lit;
        trace.LoggedPlayerLight = playerLight;
        trace.LoggedPowerOff = powerOff;
        string read = ambientWasRead
            ? FormattableString.Invariant($"lux {lux:F3} from {lights} lights ({occluded} occluded)")
            : "lux not read";
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense light robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: {read}, ambient {ambient:F3}, power {(powerOff ? "off" : "on")}, player light {(playerLight ? "on" : "off")}, lamp {sample.Distance:F2} m {sample.GazeAngle:F1} deg line {LineText(sample.CentreLineClear, centreTested)}, lit {lit:F3}"));
    }

    private void LogSight(double ruleNow)
    {
        for (int i = 0; i < _senseTrace.Length; i++)
        {
            var gauge = _senses.Gauge(i);
            // A gauge of 1 or more is band 2, from 0.35 up to 1 is band 1, and below that is band
            // 0. For example, 0.5 is band 1, and a line is written only when the band or the rated
            // flag changes.
            int band = gauge.Value >= 1f ? 2 : gauge.Value >= 0.35f ? 1 : 0;
            ref var trace = ref _senseTrace[i];
            if (gauge.Rated == trace.LoggedRated && band == trace.LoggedBand) continue;
            trace.LoggedRated = gauge.Rated;
            trace.LoggedBand = band;
            string read;
            if (trace.Read == SightRead.Read)
            {
                var sample = _senses.Sample(i);
                read = FormattableString.Invariant(
                    $"distance {sample.Distance:F2} m, gaze {sample.GazeAngle:F1} deg, body {sample.BodyAngle:F1} deg, hidden {Flag(trace.Hidden)}, eye line {LineText(sample.EyeLineClear, !trace.Hidden)}, centre line {LineText(sample.CentreLineClear, trace.CentreTested)}, lit {sample.Lit:F3}, crouch {Flag(sample.Crouching)}, speed {sample.HorizontalSpeed:F2} m/s, rate {_senses.Rate(i):F3}, central {Flag(_senses.Central(i))}");
            }
            else read = ReadText(trace.Read);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense sight robot {NetworkObjectId} at {ruleNow:F3} slot {i} {State.SensePhase}: {read}; gauge {gauge.Value:F3}, rated {Flag(gauge.Rated)}, guard {Flag(_senses.Guarded(i))}"));
        }
    }

    /// <summary>
    /// The discard arm covers BeyondRange as well as any unlisted value.
    /// </summary>
    private static string ReadText(SightRead read) => read switch
    {
        SightRead.NotTargetable => "not targetable",
        SightRead.NonFinite => "refused: a reading is not finite",
        SightRead.NoPreviousPosition => "unread: no position a tick ago",
        _ => "beyond the sight range: no lines cast",
    };

    private static string LineText(bool clear, bool tested) =>
        tested ? (clear ? "clear" : "blocked") : "untested";

    internal static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// Turns the tick's single cue into an action. A refused glimpse is logged once until any other
    /// cue, including None, resets the flag.
    /// </summary>
    private void React(Type05SenseCue kind, int slot, bool identify, double clipNow, double ruleNow)
    {
        if (kind == Type05SenseCue.GlimpseRefused)
        {
            if (!_glimpseRefusalLogged)
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] sense glimpse refused robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: {(_senses.RobotMayGlimpse ? "the pause between glimpses still runs" : "it chases a player")}"));
            _glimpseRefusalLogged = true;
            return;
        }
        _glimpseRefusalLogged = false;

        // While hunting, only a Hunt cue for another slot that HuntRetargets accepts does
        // anything, and every other cue is ignored.
        if (State.SensePhase == Type05SensePhase.Hunting)
        {
            // A different slot only: one body re-sighted by the rising gauge is one event.
            if (kind == Type05SenseCue.Hunt && slot != _hunt.Slot && HuntRetargets(slot))
            {
                DirectorStimulus(ruleNow);
                LogSeen(slot, kind, identify, ruleNow);
                Retarget(slot, identify, ruleNow);
                HuntSighting(slot, ruleNow);
            }
            return;
        }

        // Outside hunting, every cue other than None stimulates the director before it is handled.
        if (kind != Type05SenseCue.None) DirectorStimulus(ruleNow);

        switch (kind)
        {
            case Type05SenseCue.Glimpse:
                Glimpse(slot, clipNow, ruleNow);
                return;

            case Type05SenseCue.Scan:
                LogSeen(slot, kind, identify, ruleNow);
                // With scanning off, a Scan cue hunts at once and always identifies; Hunt and
                // Search cues pass on the identify flag from EndTick.
                if (Plugin.ModConfig.Scan.Value) StartVerify(slot, clipNow, ruleNow);
                else
                {
                    SenseOutcome(Type05SightReaction.Hunt, slot, ToVector(_senses.Feet(slot)),
                                 sightResult: true, identify: true, "sight", clipNow);
                    HuntSighting(slot, ruleNow);
                }
                return;

            case Type05SenseCue.Hunt:
            case Type05SenseCue.Search:
                LogSeen(slot, kind, identify, ruleNow);
                SenseOutcome(kind == Type05SenseCue.Hunt ? Type05SightReaction.Hunt
                             : Type05SightReaction.Search,
                             slot, ToVector(_senses.Feet(slot)), sightResult: true, identify, "sight", clipNow);
                if (kind == Type05SenseCue.Hunt) HuntSighting(slot, ruleNow);
                return;
        }
    }

    private void LogSeen(int slot, Type05SenseCue cue, bool identify, double ruleNow)
    {
        var feet = _senses.Feet(slot);
        var sample = _senses.Sample(slot);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense seen robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: feet ({feet.X:F2}, {feet.Y:F2}, {feet.Z:F2}) {_senses.FeetDistance(slot):F2} m away, identified {Flag(_senses.IsIdentified(slot))}, recent hunt {Flag(_senses.RecentHunt)}, visible {Flag(Type05Sight.Visible(in sample, in _sensesSettings))}: {cue}, identify {Flag(identify)}"));
    }

    /// <summary>
    /// Turns a glimpse into a clue point snapped to the navmesh within Metres(80); without a
    /// navmesh hit the unsnapped clue is used. While searching, the clue feeds the search;
    /// otherwise it starts an investigation.
    /// </summary>
    private void Glimpse(int slot, double clipNow, double ruleNow)
    {
        var feet = _senses.Feet(slot);
        var clue = Type05Sight.GlimpseClue(feet);
        var snapped = clue;
        bool gridNode = NavMesh.SamplePosition(ToVector(clue), out var hit, Type05BodyTuning.Metres(80f), agent.areaMask);
        if (gridNode) snapped = ToPoint(hit.position);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense glimpse robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: feet ({feet.X:F2}, {feet.Y:F2}, {feet.Z:F2}), grid ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), clue ({snapped.X:F2}, {snapped.Y:F2}, {snapped.Z:F2}), snapped {Flag(gridNode)}, gauge {_senses.Gauge(slot).Value:F3}"));
        if (State.SensePhase == Type05SensePhase.Searching) { SearchClue("glimpse", slot, true, _senses.ClientId(slot), snapped, clipNow); return; }
        EnterClue(slot, snapped, clipNow, ruleNow);
    }

    private void EnterClue(int slot, Type05Point clue, double clipNow, double ruleNow)
    {
        var offer = _senses.OfferGlimpse(slot, clue, ruleNow);
        PresentClue(offer, slot, clue, ruleNow);
        // The stop reason tells a fresh glimpse apart from one that replaced an earlier clue.
        StopForSense(SenseNext.Stand, offer == Type05ClueOffer.Started ? "glimpse" : "glimpse replaced", clipNow);
    }

    /// <summary>Faces the clue.</summary>
    private void PresentClue(Type05ClueOffer offer, int slot, Type05Point clue, double ruleNow)
    {
        // head-height look: the clue marker sits on the navmesh, below the player's eyes
        _senseLook = ToVector(clue) + Vector3.up * Type05BodyTuning.Metres(40f);
        _senseHasLook = true;
        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Investigating, -1, 0d));
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate {offer} robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: clue ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), stop until {_senses.StopUntil:F3}, look ({_senseLook.x:F2}, {_senseLook.y:F2}, {_senseLook.z:F2}), robot step {_step}"));
    }

    /// <summary>
    /// A Search result ends the investigation whatever the motion step is. Walking or turning
    /// starts only while the robot stands in the sense stand step, and it turns only when the step
    /// reports framed.
    /// </summary>
    private void StepInvestigation(double clipNow, bool routeEnded)
    {
        var body = transform.forward;
        var action = _senses.InvestigateStep(ToPoint(transform.position), body.x, body.z,
                                             RuleNow, routeEnded, out bool framed);
        if (action == Type05InvestigateAction.Search)
        {
            SenseOutcome(Type05SightReaction.Search, _senses.ClueSlot, ToVector(_senses.Clue),
                         sightResult: false, identify: false,
                         routeEnded ? "route ended" : "at the clue", clipNow);
            return;
        }

        if (_step != MotionStep.SenseStand) return;
        if (action == Type05InvestigateAction.Walk) { StartClueWalk(clipNow); return; }
        if (framed) TurnTowardClue(clipNow);
    }

    private void StartClueWalk(double clipNow)
    {
        // Walk speed and head look are read from config at each walk start. A route that is not
        // complete is reported to the investigation step as ended instead of being walked.
        var status = RouteTo(ToVector(_senses.Clue));
        var clueV = ToVector(_senses.Clue);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate walk robot {NetworkObjectId} at {RuleNow:F3}: clue ({clueV.x:F2}, {clueV.y:F2}, {clueV.z:F2}) {Vector3.Distance(transform.position, clueV):F2} m away, route {(status == NavMeshPathStatus.PathComplete ? "complete" : "none")}"));
        if (status != NavMeshPathStatus.PathComplete) { StepInvestigation(clipNow, routeEnded: true); return; }
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _legClip = Type05Clip.Walk;
        _senseMove = SenseMove.Walk;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Snaps the robot onto the navmesh within NodeSnapUnits and returns PathInvalid when that snap
    /// or the path calculation fails. The stop and corners are stored only for a complete path, so
    /// a partial path leaves the previous stop in place.
    /// </summary>
    private NavMeshPathStatus RouteTo(Vector3 goal)
    {
        int mask = agent.areaMask;
        if (!NavMesh.SamplePosition(transform.position, out var hit,
                                     Type05BodyTuning.Metres(NodeSnapUnits), mask)
            || !NavMesh.CalculatePath(hit.position, goal, mask, _path))
            return NavMeshPathStatus.PathInvalid;
        if (_path.status == NavMeshPathStatus.PathComplete)
        {
            _stop = goal;
            _cornerCount = ReadCorners(_path);
        }
        return _path.status;
    }

    /// <summary>Turns to face the current turn target without walking.</summary>
    private void TurnTowardClue(double clipNow)
    {
        var delta = ToVector(_senses.TurnTarget) - transform.position;
        // Atan2(x, z) gives yaw from +z turning toward +x: a target straight along +x yields 90
        // degrees, and one straight behind yields 180.
        _wantedYaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        _senseMove = SenseMove.Turn;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate turn robot {NetworkObjectId} at {RuleNow:F3}: from yaw {transform.eulerAngles.y:F1} toward {_wantedYaw:F1}"));
        ContinueTurn(clipNow);
    }
}
