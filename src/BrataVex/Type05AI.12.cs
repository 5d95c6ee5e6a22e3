/*
 * Holds the shared tables and per-robot state for a networked robot enemy, plus its sense logic:
 * starting and finishing a verify scan, reading a target player, and turning a sense result into a
 * hunt or a search. It also passes noises to sleeping bodies, holds and releases an ambush, and
 * mirrors a replicated state value onto every peer. Only the server changes the state, through
 * WriteState; every peer reacts in OnStateChanged, which reapplies the torch, seal guard, scan
 * node, lamp, damage, bodies and blood. Spawn subscribes to changes and applies the current state
 * once; despawn unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using BrataVex.World;
using static System.FormattableString;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        // The robot's main cues.
        private static readonly string[] MainCues =
        {
            "SFX_Type5_AgressiveWake",
            "RT_sfx_t5_ChatterRandom",
            "Type5_TestFootstep",
            "RT_sfx_t5_Thinking",
            "RT_sfx_t5_looking",
            "BlowTorch_Cut",
            "RT_sfx_Type5_5_Shot",
        };

        /// <summary>
        /// Static, so one builder is shared by every robot instance; two uses must never overlap.
        /// </summary>
        private static readonly StringBuilder CueLine = new StringBuilder();

        // Scratch buffers for the blood checks.
        private static readonly RaycastHit[] BloodHits = new RaycastHit[16];
        /// <summary>
        /// Non-allocating physics queries fill these fixed buffers, so at most 16 results are seen
        /// per query.
        /// </summary>
        private static readonly Collider[] BloodWaterOverlaps = new Collider[16];

        // Every live instance in the scene.
        private static readonly List<Type05AI> Live = new List<Type05AI>();

        // The base class's private destination timer.
        private static readonly AccessTools.FieldRef<EnemyAI, float> VanillaInterval =
            AccessTools.FieldRefAccess<EnemyAI, float>("updateDestinationInterval");

        private static readonly RaycastHit[] PressHits = new RaycastHit[16];
        private static readonly Vector3 HoldFillLocalPosition = new Vector3(0f, 2.05f, 0.85f);
        private static readonly Color HoldFillColor = new Color(0.95f, 0.92f, 0.88f);
        private static readonly Color LampColor = new Color(1f, 0.95f, 0.85f);

        // The clip state hashes, precomputed.
        internal static readonly int[] ClipStates = ClipStateHashes();
        /// <summary>
        /// Property IDs are cached once, so per-frame material writes skip the string lookup.
        /// </summary>
        private static readonly int FlareIntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int FlareStreakId = Shader.PropertyToID("_StreakStrength");
        private static readonly int UnlitColorPropId = Shader.PropertyToID("_UnlitColor");
        private static readonly int BaseColorPropId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Components above 1 make these HDR colors, so they render brighter than plain white
        /// allows.
        /// </summary>
        private static readonly Color TorchFlameColor = new Color(0.55f, 0.88f, 1.55f, 1f);
        private static readonly Color TorchHotspotColor = new Color(1f, 0.56f, 0.16f, 1f);
        private static readonly Color TorchArcColor = new Color(1f, 0.58f, 0.2f);
        private static readonly Color TorchArcHotColor = new Color(1f, 0.8f, 0.45f);
        private static readonly Color TorchSparkColor = new Color(1f, 0.48f, 0.08f, 1f);
        /// <summary>
        /// Its red channel of 3.2 pushes the glow well past normal range under HDR rendering.
        /// </summary>
        private static readonly Color WeldBurnGlowColor = new Color(3.2f, 0.85f, 0.12f, 1f);
        private static readonly string[] ScanMoviePaths =
        {
            "Assets/ZENRIRIX/Type05/Source/Video/scan_movie_1.webm",
            "Assets/ZENRIRIX/Type05/Source/Video/scan_movie_2.webm",
        };
        // The scanner's colors: one for the scan, one while searching.
        private static readonly int ScanColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The alpha scale is a separate property, so scan fading leaves the two colors below
        /// untouched.
        /// </summary>
        private static readonly int ScanAlphaScaleId = Shader.PropertyToID("_AlphaScale");
        private static readonly Color ScanColor = new Color32(255, 0, 91, 255);
        private static readonly Color SearchScanColor = new Color32(255, 138, 189, 255);

        /// <summary>
        /// Every peer can read the replicated robot state, but only the server can write it; it
        /// starts as Type05State.Initial.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<Type05NetState> _state =
            new Unity.Netcode.NetworkVariable<Type05NetState>(
                new Type05NetState { Value = Type05State.Initial },
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly Type05ClipAudioCursor _audioCursor = new Type05ClipAudioCursor();
        /// <summary>
        /// Two entries, one per foot, like the other two-element blood arrays below.
        /// </summary>
        private readonly Transform[] _bloodFeet = new Transform[2];

        private int _bloodFrame = -1;
        // The last shown step print per body.
        private readonly bool[] _bloodHasPrint = new bool[2];
        private readonly Vector3[] _bloodPrintAt = new Vector3[2];
        private readonly float[] _bloodPrintTime = new float[2];

        /// <summary>
        /// Slot fields here use -1 for no player, the same value SenseOutcome checks for.
        /// </summary>
        private int _catchSlot = -1;

        // The throw lane per heading.
        private readonly Type05ThrowLane[] _headingLanes = new Type05ThrowLane[16];

        private int _lowSlot = -1;

        private int _lowGaveUpSlot = -1;

        private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
        private readonly GameObject[] _loosePlates = new GameObject[9];
        private readonly Mesh[] _loosePlateMeshes = new Mesh[9];
        private readonly RenderTexture[] _loosePlateCoats = new RenderTexture[9];
        /// <summary>
        /// ulong.MaxValue stands for no client, as in SenseOutcome when the slot is -1.
        /// </summary>
        private ulong _orderClient = ulong.MaxValue;
        private readonly List<Type05WeldHold> _weldHolds = new List<Type05WeldHold>();
        private readonly List<int> _cutsApplied = new List<int>();
        private readonly List<int> _unresolvedWelds = new List<int>();
        private readonly List<Type05WeldHold> _sealGuards = new List<Type05WeldHold>();
        private readonly Type05PressClock _pressClock = new Type05PressClock();
        private readonly double[] _pressRefusalLogAt = new double[33];
        private readonly Type05DoorGrace _sealGrace = new Type05DoorGrace();
        /// <summary>
        /// NaN fails every comparison, so a test against it stays false until a real time is
        /// stored.
        /// </summary>
        private double _doorShutAt = double.NaN;
        private readonly Type05SealRefusals _sealRefusals = new Type05SealRefusals();
        private readonly BrataVex.World.Type05DoorGroup[] _sealCandidates = new BrataVex.World.Type05DoorGroup[2];
        private readonly ulong[] _sealLoggedGroups = new ulong[2];
        private readonly string[] _sealLoggedOutcomes = new string[2];
        private readonly ulong[] _sealCheckGroups = new ulong[2];
        private readonly string[] _sealCheckOutcomes = new string[2];
        private int _observationLogSlot = -1;
        /// <summary>
        /// Negative infinity makes a time look long past, so the first check against it passes at
        /// once; positive infinity is never reached.
        /// </summary>
        private double _observationLogAt = double.NegativeInfinity;
        private double _trapLogAt = double.NegativeInfinity;
        private double _routeLogAt = double.NegativeInfinity;
        private int _carriedTargetSlot = -1;
        private double _lastTransferAt = double.NegativeInfinity;
        private double _earlySearchUntil = double.NegativeInfinity;
        private double _workHandoverAt = double.PositiveInfinity;
        private double _depletedAt = double.NegativeInfinity;
        private Type05Clip _legClip = Type05Clip.Walk;

        // -1 is "never shown".
        private int _shownLegClip = -1;
        private ulong _searchTrailOwner = ulong.MaxValue;
        private double _nextAmbushAt = double.NegativeInfinity;

        /// <summary>
        /// Unwraps the replicated wrapper to the plain state value.
        /// </summary>
        internal Type05State State => _state.Value.Value;

        /// <summary>
        /// Falls back to local time when no NetworkManager exists, so the state's clip times still
        /// advance.
        /// </summary>
        internal double ServerNow => NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

        /// <summary>
        /// Rule timing uses local time, while clip timing uses server time.
        /// </summary>
        private static double RuleNow => Time.timeAsDouble;

        /// <summary>
        /// Sleeping bodies can only sense after the first wake, and only once the ledger exists and
        /// is ready.
        /// </summary>
        private bool SleepersSense => FirstWakeDone && _ledger != null && _ledger.Ready;

        /// <summary>
        /// Begins a verify scan of the player in slot, as the server, and then stops the robot to
        /// stand while the scan runs.
        /// </summary>
        private void StartVerify(int slot, double clipNow, double ruleNow)
        {
            // A scan cannot run during a search, so the search is closed and logged first.
            if (State.SensePhase == Type05SensePhase.Searching)
            {
                // A scan ends the current search.
                EndSearchAction("scan", clipNow, true);
                LogSearchEnd("scan", "verify", ruleNow);
            }
            _senses.BeginVerify(slot, clipNow);
            var player = StartOfRound.Instance.allPlayerScripts[slot];
            // The look point prefers the player's camera, then a point 1.5 m above the player's
            // feet, then 2 m in front of the robot when the player is null.
            _senseLook = player != null && player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player != null ? player.transform.position + Vector3.up * 1.5f
                : transform.position + transform.forward * 2f;
            _senseHasLook = true;
            // Cleared so UpdateVerify logs the grace point exactly once for this scan.
            _verifyGraceLogged = false;

            // A random scan movie, at the hunt's scan brightness.
            var cheek = Type05ScanPlan.PickMovie(_random);
            // The scan movie and brightness are layered onto the verifying sense state in a single
            // write.
            WriteSense(Type05ClipPlan.WithScan(Type05ClipPlan.WithSense(State,
                Type05SensePhase.Verifying, slot, clipNow),
                cheek, Plugin.ModConfig.HuntScanBrightness.Value));

            // The chosen movie's own cue.
            PlayCueHost(Type05ScanPlan.CueName(cheek), 1f, 1f, Type05CueGroup.Scanner,
                Type05FootSide.None);

            Plugin.Log.LogInfo(
                Invariant($"[Type05] sense verify start robot {NetworkObjectId} at {ruleNow:F3} slot {slot} ") +
                Invariant($"client {_senses.VerifyClientId} (server time {clipNow:F3}): look ") +
                Invariant($"({_senseLook.x:F2}, {_senseLook.y:F2}, {_senseLook.z:F2}), robot step {_step}"));
            // Stands the robot for the scan; the motion step changes only after the sense state is
            // written and logged.
            StopForSense(SenseNext.Stand, "scan", clipNow);
        }

        /// <summary>
        /// Polls a running verify scan each update: it waits, logs the grace point once, then
        /// settles the scan into a hunt or a search.
        /// </summary>
        private void UpdateVerify(double clipNow)
        {
            // The first call passes no sighting and only asks where the scan is in its timeline.
            var rule = _senses.VerifyPhase(clipNow, false, false, out _);
            if (rule == Type05VerifyPhase.Wait)
            {
                return;
            }
            if (!_verifyGraceLogged)
            {
                _verifyGraceLogged = true;
                Plugin.Log.LogInfo(
                    Invariant($"[Type05] sense verify grace robot {NetworkObjectId} at {RuleNow:F3} slot {_senses.VerifySlot} ") +
                    Invariant($"(server time {clipNow:F3}): elapsed {clipNow - _senses.VerifyStartTime:F3} s"));
            }
            if (rule == Type05VerifyPhase.Grace)
            {
                return;
            }
            // Slot and client are copied here because SenseOutcome changes the verify record after
            // this point.
            int target = _senses.VerifySlot;
            ulong owner = _senses.VerifyClientId;
            var readout = default(TargetReadout);
            // The target counts only while the verify still holds it and ReadTarget returns Read;
            // Lost or Invalid leaves held false.
            bool held = _senses.HoldsVerifyTarget && ReadTarget(target, owner, out readout) == TargetRead.Read;
            bool visible = held && Type05Sight.Visible(readout.Sample, _sensesSettings);
            // The second call passes the real sighting and gives the final rule plus the identify
            // flag.
            rule = _senses.VerifyPhase(clipNow, visible, held, out bool identify);
            Plugin.Log.LogInfo(
                Invariant($"[Type05] sense verify end robot {NetworkObjectId} at {RuleNow:F3} slot {target} ") +
                Invariant($"(server time {clipNow:F3}): elapsed {clipNow - _senses.VerifyStartTime:F3} s, ") +
                Invariant($"target valid {Flag(held)}, visible {Flag(visible)}: {rule}, identify {Flag(identify)}"));
            // Any rule other than Hunt ends in a search. The position is the live feet when the
            // target is visible, otherwise the feet stored when the scan began.
            SenseOutcome(rule == Type05VerifyPhase.Hunt ? Type05SightReaction.Hunt : Type05SightReaction.Search,
                target, visible ? readout.Feet : ToVector(_senses.VerifyFeet), true, identify,
                "verify", clipNow);
            // A confirmed sighting also refreshes the last sighting.
            if (visible)
            {
                ActualSighting(target, owner, ToPoint(readout.Feet), RuleNow);
            }
        }

        /// <summary>
        /// True only when the same client is still in the slot and its last sample was visible.
        /// </summary>
        private bool LastSaw(int slot, ulong clientId)
        {
            // The unsigned cast rejects both negative and too-large slots in one test; for
            // example, slot -1 becomes 4294967295, which is far above Slots.
            return _senses != null && (uint)slot < (uint)_senses.Slots
                && _senses.Read(slot) && _senses.ClientId(slot) == clientId
                && Type05Sight.Visible(_senses.Sample(slot), _sensesSettings);
        }

        /// <summary>
        /// Lost means the slot no longer holds a live, controlled player with this client; Invalid
        /// means the player is there but cannot be targeted or viewed.
        /// </summary>
        private TargetRead ReadTarget(int slot, ulong clientId, out TargetReadout target)
        {
            target = default;
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null || (uint)slot >= (uint)players.Length)
            {
                return TargetRead.Lost;
            }
            var player = players[slot];
            // A different actualClientId means the slot now belongs to someone else, so it counts
            // as Lost, not Invalid.
            if (player == null || player.actualClientId != clientId || !player.isPlayerControlled
                || player.isPlayerDead)
            {
                return TargetRead.Lost;
            }
            if (!CatchTargetable(slot, player) || player.gameplayCamera == null)
            {
                return TargetRead.Invalid;
            }

            var camera = player.gameplayCamera.transform;
            target.Player = player;
            target.Eyes = camera.position;
            target.Feet = player.transform.position;
            target.Aim = camera.forward;
            var eye = SightEye;
            // The robot looks at the midpoint between the player's feet and camera. The chased
            // flag is passed when this slot is the one being chased.
            if (!Type05SightObservation.TryView(ToPoint(eye.position), eye.forward.x, eye.forward.y,
                eye.forward.z, transform.forward.x, transform.forward.y, transform.forward.z,
                ToPoint(0.5f * (target.Feet + target.Eyes)), slot == _senses.ChasedSlot, out target.Sample))
            {
                return TargetRead.Invalid;
            }
            // The line tests are skipped when the target is already out of sight range.
            if (target.Sample.Distance <= _sensesSettings.SightRange)
            {
                // head marks the camera's own line test failing (hidden, as in ReadPlayer); the eye test
                // runs only when it passed, so head and eyes are never both true. Range is left
                // unbounded because distance was already gated just above.
                bool head = !CheckLineOfSightForPosition(target.Eyes, SightCallWidth, int.MaxValue, -1f, camera);
                bool eyes = !head && CheckLineOfSightForPosition(target.Eyes, SightCallWidth, int.MaxValue, -1f, eye);
                Type05SightObservation.SetLines(ref target.Sample, head, eyes, false);
            }
            // Read does not mean visible; callers still check the sample with Type05Sight.Visible.
            return TargetRead.Read;
        }

        /// <summary>
        /// Records the sense result in _senses and hands the robot to BeginHunt or BeginSearch,
        /// carrying the player's client along.
        /// </summary>
        private void SenseOutcome(Type05SightReaction outcome, int slot, Vector3 position, bool sightResult,
            bool identify, string reason, double clipNow)
        {
            var previous = State.SensePhase;
            bool hunt = outcome == Type05SightReaction.Hunt;
            // During a verify the client comes from the verify record. Otherwise it comes from the
            // slot, and slot -1 maps to ulong.MaxValue.
            ulong client = previous == Type05SensePhase.Verifying
                ? _senses.VerifyClientId
                : (slot == -1 ? ulong.MaxValue : _senses.ClientId(slot));
            _senses.Outcome(slot, sightResult, identify);
            Plugin.Log.LogInfo(
                Invariant($"[Type05] sense outcome robot {NetworkObjectId} at {RuleNow:F3} slot {slot} {previous}: {outcome} ") +
                Invariant($"at ({position.x:F2}, {position.y:F2}, {position.z:F2}) ({reason}), sight result {Flag(sightResult)}, ") +
                Invariant($"identify {Flag(identify)}, guard {(_senses.Guarded(slot) ? "armed" : "none")}; ") +
                         Invariant($"next {(hunt ? "hunt" : "search")}"));
            if (hunt)
            {
                BeginHunt(slot, client, position, reason, clipNow);
            }
            else
            {
                BeginSearch(slot, client, position, reason, false, clipNow);
            }
        }

        /// <summary>
        /// Sizes the sleeper-sense buffers: one proximity track per player, or none when no round
        /// exists.
        /// </summary>
        private void StartSleeperSenses()
        {
            var round = StartOfRound.Instance;
            _bodyHits = new RaycastHit[16];
            _proximityTracks = new ProximityTrack[round != null ? round.allPlayerScripts.Length : 0];
            // The method groups are cached as delegates once, so passing them on each noise does
            // not allocate a new delegate every time.
            _bodyHears = BodyHears;
            _bodyReaches = BodyReaches;
        }

        /// <summary>
        /// The only phases in which a sleeping body may take a noise from the robot.
        /// </summary>
        private static bool WorkPhase(Type05Phase phase)
        {
            return phase == Type05Phase.Idle || phase == Type05Phase.Walking || phase == Type05Phase.Turning
                || phase == Type05Phase.Working;
        }

        // The eye's offset from the robot's origin, in the robot's unrotated frame.
        private Vector3 EyeOffset()
        {
            // Undoes the robot's yaw. For example, with yaw 90 and the eye 1 m toward world +x,
            // the offset becomes 1 m along local +z, so BodyEye can turn it by any other body's
            // yaw.
            return Quaternion.Euler(0f, -transform.eulerAngles.y, 0f) * (SightEye.position - transform.position);
        }

        private static Vector3 BodyEye(in Type05BodyState shown, Vector3 eyeOffset)
        {
            // Puts the stored eye offset onto a body: its position plus the offset turned by the
            // body's yaw.
            return new Vector3(shown.X, shown.Y, shown.Z) + Quaternion.Euler(0f, shown.Yaw, 0f) * eyeOffset;
        }

        // True when nothing but the body's own colliders stands between the two points.
        private bool BodyLineClear(int body, Vector3 from, Vector3 to, int mask)
        {
            var delta = to - from;
            float length = delta.magnitude;
            // This also catches NaN, so zero-length or broken segments count as clear.
            if (!(length > 0f))
            {
                return true;
            }
            // If the body cannot be found, own stays null and any hit blocks the line.
            var own = Type05Body.TryGet(body, out var shell) ? shell.transform : null;
            // Only the first 16 hits fit the buffer.
            int hits = Physics.RaycastNonAlloc(from, delta / length, _bodyHits, length, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (own == null || !_bodyHits[i].collider.transform.IsChildOf(own))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when a sleeping body claimed the noise, whether or not the handover
        /// succeeded; false leaves the noise unclaimed.
        /// </summary>
        private bool SleeperHears(in Type05Noise noise, double clipNow)
        {
            // Only a robot at work, not sensing, with ready sleepers takes this path; body impacts
            // and non-finite positions or loudness are turned away.
            if (!SleepersSense || noise.Source == Type05NoiseSource.BodyImpact
                || State.SensePhase != Type05SensePhase.None || !WorkPhase(State.Phase)
                || !Type05SightObservation.Finite(noise.Position) || !float.IsFinite(noise.Loudness))
            {
                return false;
            }
            var settings = HearingSettings();
            float range = Type05Hearing.Range(noise.Loudness, noise.Kind, settings);
            _heardNoise = noise;
            _heardSettings = settings;
            int body = Type05HandoverRules.PickHearer(_ledger, noise.Position, ToPoint(transform.position), range,
                clipNow, _handoverIndices, _handoverSquared, _bodyHears);
            // No body, or the current body itself, means no handover is needed.
            if (body < 0 || body == _ledger.Current)
            {
                return false;
            }
            double ruleNow = RuleNow;
            float distance = Vector3.Distance(transform.position, ToVector(noise.Position));
            LogChoose(Type05HandoverKind.Sound, body, ruleNow,
                Invariant($"source {noise.Source}, current distance {distance:F2}, candidate distance {_heardDistance:F2}, wall {Flag(_heardWall)}"));
            if (TryHandover(Type05HandoverKind.Sound, body, ruleNow, clipNow))
            {
                _hasHandoverNoise = true;
                _handoverNoise = noise;
            }
            else
            {
                // A refused handover still consumes the noise, and it is logged as ignored with
                // its reason.
                IgnoreNoise(in noise, ruleNow, distance, range, false, false,
                    "a sleeping body heard it; the hand-over was refused");
            }
            return true;
        }

        /// <summary>
        /// Passes a noise made by the player being hunted or verified to a sleeping body that hears
        /// or reaches it; unlike SleeperHears, a refusal is silently dropped.
        /// </summary>
        private void HuntedNoiseHandover(in Type05Noise noise, double clipNow)
        {
            if (!SleepersSense || !noise.HasClient || noise.Source == Type05NoiseSource.BodyImpact)
            {
                return;
            }
            var sense = State.SensePhase;
            // Only a noise from the exact slot and client being hunted, or being verified, counts;
            // any other sense phase never matches.
            bool hunted = sense == Type05SensePhase.Hunting
                ? _hunt.Active && noise.Slot == _hunt.Slot && noise.ClientId == _hunt.ClientId
                : sense == Type05SensePhase.Verifying && noise.Slot == _senses.VerifySlot
                    && noise.ClientId == _senses.VerifyClientId;
            var phase = State.Phase;
            double ruleNow = RuleNow;
            // No handover during an attack or a wake, or before the gap since the last transfer
            // has passed.
            if (!hunted || phase == Type05Phase.Attacking || phase == Type05Phase.Waking
                || !Type05HandoverRules.GapOver(_lastTransferAt, ruleNow)
                || !Type05SightObservation.Finite(noise.Position) || !float.IsFinite(noise.Loudness))
            {
                return;
            }
            _heardNoise = noise;
            _heardSettings = HearingSettings();
            float squared = (transform.position - ToVector(noise.Position)).sqrMagnitude;
            int body = Type05HandoverRules.HuntedNoiseCandidate(_ledger, noise.Position,
                Plugin.ModConfig.ProximityWake.Value, squared, clipNow, _bodyHears, _bodyReaches);
            if (body < 0)
            {
                return;
            }
            // Run once more for the chosen body right before the log, which reports _heardDistance
            // and _heardWall.
            BodyHears(body);
            LogChoose(Type05HandoverKind.HuntedSound, body, ruleNow,
                Invariant($"source {noise.Source}, current distance {Mathf.Sqrt(squared):F2}, candidate distance {_heardDistance:F2}, wall {Flag(_heardWall)}"));
            if (TryHandover(Type05HandoverKind.HuntedSound, body, ruleNow, clipNow))
            {
                _hasHandoverNoise = true;
                _handoverNoise = noise;
            }
        }

        // The player's planar speed since the last reading of the same client in this slot.
        private float ProximitySpeed(int slot, ulong client, Vector3 feet, double ruleNow)
        {
            // Works on the stored track by reference, so the updates below persist into the array.
            ref var track = ref _proximityTracks[slot];
            var point = ToPoint(feet);
            float speed = 0f;
            // Speed stays 0 on the first reading, or when a new client has taken the slot, because
            // the old feet belong to someone else.
            if (track.Known && track.Client == client)
            {
                Type05SightObservation.TryPlanarSpeed(track.Feet, track.At, point, ruleNow, out speed);
            }
            track.Known = true;
            track.Client = client;
            track.Feet = point;
            track.At = ruleNow;
            return speed;
        }

        /// <summary>
        /// Tests whether a body at eye with this yaw would see the player, with only the eye line
        /// supplied by the caller.
        /// </summary>
        private bool BodySees(Vector3 eye, float yaw, Vector3 feet, Vector3 eyes, bool eyeLine)
        {
            // The yaw becomes a flat forward vector (sin, 0, cos): yaw 0 gives (0, 0, 1) and yaw
            // 90 gives (1, 0, 0). It serves as both eye and body facing.
            float radians = yaw * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            if (!Type05SightObservation.TryView(ToPoint(eye), sin, 0f, cos, sin, 0f, cos,
                ToPoint(0.5f * (feet + eyes)), false, out Type05SightSample sample))
            {
                return false;
            }
            Type05SightObservation.SetLines(ref sample, false, eyeLine, false);
            return Type05Sight.Visible(sample, _sensesSettings);
        }

        /// <summary>
        /// Continues a sighting carried over from another body: it either reacts to the target or
        /// falls back to searching.
        /// </summary>
        private void ResumeSighting(int slot, ulong client, in TargetReadout target, Vector3 carriedPoint,
            double ruleNow, double clipNow)
        {
            float distance = Vector3.Distance(transform.position, target.Feet);
            if (!_senses.Observe(slot, in target.Sample, ToPoint(target.Feet), distance))
            {
                // A rejected observation starts a targetless search (slot -1) at the carried
                // point, keeping the client.
                BeginSearch(-1, client, carriedPoint, "handover", false, clipNow);
                return;
            }
            var reaction = Type05Verify.Decide(distance, _senses.IsIdentified(slot), _senses.RecentHunt, true,
                out bool identify);
            // A Verify decision plays the scan cue; any other decision goes straight to the hunt
            // cue.
            React(reaction == Type05SightReaction.Verify ? Type05SenseCue.Scan : Type05SenseCue.Hunt,
                slot, identify, clipNow, ruleNow);
        }

        /// <summary>
        /// Enters the ambush hold after a transfer and stands the robot for sensing.
        /// </summary>
        private void BeginAmbushHold(double ruleNow, double clipNow)
        {
            LogAmbush("begin", "transfer", ruleNow);
            _ambushHolding = true;
            StandForSense(clipNow);
        }

        /// <summary>
        /// Returns true when the ambush drove the robot this update, either by watching or by
        /// restarting work.
        /// </summary>
        private bool UpdateAmbush(double ruleNow, double clipNow)
        {
            if (!_ambushHolding)
            {
                return false;
            }
            if (_ambushLive)
            {
                var config = Plugin.ModConfig;
                // The first matching reason wins, so expiry is reported ahead of disabled
                // settings, sight, the door and other work.
                string reason = ruleNow >= _ambushUntil ? "expired"
                    : !config.Ambush.Value || !config.SearchTactics.Value ? "disabled"
                    : State.SensePhase != Type05SensePhase.None ? "sight"
                    : DoorBusy ? "door"
                    : _step != MotionStep.SenseStand && _senseMove != SenseMove.Turn ? "work"
                    : null;
                if (reason == null)
                {
                    // While nothing ends the ambush, it watches only from a standing step; in a
                    // turn it returns false and keeps holding.
                    return _step == MotionStep.SenseStand && WatchAmbush(clipNow);
                }
                // After ending, control falls through to the release logic below in the same call.
                EndAmbush(reason, ruleNow);
            }
            bool sensing = State.SensePhase != Type05SensePhase.None;
            // Let a turn already under way finish before the hold is released.
            if (!sensing && _senseMove == SenseMove.Turn
                && (_step == MotionStep.Turn || _step == MotionStep.SmoothTurn))
            {
                return false;
            }
            _ambushHolding = false;
            // Work restarts only from a still-standing robot that is not sensing; otherwise the
            // hold is simply dropped.
            if (_step != MotionStep.SenseStand || sensing)
            {
                return false;
            }
            StartWork(clipNow);
            return true;
        }

        /// <summary>
        /// Turns toward the watch point when AmbushTurn asks for it, otherwise aims the look target
        /// there.
        /// </summary>
        private bool WatchAmbush(double clipNow)
        {
            var toWatch = _ambushWatch - transform.position;
            // Yaw is measured from +z toward +x; a watch point 3 m east gives Atan2(3, 0) = 90
            // degrees.
            float yaw = Mathf.Atan2(toWatch.x, toWatch.z) * Mathf.Rad2Deg;
            if (Type05HandoverRules.AmbushTurn(Mathf.Sqrt(toWatch.x * toWatch.x + toWatch.z * toWatch.z),
                Mathf.DeltaAngle(transform.eulerAngles.y, yaw)))
            {
                _wantedYaw = yaw;
                _senseMove = SenseMove.Turn;
                ContinueTurn(clipNow);
                return true;
            }
            var look = _ambushWatch + Vector3.up * 1.2192f;
            var state = State;
            // The look values are compared exactly, so the state is rewritten only when the look
            // point actually changes.
            if (!state.HasLookTarget || state.LookX != look.x || state.LookY != look.y || state.LookZ != look.z)
            {
                WriteLook(Type05ClipPlan.WithLook(state, true, look.x, look.y, look.z));
            }
            return false;
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call after a live ambush logs an end.
        /// </summary>
        private void EndAmbush(string reason, double ruleNow)
        {
            if (!_ambushLive)
            {
                return;
            }
            _ambushLive = false;
            LogAmbush("end", reason, ruleNow);
        }

        private void LogAmbush(string what, string reason, double ruleNow)
        {
            Plugin.Log.LogInfo(
                Invariant($"[Type05] handover ambush robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: {what}, reason {reason}, ") +
                Invariant($"watch ({_ambushWatch.x:F2}, {_ambushWatch.y:F2}, {_ambushWatch.z:F2}), until {_ambushUntil:F3}"));
        }

        /// <summary>
        /// The handler is subscribed before the first apply, and the apply passes every flag as
        /// true so all parts sync to the spawned state.
        /// </summary>
        private void OnNetworkSpawnState()
        {
            _scanNode = GetComponentInChildren<ScanNodeProperties>(true);
            _scanCollider = _scanNode != null ? _scanNode.GetComponent<Collider>() : null;
            _scanNodeApplied = false;
            _state.OnValueChanged += OnStateChanged;
            ApplyState(State, true, true, true, true);
            var state = State;
            // Damage, bodies and blood each get the same state as both before and after, with the
            // initial flag set. State is read afresh before each call.
            ApplyDamage(state, state, true);
            state = State;
            ApplyBodies(state, state, true);
            state = State;
            ApplyBlood(state, state, true);
        }

        /// <summary>
        /// Undoes the subscription made in OnNetworkSpawnState.
        /// </summary>
        private void OnNetworkDespawnState()
        {
            _state.OnValueChanged -= OnStateChanged;
        }

        /// <summary>
        /// Server-only path for changing the replicated state; on clients the call does nothing.
        /// </summary>
        private void WriteState(Type05State state)
        {
            if (!IsServer)
            {
                return;
            }
            // The current look point is added to the state only while a sense phase is active.
            if (state.SensePhase != Type05SensePhase.None)
            {
                state = Type05ClipPlan.WithLook(state, _senseHasLook, _senseLook.x, _senseLook.y, _senseLook.z);
            }
            var previous = State;
            // Audio sees the old and new state before the assignment triggers OnStateChanged.
            AudioStateWrite(previous, state);
            _state.Value = new Type05NetState { Value = state };
            // Counts state writes made while a turn is open.
            if (_turn.Open)
            {
                _turn.Writes++;
            }
        }

        /// <summary>
        /// Runs on every peer when the replicated state changes, and works out from the difference
        /// what must be reapplied.
        /// </summary>
        private void OnStateChanged(Type05NetState previous, Type05NetState current)
        {
            var before = previous.Value;
            var after = current.Value;
            bool lampChanged = before.HeadLampOn != after.HeadLampOn
                || !before.HeadLampRange.Equals(after.HeadLampRange)
                || !before.HeadLampBeamWidth.Equals(after.HeadLampBeamWidth);
            // The lamp is also reapplied on a phase or catch-stage change, but is logged only when
            // its own values change.
            bool newLamp = lampChanged || before.Phase != after.Phase || before.CatchStage != after.CatchStage;
            ApplyState(after,
                before.Phase != after.Phase || before.Clip != after.Clip,
                before.SensePhase != after.SensePhase || before.TargetSlot != after.TargetSlot
                    || !before.VerifyStartTime.Equals(after.VerifyStartTime),
                newLamp,
                lampChanged);
            ApplyDamage(before, after, false);
            ApplyBodies(before, after, false);
            ApplyBlood(before, after, false);
        }

        /// <summary>
        /// Torch, seal guard and scan node are applied on every call; the lamp only when newLamp is
        /// set, and logging only with verbose logging on.
        /// </summary>
        private void ApplyState(Type05State state, bool newClip, bool newSense, bool newLamp, bool logLamp = true)
        {
            ApplyTorch(state);
            ApplySealGuard(state);
            ApplyScanNode(state);
            if (newLamp)
            {
                ApplyLamp(state);
            }
            if (newClip && VerboseLog)
            {
                LogState(state);
            }
            // && binds tighter than ||, so the sense log runs for a sense change, or for a lamp
            // change that asked to be logged.
            if ((newSense || newLamp && logLamp) && VerboseLog)
            {
                LogSense(state);
            }
        }

        /// <summary>
        /// The first call writes every field; after that, a field is assigned only when its value
        /// differs.
        /// </summary>
        private void ApplyScanNode(in Type05State state)
        {
            var status = Type05ScanNodeRules.ForRobot(state.Phase, state.SensePhase);
            if (_scanNode != null)
            {
                if (!_scanNodeApplied || _scanNode.subText != status.SubText)
                {
                    _scanNode.subText = status.SubText;
                }
                if (!_scanNodeApplied || _scanNode.nodeType != status.NodeType)
                {
                    _scanNode.nodeType = status.NodeType;
                }
            }
            if (_scanCollider != null)
            {
                if (!_scanNodeApplied || _scanCollider.enabled != status.Scannable)
                {
                    _scanCollider.enabled = status.Scannable;
                }
            }
            _scanNodeApplied = true;
        }

        private void LogState(in Type05State state)
        {
            double now = ServerNow;
            // Rebuilds the walk phase predicted at the current server time from the stored anchor,
            // with the flag cleared for chase-start clips.
            float walkPhase = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, now,
                !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip));
            Type05ClipPlan.Pose(state, now, walkPhase, Plugin.ClipLengths, out Type05Clip clip, out float clipTime);
            var position = transform.position;
            Plugin.Log.LogInfo(
                Invariant($"[Type05] state {state.Phase} {Type05ClipPlan.StateName(clip)} at clip time {clipTime:F3} (server time {now:F3}), ") +
                Invariant($"pos ({position.x:F2}, {position.y:F2}, {position.z:F2}) yaw {transform.eulerAngles.y:F1}"));
        }

        private void LogSense(in Type05State state)
        {
            double now = ServerNow;
            string verify = "-";
            if (state.SensePhase == Type05SensePhase.Verifying)
            {
                // The phase is recomputed locally from elapsed time with no sighting, so anything
                // past grace is printed only as ending.
                double elapsed = now - state.VerifyStartTime;
                var phase = Type05Verify.Phase(elapsed, false, false, out _);
                string label = phase == Type05VerifyPhase.Wait || phase == Type05VerifyPhase.Grace
                    ? phase.ToString()
                    : "ending";
                verify = Invariant($"{label} at {elapsed:F3} s");
            }
            Plugin.Log.LogInfo(
                Invariant($"[Type05] sense state robot {NetworkObjectId} {state.SensePhase} target {state.TargetSlot}, ") +
                Invariant($"verify {verify} (server time {now:F3}), look {(state.HasLookTarget ? "on" : "off")}, ") +
                Invariant($"lamp {(state.HeadLampOn ? "on" : "off")} {state.HeadLampRange:F2} m {state.HeadLampBeamWidth:F1} deg"));
        }
    }
}
