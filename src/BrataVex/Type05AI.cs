/*
 * Sends sound cues from the host to every peer and drives the robot's cosmetic blood. On the host,
 * a clip cursor follows the robot's current animation clip. Each sound event it passes is resolved
 * by the cue host into leaves and broadcast through PlayCueClientRpc, which each peer hands to its
 * own audio player. Walking clips advance by animation phase, and every other clip advances by
 * server time since the clip began. Blood state travels in the shared robot state: the host
 * credits a kill once per catch serial, and every peer's ApplyBlood and UpdateBlood turn that
 * state into coat colour, drips and footprints. OnNetworkSpawnAudio must build the player and
 * resolver before any cue can be sent, and despawn nulls them so later calls return early.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex;

/// <summary>
/// The robot's MonoBehaviour. The host is the sole authority: it decides the state and
/// sends each sound cue to the clients, which play it from the packet.
/// </summary>
public sealed partial class Type05AI : EnemyAI
{
	/// <summary>The awareness cue's clip asset name.</summary>
	private const string LookingCue = "RT_sfx_t5_looking";

	/// <summary>The personality cue's volume at full loudness, 45% of unity.</summary>
	private const float PersonalityLookVolume = 0.45f;

	/// <summary>The footstep's audible-noise range.</summary>
	private const float StepNoiseRange = 12f;

	/// <summary>The footstep's audible-noise loudness.</summary>
	private const float StepNoiseLoudness = 0.6f;

	/// <summary>Mixed into the seed of the host's cue randomness.</summary>
	private const int AudioSeedSalt = 2047189201;

	/// <summary>The cue table; bound at network spawn.</summary>
	private Type05CueCatalogue _audioCatalogue;

	/// <summary>
	/// This peer's cue player, built at network spawn once the cue table exists and
	/// dropped at despawn.
	/// </summary>
	private Type05AudioPlayer _audio;

	/// <summary>Host: resolves a cue's leaves into a packet.</summary>
	private Type05CueHost _cueHost;

	/// <summary>Host: the resolved leaves of one cue, reused for every packet.</summary>
	private List<Type05CueLeafChoice> _sendLeaves;

	/// <summary>Host: a copy of <see cref="_sendLeaves"/> in an array, sent with the packet.</summary>
	private Type05CueLeafChoice[] _sendBuffer;

	/// <summary>Host: the clip-progress moments one slice crossed.</summary>
	private List<Type05ClipCrossing> _crossings;
	// Blood is cosmetic.

	/// <summary>Where the coat's shin and foot copies attach.</summary>
	private const string BloodFootLeftName = "bone_leg_foot_l", BloodFootRightName = "bone_leg_foot_r";

	/// <summary>Where the hand-drip emitter rides.</summary>
	private const string BloodHandName = "blood_hand_left";

	private const float BloodWaterBelowFloor = 0.1f;

	private const float BloodWaterProbeRadius = 0.05f;

	/// <summary>
	/// Bone name looked up at spawn for the drip's ring transform; a missing ring does not stop
	/// dripping, since only the hand decides _bloodCanDrip.
	/// </summary>
	private const string BloodHandRingName = "blood_hand_ring_left";

	/// <summary>The catch serial last credited, so one kill credits once.</summary>
	private int _bloodCreditedSerial;

	/// <summary>The coat's renderers.</summary>
	private Type05BloodCoat _bloodCoat;

	/// <summary>The bloody footprints.</summary>
	private Type05FootprintPool _bloodPrints;

	/// <summary>The blood drip; null until the kill starts it.</summary>
	private Type05BloodDrip _bloodDrip;

	/// <summary>The hand drip's emitter; null when the rig lacks the bone.</summary>
	private Transform _bloodHand, _bloodHandRing;

	/// <summary>When false, no drip spawns.</summary>
	private bool _bloodCanDrip;

	/// <summary>Prints left after the latest kill credit.</summary>
	private int _bloodBudget;

	/// <summary>Which shod foot scuffed last.</summary>
	private bool _bloodStepLeft;

	/// <summary>Last frame's position + whether one exists: the drip's velocity is taken between frames.</summary>
	private Vector3 _bloodLastPosition;
	/// <summary>
	/// Stays false until UpdateBlood stores a first position, so the first frame reports zero
	/// velocity instead of a jump measured from the origin.
	/// </summary>
	private bool _bloodHasPosition;

	/// <summary>Vanilla's private velocity field.</summary>
	private static AccessTools.FieldRef<EnemyAI, Vector3> _vanillaVelocity;
	private static bool _vanillaVelocityLooked;
	private bool _isMind;
	private bool _declined;

	private const float LowProbeBottom = 0.1016f;

	/// <summary>The adverse threat height's top.</summary>
	private const float LowProbeTop = 2.2f;

	/// <summary>The first exact cover probe's authored row.</summary>
	private const float StandingProbeAhead = 4f * 0.2032f;
	private const float StandingProbeRise = 0.1016f;

	private const float CoverProbeBottom = 0.9144f;

	/// <summary>The largest authored deputy's standing height.</summary>
	private const float CoverProbeTop = 12f * 0.2032f;

	/// <summary>The aim direction below which the cast is treated as unaimed.</summary>
	private const float MinCatchDirection = 1e-6f;

	/// <summary>The game's four player slots.</summary>
	private const int VanillaPlayerSlots = 4;

	/// <summary>
	/// Static, so one catch history is shared by every robot instance in the process rather than
	/// kept per robot.
	/// </summary>
	private static Type05CatchHistory _catchHistory;
	/// <summary>
	/// Static as well: the spares are shared by all robots.
	/// </summary>
	private static Type05CatchSpares _catchSpares;

	/// <summary>The grab bone's transform on the body model.</summary>
	private Transform _grabSocket;

	/// <summary>The victim held at the grab socket.</summary>
	private Type05VictimHold _victimHold;

	/// <summary>The body's own envelope box collider.</summary>
	private BoxCollider _collisionBox;
	/// <summary>
	/// While a catch is live, CatchSoundsWait can hold the clip cursor still so no attack cues are
	/// sent.
	/// </summary>
	private bool _catchLive;
	/// <summary>
	/// Identifies the current catch; CreditBloodKill compares it with _bloodCreditedSerial, so a
	/// second credit for the same serial is skipped as stale.
	/// </summary>
	private int _catchSerial;
	private ulong _catchClientId;
	/// <summary>
	/// Read together with _catchAction by Type05CatchRules.SoundsWait to decide whether attack
	/// sounds must wait.
	/// </summary>
	private Type05CatchStage _catchStage;
	private Type05CatchAction _catchAction;
	private bool _catchLow;
	private Type05CatchCursor _catchCursor;
	private int _catchThrowDamage;
	private int _catchSlapDamage;
	private float _catchThrowSlowSeconds;
	private float _catchSlapSlowSeconds;
	private float _catchThrowDistance, _catchThrowSpeed, _catchThrowLift, _catchTurnSpeed;
	private bool _catchDamageSent;
	private bool _catchKillSent;
	private double _catchLaunchTime;
	private bool _catchLanded;
	private double _catchLandedAt;
	private Vector3 _catchFeet;
	private Vector3 _catchRoot;
	private int _catchPins;
	private float _catchPinMax;
	private float _catchHeadHeight;
	private float _catchFloor;
	private Type05ThrowPlan _throwPlan;
	private float _catchYaw;
	private Vector3 _heldRobot;
	private float _heldRobotYaw;
	private Vector3 _heldSocketOffset;
	private string _catchRefusal;
	private string _pickupFailure;
	private int _pickupFailureSlot;
	private ulong _pickupFailureClientId;
	private Vector3 _pickupFailureFeet;
	private Vector3 _pickupFailureRoot;

	private bool _lowHandled;
	private ulong _lowClientId;
	private double _lowCommittedAt;
	private Vector3 _lowFeet;

	private bool _lowWaits;

	/// <summary>When that slap began, for the window's total deadline.</summary>
	private double _lowStartedAt;

	private float _lowWatchSeconds;
	private string _lowState;

	private Type05LowGrabGoals _lowGoals;
	private Type05LowGrabWatch _lowWatch;

	private ulong _lowGaveUpClientId;

	private double _lowGaveUpUntil;

	private bool _lowPath;
	private const float HeldInterval = float.MaxValue;
	private double _positionSendAt;
	private Transform _core;
	private Renderer _plateRenderer;
	private float _reactorMax;
	private int _cycle;
	private int _hitSeq;
	private double _recoverAt;
	private Vector3 _shutdownPosition;
	private bool _rebooting;
	private double _nextHurt;
	private Vector3 _hurtDirection;
	private float _hurtSpeed;
	private int _movingCycle;
	private bool _finalKill;
	private int _killCalls;
	private float _corpseLifetime;
	private double _corpseRemoveAt;
	private bool _wasStunned;
	private bool _killDeferred;
	private int _sparkNext;
	private Type05DirectorMind _director;
	private Type05DirectorInput[] _directorInputs;
	private bool[] _directorSelectable;
	private bool[] _directorTried;
	private Vector3[] _withdrawNodes;
	private float[] _withdrawAway;
	private bool _directorRunning;
	private double _directorTickAt;
	private bool _directorStopped;
	private int _stimuli;

	private bool _withdrawPending;
	private Type05Point _withdrawPendingFrom;
	private double _withdrawPendingUntil;
	private int _withdrawSlot;
	private ulong _withdrawClient;
	private int _withdrawStimuli;
	private bool _withdrawLeg;
	private int _trailsDeferred;
	private bool _directorNoPlayer;
	private const string DoorStrikeCue = "RT_sfx_Type5_5_Shot";
	private const double PressRefusalLogGap = 1.0;
	private static int _lastWeldId;
	private static int _doorReconcilePass;
	private NetworkList<Type05DoorRecord> _doorLedger;
	private bool _doorReconcile;
	private ulong _sealGuardDoor;
	private bool _sealGuardPending;
	private int _doorRevision;
	private int _pressSequence;

	private const string WeldCue = "BlowTorch_Cut";
	private const float FarSideMetres = 1f;

	// Log throttles: a repeating report logs at most once per period.
	private const double ObservationLogSeconds = 1.0;
	private const double TrapLogSeconds = 1.0;
	private const double RouteLogSeconds = 5.0;
	private Type05DoorOperation _doorOp;
	private int _doorEpoch;
	private Type05Trap _trap;
	private bool _trapDueLogged;
	private Type05SearchPause _searchPause;
	private Vector3 _doorStand;
	private float _doorSide;
	private double _doorCloseAt;
	private Type05LeafWatch _leafWatch;
	private double _doorCheckAt;
	private Type05SealRetry _sealRetry;
	private int _sealLoggedCount;
	private NavMeshPath _doorPath;
	private World.Type05DoorWatch _doorWatch;
	private World.Type05DoorGroup _waitGroup;
	private Type05DoorWait _doorWait;
	private double _waitStart;
	private int _waitAttempts;
	private bool _waitPicture;
	private ulong _observationLogClient;
	private ulong _routeLogGroup;
	private string _routeLogReason;
	private const double RejectLogSeconds = 1.0;
	private const double EligibleCheckSeconds = 0.2;
	private const int RetireHitCapacity = 16;

	private const int HandoverKindCount = 9;
	private Type05BodyLedger _ledger;
	private int[] _handoverIndices;
	private float[] _handoverSquared;
	private Collider[] _retireHits;
	private bool[] _eligibleLogged;
	private int[] _rejectKey;
	private double[] _rejectAt;
	private double _eligibleCheckAt;

	private bool _handoverWake;

	private double _handoverWakeEnd;
	private bool _handoverSearching;

	private bool _hasHandoverNoise;
	private Type05Noise _handoverNoise;

	private bool _hasCarriedTarget;
	private ulong _carriedTargetClient;
	private Vector3 _carriedTargetPoint;

	/// <summary>When the current chase began; 0 while not chasing.</summary>
	private double _chaseSince;
	private double _handoverCheckAt;
	private bool _depletedByPlayer;
	private int _depletedBySlot;
	private ulong _depletedByClient;
	private Vector3 _depletedByPoint;

	private bool _finalHoldLogged;

	private Type05HearingState _hearing;

	private bool _clueMoved;
	private double _nextVoiceCheck;

	private Type05HuntMind _hunt;

	private bool _huntLooks;

	private bool _chaseStartPending;
	private Type05Clip _chaseStartClip;
	private double _huntRetryAt;

	private bool _huntHeld;

	private bool _huntFacing;

	private bool _huntTargetRead;
	private Vector3 _huntTargetFeet;
	private float _huntSightDistance;
	private bool _huntReady;
	private bool _huntLossLogged;
	private bool _huntMomentumLogged;
	private bool _huntSpeedLogged;
	private bool _huntSpeedAway;
	private float _huntSpeedFactor;
	private float _huntSpeedBurst;
	private double _huntSpeedChangedAt;
	private bool _huntSpeedSettlePending;

	/// <summary>The eye lamp.</summary>
	private Light _lamp;
	private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _lampData;
	private Light _holdFillLight;
	private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _holdFillData;
	private Type05EyeEmissive _eyeEmissive;

	private const float LampLumens = 2500f;
	private const float LampVolumetricDimmer = 0.75f;

	private const float HoldDimLampLumens = 18f, HoldFillLumens = 28f, HoldFillRange = 3f;

	private const float LampInnerPercent = 70f;

	private const float LampShadowNearPlane = 0.2f;

	private const int InitialCornerCapacity = 64;
	private const float NodeSnapUnits = 64f;
	private const float FirstWalkProbe = 0.1f;
	private const float FirstWalkWaitSeconds = 2f;
	private const float SettleSpeed = 0.05f;
	private const float SettleSeconds = 0.3f;
	private const float NoiseWallLift = 0.3f;
	private const float WalkHoldSmoothings = 3f;
	private const float CornerPassRadius = 0.25f;
	private const float MinDirectionDistance = 0.1f;

	private const float FullSpeedShare = 0.95f;
	private System.Random _random;
	private Type05WorkLoop _loop;
	private NavMeshPath _path;

	/// <summary>Host: the candidate strategy's reusable paths.</summary>
	private NavMeshPath[] _candidatePaths;
	private bool[] _candidatePartial;
	private int _pickReachable;
	private List<Type05StopCandidate> _candidates;

	private List<int> _nodesInRange;
	private List<int> _sampleOrder;
	private Vector3[] _corners;
	private List<Type05Point> _ahead;
	private Type05AI.MotionStep _step;
	private double _stepStart;
	private double _glanceEnd;
	private double _holdEnd;
	private int _cornerCount;
	private int _cornerCursor;
	private Vector3 _stop;
	private Vector3 _lastStop;
	private float _wantedYaw;
	private float _walkSpeed;
	private bool _headLook;
	private bool _glanced;
	private string _walkEnd;
	private double _deadline;
	private float _cornerFactor;
	private double _cornerSampleAt;
	private double _lastAnchorWrite;
	private double _lastLookWrite;
	private bool _noStopLogged;
	private bool _yawSendForced;
	private Type05AI.LegStats _leg;
	private Type05AI.SenseMove _senseMove;
	private Type05AI.SenseNext _walkDropped;
	private Type05AI.TurnTrace _turn;
	private Type05AI.TurnTrace _closingTurn;
	private Type05Personality _personality;
	private Type05SearchMemory _memory;
	private float[] _selectionFactors;
	private float _loggedTemper;

	/// <summary>Closer than this no look starts.</summary>
	private const float LookStartReach = 5f;

	/// <summary>The floor of the columns' squared length.</summary>
	private const float MinLookAxis = 1e-8f;
	private Transform _headBone;
	private float _walkPhase;
	private double _walkPhaseTime;
	private double _shownLegStart;
	private Type05WalkExit _walkExit;
	private Vector3 _lastPosition;
	private float _lastYaw;
	private float _lookWeight;
	private Type05LookTrack _lookTrack;
	private GameObject _torch;
	private Transform _torchTip;
	private GameObject _torchFlame;
	private Renderer _torchFlameRenderer;
	private GameObject _torchHotspot;
	private Renderer _torchHotspotRenderer;
	private Light _torchLight;
	private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _torchLightData;
	private GameObject _torchSparksObj;
	private ParticleSystem _torchSparks;
	private Material _torchSparkMaterial;

	private GameObject _weldBurnRoot;
	private Transform _weldBurnScorch;
	private Transform _weldBurnGlow;
	private Renderer _weldBurnGlowRenderer;
	private Material _weldScorchMaterial;
	private Material _weldGlowMaterial;
	private bool _weldBurnActive;
	private double _weldBurnFadeStart;
	private Vector3 _weldBurnAnchor;
	private Vector3 _weldBurnNormal;
	private float _weldBurnMinY, _weldBurnMaxY;

	/// <summary>Seconds over which the weld burn fades.</summary>
	private const float WeldBurnFadeSeconds = 3.5f;

	private const string ScannerName = "scanner";
	// The screen RenderTexture's edge and the aim epsilon squared.
	private const int ScanTextureSize = 512;
	private const float MinScanAimSqr = 1e-6f;
	// The scan VFX prefabs (beam/flare).
	private const string ScanBeamPrefabPath = "Assets/ZENRIRIX/Type05/Prefabs/Vfx/Type05_ScanBeam.prefab";
	private const string ScanFlarePrefabPath = "Assets/ZENRIRIX/Type05/Prefabs/Vfx/Type05_ScanFlare.prefab";
	/// <summary>
	/// Static: the property block, video clips and both VFX prefabs are shared by every robot
	/// instance.
	/// </summary>
	private static MaterialPropertyBlock _scanMpb;
	private static UnityEngine.Video.VideoClip[] _scanClips;
	private static GameObject _scanBeamPrefab;
	private static GameObject _scanFlarePrefab;
	private static bool _scanVfxLoaded;
	private UnityEngine.Transform _scanner;
	private UnityEngine.Light _scanLight;
	private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _scanLightData;
	private UnityEngine.Light _scanSourceLight;
	private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _scanSourceLightData;
	private UnityEngine.GameObject _scanBeam;
	private UnityEngine.Renderer _scanBeamRenderer;
	private UnityEngine.GameObject _scanFlare;
	private UnityEngine.Renderer _scanFlareRenderer;
	private UnityEngine.RenderTexture _scanTexture;
	private float _scanCurrentRange;
	private float _scanCurrentAngle;
	private float _scanCurrentFlareScale;
	private UnityEngine.Video.VideoPlayer _scanPlayer;
	private Type05ScanKey _scan;
	private ScanStage _scanStage;
	private long _scanFrame;
	private int _scanCookieUpdates;
	private bool _scanVisibleLogged;
	private int _scanSamples;
	private World.Type05SearchWorld _world;
	private Type05SearchPlan _plan;
	private float _searchSeconds;
	private ulong _searchClientId;
	private Type05SearchSource _searchSource;
	private bool _searchRestartDue;
	private SearchAct _searchAct;
	private SearchInspect _searchInspect;
	private int _searchGeneration;
	private double _searchActEnd;
	private SearchWalk _searchWalk;
	private Vector3 _searchWalkGoal;
	private float _searchWalkRadius;
	private double _searchWalkUntil;
	private Type05Lead _searchLead;
	private SearchCut _searchCut;
	private bool _searchHasGoal;
	private Vector3 _searchGoal;
	private bool _scanCueDue;
	private bool _scanCueSent;

	/// <summary>Movie index at the cue's start.</summary>
	private byte _scanCueMovie;
	private double _scanCueStart;

	/// <summary>Ambient sampling rate.</summary>
	private const double AmbientCacheSeconds = 0.25;

	/// <summary>The movement gate for the ambient cache's longer hold: under half a metre.</summary>
	private const float AmbientCacheMoveSq = 0.25f;

	private const float SightCallWidth = 360f;

	private const float InsideSightCeiling = -80f;

	private const double LightLogSeconds = 1.0;
	private const float LightLogStep = 0.1f;
	private Type05SenseMind _senses;
	private Type05AI.SenseTrace[] _senseTrace;
	private BreakerBox _breaker;
	private Type05SensesSettings _sensesSettings;
	/// <summary>Where the last composite's combined best watch read.</summary>
	private Vector3 _senseLook;
	private bool _senseHasLook;
	private bool _glimpseRefusalLogged;
	private bool _verifyGraceLogged;
	private bool _sightCeilingLogged;
	private double _lampProbeAt;
	private const int BodyHitCapacity = 16;
	private RaycastHit[] _bodyHits;
	private Func<int, bool> _bodyHears;
	private Func<int, bool> _bodyReaches;
	private Type05Noise _heardNoise;
	private Type05SensesSettings _heardSettings;
	private float _heardDistance;
	private bool _heardWall;

	private double _proximityCheckAt;
	private Type05Dwell _proximityDwell;
	private ProximityTrack[] _proximityTracks;
	private bool _ambushLive, _ambushHolding;
	private double _ambushUntil;
	private Vector3 _ambushWatch;
	private ScanNodeProperties _scanNode;
	private Collider _scanCollider;
	private bool _scanNodeApplied;

	/// <summary>Host: sends a named cue to every client; false when it is not sent.</summary>
	internal bool PlayCueHost(string cueName, float volume = 1f, float pitch = 1f, Type05CueGroup group = Type05CueGroup.None, Type05FootSide side = Type05FootSide.None)
	{
		// _cueHost exists only on the host after spawn found a catalogue, so this check also
		// covers clients, unspawned robots and a missing cue table.
		if (!IsServer || !IsSpawned || _cueHost == null)
		{
			return false;
		}
		// A name missing from the table is logged as an error, and the caller gets false without
		// any packet going out.
		if (!_audioCatalogue.TryFindCue(cueName, out int cue))
		{
			Plugin.Log.LogError("[Type05] cue '" + cueName + "' is not in the cue table.");
			return false;
		}
		// SendCue returns 0 when the resolver finds no leaves for this moment, which becomes false
		// here.
		return SendCue(cue, ServerNow, volume, pitch, group, side) != 0ul;
	}

	/// <summary>Host: stops one cue group on every client.</summary>
	internal void StopCueGroupHost(Type05CueGroup group)
	{
		if (!IsServer || !IsSpawned || _cueHost == null)
		{
			return;
		}
		// The stop takes its id from the same counter as played cues and is passed with the group
		// to each peer's player.
		ulong eventId = _cueHost.NextEventId();
		Plugin.Log.LogInfo($"[Type05] cue-stop robot={NetworkObjectId} event={eventId} group={group}");
		// The group travels as a byte and is cast back to the enum on each receiver.
		StopCueGroupClientRpc(eventId, (byte)group);
	}

	[ClientRpc]
	private void StopCueGroupClientRpc(ulong eventId, byte group)
	{
		// _audio is null on a peer whose spawn found no catalogue, and after despawn, so such
		// peers drop the stop.
		if (_audio != null)
		{
			_audio.StopGroup(eventId, (Type05CueGroup)group);
		}
	}

	/// <summary>
	/// Runs on every client, the host included: the packet goes to this peer's player.
	/// </summary>
	[ClientRpc]
	private void PlayCueClientRpc(Type05CuePacket packet)
	{
		// Every peer lays its own bloody prints on the robot's footsteps.
		if (_audioCatalogue != null && packet.Cue == _audioCatalogue.FootstepCue) OnBloodStep(packet.Side);
		// A peer without a player, because it has no catalogue or has despawned, ignores the cue.
		if (_audio == null)
		{
			return;
		}
		// Accept receives the packet's shared leaf buffer with its valid count; a refusal returns
		// a reason string that is only logged, and the cue is not played.
		if (!_audio.Accept(packet.EventId, packet.Cue, packet.StartedAt, packet.Volume, packet.Pitch, (Type05CueGroup)packet.Group, packet.Leaves, packet.Count, out string denial))
		{
			Plugin.Log.LogWarning($"[Type05] cue-refused robot={NetworkObjectId} event={packet.EventId} cue={_audioCatalogue.CueName(packet.Cue)}: {denial}");
		}
		else if (VerboseLog)
		{
			// Accepted cues are logged only in verbose mode, since every footstep arrives here.
			Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] cue-accept robot={NetworkObjectId} event={packet.EventId} cue={_audioCatalogue.CueName(packet.Cue)} start={packet.StartedAt:F3} leaves={packet.Count}"));
		}
	}

	/// <summary>
	/// Runs on every peer. The coat takes all child renderers including inactive ones, and each
	/// bone is found by a recursive name search under this object; index 0 of _bloodFeet is the
	/// left foot and 1 the right.
	/// </summary>
	private void OnNetworkSpawnBlood()
	{
		Transform Bone(string name) => ObnoTec.Shared.PrefabPrep.FindChildRecursive(transform, name);
		_bloodCoat = new Type05BloodCoat(GetComponentsInChildren<Renderer>(true));
		_bloodFeet[0] = Bone(BloodFootLeftName);
		_bloodFeet[1] = Bone(BloodFootRightName);
		_bloodHand = Bone(BloodHandName);
		_bloodHandRing = Bone(BloodHandRingName);
		// The ring only moves where drops leave; without the hand there is nothing to drip from.
		_bloodCanDrip = _bloodHand != null;
	}

	/// <summary>
	/// Runs on every peer; without a loaded catalogue the robot stays silent and every audio field
	/// remains null.
	/// </summary>
	private void OnNetworkSpawnAudio()
	{
		Type05CueCatalogue catalogue = Type05AudioAssets.Catalogue;
		if (catalogue == null)
		{
			return;
		}
		// Sizes the player for all main cues playing at once: leaf maxima are summed and the
		// largest distance kept. Main cues with at most 3 and 5 leaves give 8. A main cue missing
		// from the catalogue adds nothing.
		int maxLeaves = 0;
		float maxDistance = 0f;
		foreach (string cueName in MainCues)
		{
			if (catalogue.TryFindCue(cueName, out int cue))
			{
				maxLeaves += catalogue.MaxLeaves(cue);
				maxDistance = Mathf.Max(maxDistance, catalogue.MaxDistance(cue));
			}
		}
		_audioCatalogue = catalogue;
		_audio = new Type05AudioPlayer(creatureVoice.transform, catalogue, Type05AudioAssets.Clips, maxLeaves, maxDistance);
		// Clients stop here; only the host owns a resolver and send buffers.
		if (!IsServer)
		{
			return;
		}
		// With no round instance the map seed falls back to 0.
		int mapSeed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
		// Multiplication binds tighter than XOR, so the seed is (mapSeed*397) ^ objectId ^ salt.
		// Map seed 1 and object id 5 give 397 ^ 5 ^ salt, and each robot in a round draws its own
		// sequence.
		_cueHost = new Type05CueHost(catalogue, new System.Random(mapSeed * 397 ^ (int)NetworkObjectId ^ AudioSeedSalt));
		// 255 leaves is the most a packet can describe, since Count is sent as a byte.
		_sendLeaves = new List<Type05CueLeafChoice>(255);
		_sendBuffer = new Type05CueLeafChoice[255];
		_crossings = new List<Type05ClipCrossing>();
		// Starts the cursor on the state's current clip, so a non-walking clip already under way
		// at spawn gets its cues; a walking state leaves the cursor cleared.
		Type05State state = State;
		Type05ClipKey key = Type05ClipKey.Of(in state);
		BeginAudioCursor(in key);
	}

	/// <summary>
	/// Stops every sound on this peer, resets the host resolver and clears the cursor, then nulls
	/// all audio fields so later RPCs, updates and state writes return early.
	/// </summary>
	private void OnNetworkDespawnAudio()
	{
		if (_audio == null)
		{
			return;
		}
		_audio.StopAll(out int stopped, out int cancelled);
		if (_cueHost != null)
		{
			_cueHost.Reset();
		}
		_audioCursor.Clear();
		Plugin.Log.LogInfo($"[Type05] audio-reset robot={NetworkObjectId} stopped={stopped} cancelled={cancelled}");
		_audio = null;
		_audioCatalogue = null;
		_cueHost = null;
		_sendLeaves = null;
		_sendBuffer = null;
		_crossings = null;
	}

	private void UpdateAudio()
	{
		if (_audio == null)
		{
			return;
		}
		// Routing to the creature's sources happens on the first update that finds the player
		// unrouted, not at spawn.
		if (!_audio.Routed)
		{
			_audio.Route(creatureSFX, creatureVoice);
		}
		double now = ServerNow;
		// Non-walking clips advance by server time since the key's start. A key started at 10.0
		// with now at 10.4 advances to 0.4 s. Walking progress comes from AdvanceWalkAudio
		// instead.
		if (_cueHost != null && _audioCursor.Active && _audioCursor.Key.Phase != Type05Phase.Walking)
		{
			double progress = now - _audioCursor.Key.Start;
			AdvanceAudioCursor(progress, (float)progress);
		}
		// Every peer with a player ticks it each frame with the listener's position, so playback
		// and fading run locally.
		_audio.Tick(now, Type05AudioPlayer.ListenerPosition());
	}

	/// <summary>
	/// Host only. Nothing happens unless the clip key changes. The old clip is first advanced to
	/// the new state's clip start, so its remaining events before the switch still go out, and only
	/// then does the cursor restart.
	/// </summary>
	private void AudioStateWrite(in Type05State previous, in Type05State next)
	{
		if (_cueHost == null)
		{
			return;
		}
		Type05ClipKey key = Type05ClipKey.Of(in next);
		if (key == Type05ClipKey.Of(in previous))
		{
			return;
		}
		if (_audioCursor.Active && _audioCursor.Key.Phase != Type05Phase.Walking)
		{
			// A key that started at 5.0 with the next ClipStartTime at 6.2 advances the old cursor
			// to 1.2 s.
			double progress = next.ClipStartTime - _audioCursor.Key.Start;
			AdvanceAudioCursor(progress, (float)progress);
		}
		BeginAudioCursor(in key);
	}

	/// <summary>
	/// Walking keys clear the cursor because BeginWalkAudio starts walking with a phase offset.
	/// Other phases start at progress 0 with the clip's length and whether that phase loops.
	/// </summary>
	private void BeginAudioCursor(in Type05ClipKey key)
	{
		if (key.Phase == Type05Phase.Walking)
		{
			_audioCursor.Clear();
			return;
		}
		_audioCursor.Begin(key, _audioCatalogue.EventsFor(key.Clip), Plugin.ClipLengths[(int)key.Clip], Type05ClipAudio.Loops(key.Phase), 0d);
	}

	/// <summary>
	/// Starts at phase × clip length, so phase 0.5 on a 1.2 s clip begins at 0.6 s.
	/// </summary>
	private void BeginWalkAudio(in Type05State state, float phase)
	{
		if (_cueHost == null)
		{
			return;
		}
		float length = Plugin.ClipLengths[state.Clip];
		_audioCursor.Begin(Type05ClipKey.Of(in state), _audioCatalogue.EventsFor((Type05Clip)state.Clip), length, Type05ClipAudio.Loops(state.Phase), phase * length);
	}

	/// <summary>
	/// step is a fraction of one clip cycle: 0.1 on a 1.2 s clip moves the cursor 0.12 s. The
	/// current _walkPhase is passed on only for the footstep log.
	/// </summary>
	private void AdvanceWalkAudio(float step)
	{
		if (_cueHost == null || !_audioCursor.Active || _audioCursor.Key.Phase != Type05Phase.Walking)
		{
			return;
		}
		AdvanceAudioCursor(_audioCursor.Progress + step * Plugin.ClipLengths[(int)_audioCursor.Key.Clip], _walkPhase);
	}

	private void AdvanceAudioCursor(double to, float shownPhase)
	{
		// While catch sounds wait, the cursor keeps its progress and sends nothing.
		if (CatchSoundsWait)
		{
			return;
		}
		// _crossings is reused across calls; Advance fills it with each event the move passed
		// over.
		_crossings.Clear();
		_audioCursor.Advance(to, _crossings);
		Type05ClipKey key = _audioCursor.Key;
		for (int i = 0; i < _crossings.Count; i++)
		{
			Type05ClipCrossing crossing = _crossings[i];
			Type05ClipSoundEvent sound = _audioCursor.Event(crossing.Event);
			// Walking cues start now because walking progress follows the animation phase, not the
			// key's start time. Other cues are stamped at the exact moment the event falls within
			// the clip.
			double startedAt = key.Phase == Type05Phase.Walking ? ServerNow : key.Start + crossing.Progress;
			ulong eventId = SendCue(sound.Cue, startedAt, sound.Volume, sound.Pitch, Type05CueGroup.None, sound.Side);
			// A footstep still raises game noise when SendCue returned 0 and no packet went out;
			// eventId is then 0 in the log.
			if (sound.Cue == _audioCatalogue.FootstepCue)
			{
				PlayStepNoise(eventId, key.Clip, crossing.Cycle, in sound, shownPhase);
			}
		}
	}

	/// <summary>
	/// True only during a live catch whose stage and action make sounds wait, and only while the
	/// cursor is on an attacking clip.
	/// </summary>
	private bool CatchSoundsWait
	{
		get
		{
			return _catchLive && Type05CatchRules.SoundsWait(_catchStage, _catchAction) && _audioCursor.Key.Phase == Type05Phase.Attacking;
		}
	}

	/// <summary>
	/// Reached only from the host's cursor path. Raises game noise at the robot's position with
	/// range 12 and loudness 0.6. The verbose log maps the foot to L, R or -.
	/// </summary>
	private void PlayStepNoise(ulong eventId, Type05Clip clip, int cycle, in Type05ClipSoundEvent sound, float shownPhase)
	{
		Vector3 position = transform.position;
		if (RoundManager.Instance != null)
		{
			RoundManager.Instance.PlayAudibleNoise(position, StepNoiseRange, StepNoiseLoudness, 0, false, 0);
		}
		if (VerboseLog)
		{
			char foot = sound.Side == Type05FootSide.Left ? 'L' : sound.Side == Type05FootSide.Right ? 'R' : '-';
			Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] PlayAudibleNoise event={eventId} clip={Type05ClipPlan.StateName(clip)} cycle={cycle} t={sound.Time:F3} phase={shownPhase:F3} side={foot} pos=({position.x:F2}, {position.y:F2}, {position.z:F2}) range={StepNoiseRange} loudness={StepNoiseLoudness} noiseID=0"));
		}
	}

	/// <summary>
	/// Callers check that this runs on the host with _cueHost set. A failed resolution returns 0
	/// before an event id is taken, so ids are spent only on sent cues.
	/// </summary>
	private ulong SendCue(int cue, double startedAt, float volume, float pitch, Type05CueGroup group, Type05FootSide side)
	{
		double now = ServerNow;
		if (!_cueHost.TryResolve(cue, now, _sendLeaves, out ushort seed))
		{
			if (VerboseLog)
			{
				Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] cue-gap robot={NetworkObjectId} cue={_audioCatalogue.CueName(cue)} at {now:F3}"));
			}
			return 0ul;
		}
		ulong eventId = _cueHost.NextEventId();
		// The list is copied into the fixed array that goes out with the packet; Count tells
		// receivers how many entries are valid.
		_sendLeaves.CopyTo(_sendBuffer);
		if (VerboseLog)
		{
			// CueLine is a reused builder, cleared before each line.
			System.Text.StringBuilder line = CueLine.Clear().Append(FormattableString.Invariant($"[Type05] cue-send robot={NetworkObjectId} event={eventId} cue={_audioCatalogue.CueName(cue)} seed={seed} start={startedAt:F3} vol={volume:F3} pitch={pitch:F3} group={group} side={side} leaves={_sendLeaves.Count}:"));
			string separator = " ";
			for (int i = 0; i < _sendLeaves.Count; i++)
			{
				Type05CueLeafChoice leaf = _sendLeaves[i];
				line.Append(separator).Append(FormattableString.Invariant($"{_audioCatalogue.FileName(leaf.File)}@{leaf.Delay:F3} v{leaf.Volume:F3} p{leaf.Pitch:F3}"));
				separator = "; ";
			}
			Plugin.Log.LogInfo(line.ToString());
		}
		// The host also receives this RPC, so it plays the cue through its own player exactly as
		// clients do.
		PlayCueClientRpc(new Type05CuePacket
		{
			EventId = eventId,
			Cue = (ushort)cue,
			Seed = seed,
			StartedAt = startedAt,
			Volume = volume,
			Pitch = pitch,
			Group = (byte)group,
			Side = (byte)side,
			Count = (byte)_sendLeaves.Count,
			Leaves = _sendBuffer
		});
		return eventId;
	}

	/// <summary>Host: raises the blood level once for the current catch's kill.</summary>
	internal void CreditBloodKill()
	{
		// Only the host may write the blood level into the shared state.
		if (!IsServer)
		{
			return;
		}
		Type05State state = State;
		// TryCredit refuses a serial already credited: after serial 3 is credited, another call
		// during catch 3 logs blood-skip with reason stale.
		if (!Type05BloodRules.TryCredit(state.BloodLevel, _catchSerial, _bloodCreditedSerial, out byte level))
		{
			Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] blood-skip robot={NetworkObjectId} serial={_catchSerial} last={_bloodCreditedSerial} reason=stale"));
			return;
		}
		double now = ServerNow;
		// The serial is recorded alongside the state write so this catch cannot raise the level
		// twice.
		_bloodCreditedSerial = _catchSerial;
		WriteState(Type05BloodRules.WithCredit(state, level, now));
		Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] blood-credit robot={NetworkObjectId} body={state.BodyIndex} serial={_catchSerial} old={state.BloodLevel} level={level} at={now:F3}"));
	}

	/// <summary>
	/// Runs on every peer with the previous and current state, with spawn true for the first state.
	/// A new credit resets the footprint budget to 8 and either fades the coat up or shows the
	/// level outright. Otherwise the coat is snapped at spawn, on a body change, or when its shown
	/// level disagrees with the state.
	/// </summary>
	private void ApplyBlood(in Type05State previous, in Type05State current, bool spawn)
	{
		if (_bloodCoat == null)
		{
			return;
		}
		if (Type05BloodRules.IsNewCredit(in previous, in current, spawn))
		{
			_bloodBudget = 8;
			if (Type05BloodRules.CoatRose(in previous, in current, spawn))
			{
				_bloodCoat.FadeTo(current.BloodLevel, ServerNow);
			}
			else
			{
				_bloodCoat.Show(current.BloodLevel);
			}
		}
		else if (spawn || previous.BodyIndex != current.BodyIndex || current.BloodLevel != _bloodCoat.Shown)
		{
			_bloodCoat.Show(current.BloodLevel);
		}
		// Spawn, a body change or a cleared kill time empty the print budget and forget each
		// foot's last print, so new tracks do not join old ones.
		if (spawn || previous.BodyIndex != current.BodyIndex || (previous.BloodKillAt > 0d && current.BloodKillAt <= 0d))
		{
			_bloodBudget = 0;
			_bloodHasPrint[0] = false;
			_bloodHasPrint[1] = false;
		}
		// Logs only at spawn or when the level or kill time actually changed; the kill time is
		// compared with Equals.
		if (!spawn && previous.BloodLevel == current.BloodLevel && previous.BloodKillAt.Equals(current.BloodKillAt))
		{
			return;
		}
		string killAge = current.BloodKillAt > 0d ? FormattableString.Invariant($"{ServerNow - current.BloodKillAt:F2}") : "-";
		Plugin.Log.LogInfo($"[Type05] blood-sync robot={NetworkObjectId} body={current.BodyIndex} level={current.BloodLevel} killAge={killAge} spawn={(spawn ? 1 : 0)}");
	}

	/// <summary>
	/// Runs each frame on every peer. Velocity is position change over frame time, for example 0.05
	/// m in 0.02 s gives 2.5 m/s. It is zero on the first frame or when deltaTime is 0.
	/// </summary>
	private void UpdateBlood()
	{
		if (_bloodCoat == null)
		{
			return;
		}
		double now = ServerNow;
		if (_bloodCoat.Fading)
		{
			_bloodCoat.Tick(now);
		}
		Vector3 position = transform.position;
		float deltaTime = Time.deltaTime;
		Vector3 velocity = _bloodHasPosition && deltaTime > 0f ? (position - _bloodLastPosition) / deltaTime : Vector3.zero;
		_bloodLastPosition = position;
		_bloodHasPosition = true;
		// Dripping needs the hand bone and loaded drip assets. The drip is created lazily once the
		// kill time makes it live, and from then on it is ticked every frame with the kill time
		// and awake flag.
		if (_bloodCanDrip && Type05BloodAssets.DripReady)
		{
			Type05State state = State;
			bool awake = Type05BloodRules.IsAwakePhase(state.Phase);
			if (_bloodDrip == null && Type05BloodRules.DripLive(state.BloodKillAt, now, awake))
			{
				_bloodDrip = new Type05BloodDrip(NetworkObjectId);
			}
			if (_bloodDrip != null)
			{
				_bloodDrip.Tick(now, state.BloodKillAt, awake, velocity, _bloodHand, _bloodHandRing);
			}
		}
		if (_bloodPrints != null)
		{
			// Prints age by local Time.time, not by server time.
			_bloodPrints.Tick(Time.time);
		}
	}
}
