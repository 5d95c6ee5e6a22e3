/*
 * Drives the Type05 robot's per-frame presentation and the entry into a search. PoseAnimator
 * writes one animator pose from a state snapshot. After animation, LateUpdate turns the head bone
 * toward the synced look target and then advances the scan light. The scan is a spotlight whose
 * cookie is a render texture fed by a VideoPlayer on external time. UpdateScan decides each frame
 * whether to begin, show or stop a scan, the player's callbacks move _scanStage from Preparing
 * through Seeking to Playing, and StopScan and DisposeScan take it down. BeginSearch switches the
 * sense phase to Searching, resets search bookkeeping and can plan leads.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Unity.Netcode;
using ObnoTec.Shared;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    // Poses the animator from one state snapshot in a single write, then
    // freezes playback so nothing else advances the pose.
    private void PoseAnimator(in Type05State state, double now)
    {
        // Without an animator there is nothing to pose, so the clip sample is not even computed.
        if (creatureAnimator == null)
        {
            return;
        }

        // Which clip or clips to show, at what times, and how far any blend has gone all come from
        // Type05ClipPlan.Sample; this method only applies the result.
        Type05ClipSample sample = Type05ClipPlan.Sample(
            in state,
            now,
            _walkPhase,
            Plugin.ClipLengths,
            in _walkExit);

        // Speed is put back to 1 for the writes because the previous call left it at 0; it returns
        // to 0 at the end.
        creatureAnimator.speed = 1f;

        if (sample.Blending)
        {
            // The source clip is placed and evaluated first, so the cross-fade below starts from
            // that exact pose rather than from whatever layer 0 held before.
            creatureAnimator.PlayInFixedTime(ClipStates[(int)sample.From], 0, sample.FromTime);
            creatureAnimator.Update(0f);
            // Starts the target clip at ToTime on layer 0 with the transition already
            // BlendProgress of the way through BlendSeconds; for example, 0.25 s with progress 0.5
            // resumes a fade that is half done.
            creatureAnimator.CrossFadeInFixedTime(
                ClipStates[(int)sample.To],
                sample.BlendSeconds,
                0,
                sample.ToTime,
                sample.BlendProgress);
        }
        else
        {
            // Not blending: jump straight to the target clip at its sampled time on layer 0.
            creatureAnimator.PlayInFixedTime(ClipStates[(int)sample.To], 0, sample.ToTime);
        }

        // A zero-delta update applies the written state to the bones at once; setting speed to 0
        // afterwards means normal animator ticks do not advance it.
        creatureAnimator.Update(0f);
        creatureAnimator.speed = 0f;
    }

    /// <summary>
    /// Runs after animation so the head turn lands on top of the pose just written; the scan update
    /// follows.
    /// </summary>
    private void LateUpdate()
    {
        LookAtTarget();
        UpdateScan();
    }

    // Turns the head bone toward the look target over the animated pose,
    // fading the turn in and out with the look weight.
    private void LookAtTarget()
    {
        // Both the bone to turn and the eye reference are needed; if either is missing, the look
        // weight is not stepped either.
        if (_headBone == null || eye == null)
        {
            return;
        }

        Type05State state = State;
        // Look is wanted only when the state carries a target and the current clip permits it; the
        // stored clip index is cast back to Type05Clip for the check.
        bool looking = state.HasLookTarget && Type05HeadLook.ClipAllowsLook((Type05Clip)state.Clip);
        // The weight is stepped by frame time toward on or off, so the turn eases in and out
        // instead of snapping.
        _lookWeight = Type05HeadLook.StepWeight(_lookWeight, looking, Time.deltaTime);

        // At zero weight the track is cleared, so the next look starts again in front of the eye
        // rather than from an old point.
        if (_lookWeight <= 0f)
        {
            _lookTrack = default;
            return;
        }

        double now = Time.timeAsDouble;
        Vector3 source = eye.position;
        Vector3 forward = eye.forward;

        // The track moves from where it currently points toward the new aim,
        // starting in front of the eye when it has no target yet.
        if (looking)
        {
            // 5f puts the starting point five units ahead along the eye's forward axis.
            Type05Point current = _lookTrack.HasTarget
                ? _lookTrack.Point(now)
                : ToPoint(source + forward * 5f);

            _lookTrack.Retarget(new Type05Point(state.LookX, state.LookY, state.LookZ), current, now);
        }

        // When looking has stopped but the weight is still above zero, the track is not
        // retargeted, so the head keeps aiming at the last point while the weight fades out.
        Vector3 intent = ToVector(_lookTrack.Point(now)) - source;
        // The cross product of forward and the direction to the point is the axis that rotates one
        // onto the other; its length falls toward zero when the point lies straight ahead or
        // straight behind.
        Vector3 east = Vector3.Cross(forward, intent);
        // MinLookAxis is compared with the squared length, not the length.
        if (east.sqrMagnitude < MinLookAxis)
        {
            // No usable axis: leave the head as animated this frame.
            return;
        }

        // The full angle between forward and the aim goes to Type05HeadLook.CorrectionAngle
        // together with the look weight, which returns the degrees actually applied.
        float angle = Type05HeadLook.CorrectionAngle(Vector3.Angle(forward, intent), _lookWeight);
        // Pre-multiplying applies the turn in world space about that axis, on top of the bone's
        // current rotation.
        _headBone.rotation = Quaternion.AngleAxis(angle, east.normalized) * _headBone.rotation;
    }

    // Builds the scan spotlight under the scanner: a cookie render texture,
    // a small emitter light and the beam and flare effects, all dark until a
    // scan shows them.
    private void OnNetworkSpawnScan()
    {
        // Both movies must load; one missing clip aborts the whole setup, leaving _scanLight null,
        // so UpdateScan returns at once for this robot.
        VideoClip[] clips = ScanClips();
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] == null)
            {
                // The state's scan key is built only so the failure line can name a mode and
                // start.
                Type05State state = State;
                Type05ScanKey key = Type05ScanPlan.Key(state);
                LogScanFailure(key, "assets", "missing " + ScanMoviePaths[i]);
                return;
            }
        }

        // The scanner is looked up by ScannerName anywhere in the hierarchy under this robot.
        Transform attachment = PrefabPrep.FindChildRecursive(transform, ScannerName, false);

        if (attachment == null)
        {
            Type05State state = State;
            Type05ScanKey key = Type05ScanPlan.Key(state);
            LogScanFailure(key, "attachment", "no scanner under the robot");
            return;
        }

        // A square ARGB32 target with no depth buffer, no mips and clamped edges; the movie is
        // decoded into it and the spot light samples it as its cookie.
        _scanTexture = new RenderTexture(ScanTextureSize, ScanTextureSize, 0, RenderTextureFormat.ARGB32)
        {
            name = "Type05ScanCookie",
            useMipMap = false,
            wrapMode = TextureWrapMode.Clamp
        };
        _scanTexture.Create();

        // The spot sits at the scanner's origin, since a new object has an identity transform and
        // SetParent with false keeps that as its local offset; it stays disabled until a scan is
        // visible.
        GameObject lightObject = new GameObject("Type05ScanLight");
        lightObject.transform.SetParent(attachment, false);
        _scanLight = lightObject.AddComponent<Light>();
        _scanLight.type = LightType.Spot;
        _scanLight.shadows = LightShadows.Soft;
        _scanLight.enabled = false;

        // HDRP settings: a square pyramid spot to match the square cookie, a reflector, shadows
        // and the cookie bound once here; BeginScan sets color, angle, range and intensity per
        // scan.
        _scanLightData = lightObject.AddComponent<HDAdditionalLightData>();
        _scanLightData.spotLightShape = SpotLightShape.Pyramid;
        _scanLightData.aspectRatio = 1f;
        _scanLightData.enableSpotReflector = true;
        _scanLightData.EnableShadows(true);
        _scanLightData.shadowNearPlane = Type05ScanPlan.ShadowNearPlaneMetres;
        _scanLightData.volumetricDimmer = 0.85f;
        _scanLightData.SetCookie(_scanTexture);

        // A point light 0.08 ahead of the spot along its forward axis lights the emitter itself,
        // with no shadows and no volumetric contribution.
        GameObject sourceLightObject = new GameObject("Type05ScanEmitterLight");
        sourceLightObject.transform.SetParent(lightObject.transform, false);
        sourceLightObject.transform.localPosition = new Vector3(0f, 0f, 0.08f);
        _scanSourceLight = sourceLightObject.AddComponent<Light>();
        _scanSourceLight.type = LightType.Point;
        _scanSourceLight.color = ScanColor;
        _scanSourceLight.shadows = LightShadows.None;
        _scanSourceLight.enabled = false;

        _scanSourceLightData = sourceLightObject.AddComponent<HDAdditionalLightData>();
        _scanSourceLightData.SetColor(ScanColor, -1f);
        _scanSourceLightData.SetRange(LowProbeTop);
        _scanSourceLightData.SetIntensity(350f, LightUnit.Lumen);
        _scanSourceLightData.EnableShadows(false);
        _scanSourceLightData.volumetricDimmer = 0f;

        // The beam and flare prefabs are statics shared by every robot; if either is null, that
        // effect is simply not created.
        LoadScanVfxPrefabs();

        if (_scanBeamPrefab != null)
        {
            // Both effects are children of the spot light, so they turn with it when ShowScan aims
            // the light.
            _scanBeam = Instantiate(_scanBeamPrefab, lightObject.transform, false);
            _scanBeam.name = "Type05ScanBeam";
            _scanBeam.transform.localPosition = Vector3.zero;
            _scanBeam.transform.localRotation = Quaternion.identity;
            _scanBeamRenderer = _scanBeam.GetComponent<Renderer>();
            _scanBeam.SetActive(false);
        }

        if (_scanFlarePrefab != null)
        {
            _scanFlare = Instantiate(_scanFlarePrefab, lightObject.transform, false);
            _scanFlare.name = "Type05ScanFlare";
            _scanFlare.transform.localPosition = new Vector3(0f, 0f, 0.04f);
            _scanFlare.transform.localRotation = Quaternion.identity;
            _scanFlareRenderer = _scanFlare.GetComponent<Renderer>();
            _scanFlare.SetActive(false);
        }

        // _scanner is set last and is read by ShowScan for aiming.
        _scanner = attachment;
    }

    private static void LoadScanVfxPrefabs()
    {
        if (_scanVfxLoaded)
        {
            return;
        }

        // Tried exactly once either way. A missing prefab is logged at that
        // one attempt rather than retrying the bundle on every robot spawn.
        _scanVfxLoaded = true;

        // With no asset bundle the prefabs stay null, and because the flag is already set they are
        // never tried again.
        if (Plugin.ModAssets == null)
        {
            return;
        }

        _scanBeamPrefab = Plugin.ModAssets.LoadAsset<GameObject>(ScanBeamPrefabPath);
        _scanFlarePrefab = Plugin.ModAssets.LoadAsset<GameObject>(ScanFlarePrefabPath);
        if (_scanBeamPrefab == null || _scanFlarePrefab == null)
        {
            Plugin.Log.LogWarning(string.Format(CultureInfo.InvariantCulture, "[Type05] scan VFX prefabs missing in bundle: beam={0}, flare={1}", _scanBeamPrefab != null, _scanFlarePrefab != null));
        }
    }

    /// <summary>
    /// Loads the two scan movies once into a static array shared by every robot; later calls return
    /// that same array even if some entries are null.
    /// </summary>
    private static VideoClip[] ScanClips()
    {
        if (_scanClips != null)
        {
            return _scanClips;
        }

        _scanClips = new VideoClip[2];
        for (int i = 0; i < _scanClips.Length; i++)
        {
            VideoClip clip = Plugin.ModAssets != null ? Plugin.ModAssets.LoadAsset<VideoClip>(ScanMoviePaths[i]) : null;
            _scanClips[i] = clip;
            if (clip != null)
            {
                // The movie number is logged 1-based, matching _scan.Movie, which BeginScan turns
                // back into an index with Movie - 1.
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan assets movie {i + 1} name {clip.name} size {clip.width}x{clip.height} frames {clip.frameCount} fps {clip.frameRate:F6} length {clip.length:F6} audio tracks {clip.audioTrackCount}"));
            }
        }

        return _scanClips;
    }

    private void UpdateScan()
    {
        if (_scanLight == null)
        {
            return;
        }

        Type05State state = State;
        // Nothing is running and the state asks for no scan, so there is no work to do.
        if (_scanStage == ScanStage.None && Type05ScanPlan.Mode(state) == Type05ScanMode.None)
        {
            return;
        }

        double now = ServerNow;
        bool spawned = IsSpawned;
        double movieTime;
        // due says whether the movie should be showing now, and movieTime gives the position in it
        // that the shared time maps to.
        bool due = Type05ScanPlan.MovieTime(state, spawned, now, out movieTime);
        // same compares the state's scan with the one held in _scan.
        bool same = Type05ScanPlan.SameScan(state, _scan);

        // A running scan that is still the same and due is shown; anything
        // else stops it before the decision below.
        if (_scanStage != ScanStage.None)
        {
            if (same && due)
            {
                ShowScan(in state, now, movieTime);
                return;
            }

            // After StopScan the stage is None, so the code below may start a different scan in
            // this same frame.
            StopScan(Type05ScanPlan.EndReason(state, spawned, now, _scan), now);
        }

        // An unchanged scan that was just stopped is not restarted, and a scan for which Ahead
        // returns true is left for a later frame.
        if (same || Type05ScanPlan.Ahead(state, spawned, now))
        {
            return;
        }

        // The new key is stored before the due check; BeginScan reads its Movie and Mode.
        _scan = Type05ScanPlan.Key(state);
        if (due)
        {
            BeginScan(in state, now, movieTime);
        }
    }

    private void BeginScan(in Type05State state, double now, double movieTime)
    {
        // A fresh VideoPlayer is added to the light's object for each scan and destroyed again in
        // StopScan.
        VideoPlayer player = _scanLight.gameObject.AddComponent<VideoPlayer>();
        _scanPlayer = player;
        player.playOnAwake = false;
        player.source = VideoSource.VideoClip;
        player.clip = _scanClips[_scan.Movie - 1];
        player.renderMode = VideoRenderMode.RenderTexture;
        player.targetTexture = _scanTexture;
        player.audioOutputMode = VideoAudioOutputMode.None;
        player.isLooping = false;

        // Late frames may be dropped, frame-ready events feed OnScanFrame, and the player's clock
        // follows externalReferenceTime, which the seek and ShowScan set from the shared movie
        // time.
        player.skipOnDrop = true;
        player.waitForFirstFrame = true;
        player.sendFrameReadyEvents = true;
        player.timeReference = VideoTimeReference.ExternalTime;
        player.aspectRatio = VideoAspectRatio.Stretch;

        // Every handler checks its source against _scanPlayer, so events from a player that has
        // already been replaced are ignored.
        player.prepareCompleted += OnScanPrepared;
        player.seekCompleted += OnScanSeeked;
        player.frameReady += OnScanFrame;
        player.errorReceived += OnScanError;

        // Search scans use SearchScanColor, a 90° cone and the search range; the other modes use
        // ScanColor and 120°. Intensity is ScanBrightness × 1000 lumens, so a brightness of 1.5
        // gives 1500.
        bool search = _scan.Mode == Type05ScanMode.Search;
        Color color = search ? SearchScanColor : ScanColor;
        float angle = search ? 90f : 120f;
        float range = search ? Type05ScanPlan.SearchRangeMetres : Type05ScanPlan.RangeMetres;
        // Angle, range and flare size are cached for UpdateScanBeamAndFlare, which resizes the
        // effects on each visible frame.
        _scanCurrentAngle = angle;
        _scanCurrentRange = range;
        _scanCurrentFlareScale = search ? 0.28f : 0.36f;
        _scanLight.color = color;
        _scanLightData.SetColor(color);
        _scanLightData.SetSpotAngle(angle);
        _scanLightData.SetRange(range);
        _scanLightData.SetIntensity(state.ScanBrightness * 1000f, LightUnit.Lumen);
        _scanLightData.volumetricDimmer = search ? 0.65f : 0.85f;
        if (_scanSourceLight != null && _scanSourceLightData != null)
        {
            _scanSourceLight.color = color;
            _scanSourceLightData.SetColor(color);
            _scanSourceLightData.SetIntensity(search ? 260f : 350f, LightUnit.Lumen);
        }

        ApplyScanVfxStyle(color, state.ScanBrightness, search);

        // -1 means no frame has been decoded yet for ShowScan's InStep check; the cookie-update
        // count and the once-only visible log are reset with it.
        _scanFrame = -1L;
        _scanCookieUpdates = 0;
        _scanVisibleLogged = false;
        // _scanSamples starts at the count already due at the join point, so ShowScan logs only
        // samples that come later.
        _scanSamples = Type05ScanPlan.SamplesDue(movieTime);
        _scanStage = ScanStage.Preparing;

        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan begin robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} movie {_scan.Movie} aim ({state.LookX:F3}, {state.LookY:F3}, {state.LookZ:F3}) origin scanner brightness {state.ScanBrightness:F3}"));

        // The clip plays into the render target, which the light uses as its
        // cookie.
        player.Prepare();
    }

    private void ShowScan(in Type05State state, double now, double movieTime)
    {
        // While the player is still preparing there is no running clock to steer.
        if (_scanStage != ScanStage.Preparing)
        {
            // Follow the time the authority reports for now, so a client that
            // falls behind skips ahead instead of queueing what it missed.
            _scanPlayer.externalReferenceTime = movieTime;
        }

        // Aim the light at the look target.
        Vector3 direction = new Vector3(state.LookX, state.LookY, state.LookZ) - _scanner.position;
        // A target within 0.001 units of the scanner gives no usable direction: the light keeps
        // its last rotation and the visuals stay dark.
        bool aimable = direction.sqrMagnitude >= 1e-6f;
        if (aimable)
        {
            // The robot's up axis sets the roll, so the square cookie stays level with the body.
            _scanLight.transform.rotation = Quaternion.LookRotation(direction, transform.up);
        }

        // The lights, beam and flare are shown together, and only once the
        // decoded frame is in step with the movie time.
        bool visible = aimable && Type05ScanPlan.InStep(_scanFrame, movieTime);
        // Switched only on change, because SetScanVisualsActive also toggles GameObjects.
        if (_scanLight.enabled != visible)
        {
            SetScanVisualsActive(visible);
        }

        if (visible)
        {
            UpdateScanBeamAndFlare();
        }

        // desired is the frame the movie time maps to; it is used only in the log lines.
        long desired = Type05ScanPlan.Frame(movieTime);
        if (visible && !_scanVisibleLogged)
        {
            _scanVisibleLogged = true;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan visible robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} desired frame {desired} actual frame {_scanFrame} video time {_scanPlayer.time:F6}"));
        }

        // Logged once per elapsed sample; a lower movie time never logs again.
        int samples = Type05ScanPlan.SamplesDue(movieTime);
        if (samples > _scanSamples)
        {
            _scanSamples = samples;
            bool lit = _lamp != null && _lamp.enabled;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan sample robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} movie {_scan.Movie} desired frame {desired} actual frame {_scanFrame} error {_scanPlayer.time - movieTime:F6} cookie updates {_scanCookieUpdates} aim ({state.LookX:F3}, {state.LookY:F3}, {state.LookZ:F3}) lamp {(lit ? "on" : "off")}"));
        }
    }

    // The one place a scan ends. Expiry, a different scan, despawn and any
    // decode failure all arrive here, so the light is always taken down by
    // the same code and one log line says why.
    private void StopScan(string reason, double now)
    {
        // A second call returns at once, since the stage is already None.
        if (_scanStage == ScanStage.None)
        {
            return;
        }

        // The stage is cleared before the player is touched, so any callback raised during Stop or
        // Destroy fails its stage check and does nothing.
        _scanStage = ScanStage.None;

        SetScanVisualsActive(false);

        VideoPlayer player = _scanPlayer;
        if (player != null)
        {
            // Handlers are detached before Stop and the target texture is unhooked; only the
            // VideoPlayer component is destroyed, and the light and texture stay for the next
            // scan.
            player.prepareCompleted -= OnScanPrepared;
            player.seekCompleted -= OnScanSeeked;
            player.frameReady -= OnScanFrame;
            player.errorReceived -= OnScanError;
            player.Stop();
            player.targetTexture = null;
            Destroy(player);
        }

        _scanPlayer = null;

        // elapsed here is server time since the scan started, not the movie time.
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan off robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {now - _scan.Start:F3} reason {reason}"));
    }

    private void OnScanPrepared(VideoPlayer source)
    {
        // Ignores events from an old player and prepares that arrive after the stage has moved on.
        if (source != _scanPlayer || _scanStage != ScanStage.Preparing)
        {
            return;
        }

        double now = ServerNow;
        double movieTime;
        if (!ScanProceeds(now, out movieTime))
        {
            // The prepare finished after the scan was over.
            ExpireScan("prepare", now);
            return;
        }

        // The scan joins the movie partway through, so it needs a settable time; a player that
        // cannot seek fails the scan.
        bool canSeek = source.canSetTime;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan prepared robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} canSeek {Flag(canSeek)}"));

        if (!canSeek)
        {
            FailScan("seek", "the decoder cannot set its time", now);
            return;
        }

        _scanStage = ScanStage.Seeking;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan seek robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {movieTime:F3} requested {movieTime:F6}"));

        // Setting time seeks to the current movie position, the external clock is set to the same
        // point, and Play starts decoding; seekCompleted then moves the stage on.
        source.time = movieTime;
        source.externalReferenceTime = movieTime;
        source.Play();
    }

    private void OnScanSeeked(VideoPlayer source)
    {
        if (source != _scanPlayer || _scanStage != ScanStage.Seeking)
        {
            return;
        }

        double now = ServerNow;
        double movieTime;
        if (!ScanProceeds(now, out movieTime))
        {
            ExpireScan("seek", now);
            return;
        }

        // The seek has finished and the movie time is still valid, so the scan is in its steady
        // state.
        _scanStage = ScanStage.Playing;
    }

    private void OnScanFrame(VideoPlayer source, long frameIdx)
    {
        // Frames are counted from the Seeking stage onward as well as while Playing.
        if (source != _scanPlayer || (_scanStage != ScanStage.Seeking && _scanStage != ScanStage.Playing))
        {
            return;
        }

        double now = ServerNow;
        double movieTime;
        if (!ScanProceeds(now, out movieTime))
        {
            ExpireScan("frame", now);
            return;
        }

        // IncrementUpdateCount marks the render texture as changed so the cookie picks up the new
        // frame; _scanFrame is what ShowScan compares with the movie time.
        _scanTexture.IncrementUpdateCount();
        _scanCookieUpdates++;
        _scanFrame = frameIdx;
    }

    private void OnScanError(VideoPlayer source, string message)
    {
        // A decode error at any active stage fails the scan.
        if (source != _scanPlayer || _scanStage == ScanStage.None)
        {
            return;
        }

        FailScan("decode", message, ServerNow);
    }

    /// <summary>
    /// Re-checks the live state against the held _scan when a callback fires, and supplies the
    /// movie time for the next step.
    /// </summary>
    private bool ScanProceeds(double now, out double movieTime)
    {
        Type05State state = State;
        return Type05ScanPlan.Proceeds(in state, IsSpawned, now, in _scan, out movieTime);
    }

    private void ExpireScan(string stage, double now)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan expired robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(_scan.Mode)} start {_scan.Start:R} now {now:F3} elapsed {now - _scan.Start:F3} stage {stage}"));
        Type05State state = State;
        // EndReason picks the specific cause from the current state, the spawn flag and the held
        // scan.
        StopScan(Type05ScanPlan.EndReason(in state, IsSpawned, now, in _scan), now);
    }

    private void FailScan(string stage, string detail, double now)
    {
        LogScanFailure(in _scan, stage, detail);
        // A failure always ends with the reason "failure"; the stage and detail go only to the
        // warning.
        StopScan("failure", now);
    }

    private void LogScanFailure(in Type05ScanKey scan, string stage, string detail)
    {
        Plugin.Log.LogWarning(FormattableString.Invariant($"[Type05] scan failure robot {NetworkObjectId} mode {Type05ScanPlan.ModeName(scan.Mode)} start {scan.Start:R} stage {stage} detail {detail}"));
    }

    private void DisposeScan(string reason)
    {
        // Each flag is read before its teardown so the log reports what actually existed; StopScan
        // clears _scanPlayer.
        bool playerStopped = _scanPlayer != null;
        if (_scanStage != ScanStage.None)
        {
            StopScan(reason, ServerNow);
        }

        bool lightDestroyed = _scanLight != null;
        if (lightDestroyed)
        {
            // The cookie is unbound first; destroying the light's object also removes the emitter
            // light, beam and flare, which are all its children.
            _scanLight.cookie = null;
            Destroy(_scanLight.gameObject);
        }

        bool textureReleased = _scanTexture != null;
        if (textureReleased)
        {
            // Release frees the GPU surface and Destroy removes the texture object.
            _scanTexture.Release();
            Destroy(_scanTexture);
        }

        _scanner = null;
        _scanLight = null;
        _scanLightData = null;
        _scanSourceLight = null;
        _scanSourceLightData = null;
        _scanBeam = null;
        _scanBeamRenderer = null;
        _scanFlare = null;
        _scanFlareRenderer = null;
        _scanTexture = null;
        // Clearing _scan means a later setup will not treat a new scan as the same one.
        _scan = default;

        if (playerStopped || textureReleased || lightDestroyed)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] scan disposed robot {NetworkObjectId} player stopped {Flag(playerStopped)} callbacks detached {Flag(playerStopped)} render texture released {Flag(textureReleased)} light destroyed {Flag(lightDestroyed)}"));
        }
    }

    private void ApplyScanVfxStyle(Color color, float brightness, bool search)
    {
        // One property block is reused for both renderers; fetching each renderer's block before
        // setting keeps its other overrides.
        if (_scanMpb == null)
        {
            _scanMpb = new MaterialPropertyBlock();
        }

        // Brightness is divided by 4 for a search and by 2.5 otherwise, then clamped between 0.4
        // and LowProbeTop; a search at brightness 1 gives 0.25, which is raised to 0.4.
        float strength = Mathf.Clamp(brightness / (search ? 4f : 2.5f), 0.4f, LowProbeTop);
        // Only the RGB channels are scaled by strength; alpha stays at 1.
        Color tint = new Color(color.r * strength, color.g * strength, color.b * strength, 1f);

        if (_scanBeamRenderer != null)
        {
            _scanBeamRenderer.GetPropertyBlock(_scanMpb);
            _scanMpb.SetColor(ScanColorId, tint);
            // Beam alpha scale is 0.58 for a search and LampVolumetricDimmer otherwise; the flare
            // gets only the tint.
            _scanMpb.SetFloat(ScanAlphaScaleId, search ? 0.58f : LampVolumetricDimmer);
            _scanBeamRenderer.SetPropertyBlock(_scanMpb);
        }

        if (_scanFlareRenderer != null)
        {
            _scanFlareRenderer.GetPropertyBlock(_scanMpb);
            _scanMpb.SetColor(ScanColorId, tint);
            _scanFlareRenderer.SetPropertyBlock(_scanMpb);
        }
    }

    /// <summary>
    /// Every visual piece switches together; missing pieces are skipped, and GameObjects are
    /// toggled only when their state differs.
    /// </summary>
    private void SetScanVisualsActive(bool active)
    {
        if (_scanLight != null)
        {
            _scanLight.enabled = active;
        }

        if (_scanSourceLight != null)
        {
            _scanSourceLight.enabled = active;
        }

        if (_scanBeam != null && _scanBeam.activeSelf != active)
        {
            _scanBeam.SetActive(active);
        }

        if (_scanFlare != null && _scanFlare.activeSelf != active)
        {
            _scanFlare.SetActive(active);
        }
    }

    private void UpdateScanBeamAndFlare()
    {
        if (_scanBeam != null && _scanLight != null)
        {
            // The beam stops at the first wall or prop in front of the light.
            float length = _scanCurrentRange;
            StartOfRound round = StartOfRound.Instance;
            // The ray uses the round's collider, room and default mask and ignores triggers; with
            // no round instance the beam keeps its full range.
            if (round != null && Physics.Raycast(_scanLight.transform.position, _scanLight.transform.forward, out RaycastHit hit, _scanCurrentRange, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                // 5 cm is added so the beam reaches into the surface, then the length is clamped
                // between PersonalityLookVolume and the full range; a hit at 3.00 gives 3.05.
                length = Mathf.Clamp(hit.distance + 0.05f, PersonalityLookVolume, _scanCurrentRange);
            }

            // The beam's x and y scale come from its length and the cone angle, and z is the
            // length itself.
            float halfSpan = Type05ScanPlan.BeamHalfSpan(length, _scanCurrentAngle);
            _scanBeam.transform.localScale = new Vector3(halfSpan, halfSpan, length);
        }

        if (_scanFlare != null)
        {
            // The flare faces the viewing camera and pulses slightly.
            Camera mainCamera = Camera.main;
            // Camera.main is tried first; if it is null, the local player's gameplay camera is
            // used.
            Transform viewer = mainCamera != null ? mainCamera.transform : null;
            if (viewer == null)
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                viewer = localPlayer != null && localPlayer.gameplayCamera != null ? localPlayer.gameplayCamera.transform : null;
            }

            if (viewer != null)
            {
                Vector3 toViewer = viewer.position - _scanFlare.transform.position;
                if (toViewer.sqrMagnitude > 1e-6f)
                {
                    _scanFlare.transform.rotation = Quaternion.LookRotation(toViewer, viewer.up);
                }
            }

            // The scale swings ±6% around the cached flare size, at 14 rad/s of Time.time, which
            // is about 2.2 cycles a second.
            float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 14f);
            _scanFlare.transform.localScale = Vector3.one * (_scanCurrentFlareScale * pulse);
        }
    }

    /// <summary>
    /// Overload for a real search whose first phase uses the configured search length.
    /// </summary>
    private void BeginSearch(int slot, ulong clientId, Vector3 point, string reason, bool afterHunt, double clipNow)
    {
        BeginSearch(slot, clientId, point, reason, afterHunt, clipNow, Type05SearchSource.Real, Plugin.ModConfig.SearchSeconds.Value);
    }

    private void BeginSearch(int slot, ulong clientId, Vector3 point, string reason, bool afterHunt, double clipNow, Type05SearchSource source, float firstSeconds)
    {
        // -1 marks a search with no slot.
        bool hasSlot = slot != -1;

        // Already searching: the new point is only another clue.
        if (State.SensePhase == Type05SensePhase.Searching)
        {
            SearchClue(reason, slot, hasSlot, clientId, ToPoint(point), clipNow);
            return;
        }

        double ruleNow = RuleNow;
        Type05Config config = Plugin.ModConfig;
        // Listening happens only after a hunt and only when the personality settings allow it; its
        // length comes from config and Temper(), and otherwise it is 0.
        float listenSeconds = afterHunt && Type05HuntMind.ListenAllowed(config.Personality.Value, config.PersonalityListening.Value)
            ? Type05Personality.ListenSeconds(config.PersonalityListenSeconds.Value, Temper())
            : 0f;
        bool tactics = config.SearchTactics.Value;

        _searchSeconds = config.SearchSeconds.Value;
        _searchClientId = clientId;
        _searchTrailOwner = TrailOwner(clientId);
        _searchSource = source;
        // Any source other than Real leaves a restart due.
        _searchRestartDue = source != Type05SearchSource.Real;
        _hunt.BeginSearch(ToPoint(point), ruleNow, firstSeconds, listenSeconds, afterHunt, tactics);
        _searchPause.Reset(Type05DoorRules.ClampWorkSeconds(config.DoorWorkSeconds.Value));
        ResetSearchAction();
        _searchHasGoal = false;
        _plan.Begin();
        _senses.EndChase();
        _senses.Searching = true;

        // Without listening the robot looks straight at the point; while listening, the look comes
        // from TryListenDirection and may be absent.
        if (listenSeconds <= 0f)
        {
            _senseLook = SearchLook(point);
            _senseHasLook = true;
        }
        else
        {
            _senseHasLook = _hunt.TryListenDirection(ToPoint(transform.position), ToPoint(point), 0.1f, out float yaw, out float pitch);
            if (_senseHasLook)
            {
                _senseLook = FlightLook(yaw, pitch);
            }
        }

        // The switch to Searching is written with -1 and 0d as passed, and _lastLookWrite records
        // when.
        _lastLookWrite = ruleNow;
        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Searching, -1, 0d));

        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search begin robot {NetworkObjectId} at {ruleNow:F3} ({reason}): point ({point.x:F2}, {point.y:F2}, {point.z:F2}), until {_hunt.Until:F3}, after a hunt {Flag(afterHunt)}, trail points {_hunt.TrailCount}, tactics {Flag(tactics)}"));

        // Leads are planned only when search tactics are enabled.
        if (tactics)
        {
            PlanSearch(ruleNow);
        }

        if (listenSeconds > 0f)
        {
            LogListen("begin", reason, ruleNow);
        }

        // Every new search ends by stopping the robot to stand, giving the search reason.
        StopForSense(SenseNext.Stand, reason, clipNow);
    }

    /// <summary>
    /// Plans leads around the hunt's search point, logs the count for each kind, then logs every
    /// rejected lead with its reason.
    /// </summary>
    private void PlanSearch(double ruleNow)
    {
        Type05Point origin = _hunt.SearchPoint;
        Type05SearchInput input = SearchInput(origin, ruleNow);
        _plan.Plan(in input);

        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] search plan robot {NetworkObjectId} at {ruleNow:F3} origin ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}) flank {_plan.KindCount(Type05LeadKind.Flank)} intercept {_plan.KindCount(Type05LeadKind.Intercept)} branch {_plan.KindCount(Type05LeadKind.Branch)} predict {_plan.KindCount(Type05LeadKind.Prediction)} hiding {_plan.KindCount(Type05LeadKind.HidingArea)} cover {_plan.KindCount(Type05LeadKind.PropCover)} spot {_plan.KindCount(Type05LeadKind.HidingSpot)} adjacent {_plan.KindCount(Type05LeadKind.Adjacent)} considered {_plan.ConsideredCount} admitted {_plan.AdmittedCount}"));

        // Only leads that were considered but not admitted are logged here, each with its reject
        // reason.
        for (int i = 0; i < _plan.ConsideredCount; i++)
        {
            Type05Lead lead = _plan.GetConsidered(i);
            if (!lead.Admitted)
            {
                LogLead(in lead, lead.Reject, 0f, ruleNow);
            }
        }
    }
}
