/*
 * Declares the states, kinds and outcomes that the Type-05 enemy code switches on. Only
 * Type05DoorEffect gives its members explicit values. In every other enum each value is its
 * position counted from zero, so a zero-initialized field reads as the first member, and inserting
 * or reordering members renumbers every member after the change. Forty-three enums are
 * byte-backed. Type05Clip, Type05ClueOffer, Type05DirectorPhase, Type05DirectorTrack,
 * Type05InvestigateAction and Type05RangeKind use the default int.
 */
using System;

namespace BrataVex
{
    internal enum Type05BloodPart : byte
    {
        None,
        Armour,
        Head,
        GripHand,
        RightLegArmour,
        Innards,
        RightLegInnards
    }

    /// <summary>
    /// There is no None member here: Ok is 0, so a zero-initialized value reads as Ok, and every
    /// other member is a distinct nonzero code from 1 to 7.
    /// </summary>
    internal enum Type05BodyImpact : byte
    {
        Ok,
        BeforeFirstWake,
        Sender,
        Point,
        Distance,
        Hidden,
        Destroyed,
        Rate
    }

    /// <summary>
    /// Sleep is 0, so a body mode that was never assigned reads as Sleep rather than Destroyed.
    /// </summary>
    internal enum Type05BodyMode : byte
    {
        Sleep,
        Active,
        Resting,
        Shutdown,
        Destroyed
    }

    internal enum Type05CatchAction : byte
    {
        None,
        Throw,
        LowThrow,
        SlapLeft,
        SlapRight,
        Execute
    }

    internal enum Type05CatchEffect : byte
    {
        None,
        Control,
        Pickup,
        Launch,
        Damage,
        Release,
        Kill
    }

    internal enum Type05CatchStage : byte
    {
        None,
        Reserved,
        Held,
        Thrown
    }

    internal enum Type05CatchStatus : byte
    {
        None,
        Refused,
        Cancelled,
        Landed,
        KillRefused
    }

    /// <summary>
    /// Sight is 0 and therefore the default certainty; Sound is the highest value, 2.
    /// </summary>
    internal enum Type05Certainty : byte
    {
        Sight,
        Verify,
        Sound
    }

    /// <summary>
    /// Backed by int, not byte: 39 members numbered 0 (Sleep) to 38 (WakeReverse), in declaration
    /// order.
    /// </summary>
    internal enum Type05Clip
    {
        Sleep,
        Wake,
        Idle,
        Walk,
        WalkDeep1,
        WalkDeep2,
        WalkChase1,
        WalkChase2,
        WalkLeft,
        WalkRight,
        RotateLeft,
        RotateRight,
        Work1,
        Work2,
        Work3,
        HitBodyCenter,
        HitBodyLeft,
        HitBodyRight,
        HitHead,
        HitLeg,
        HitStumbleIdle,
        HitStumbleWalk,
        HitStumbleWalk1,
        HitStumbleWalk2,
        Shutdown,
        FallStart,
        FallEnd,
        ChaseStart1,
        ChaseStart2,
        GrabThrow,
        GrabLow,
        SlapLeft,
        SlapRight,
        Inspect1,
        Inspect2,
        Inspect3,
        KillGrab,
        Unweld,
        WakeReverse
    }

    internal enum Type05ClueOffer
    {
        Ignored,
        Started,
        Replaced
    }

    /// <summary>
    /// Its two members follow the same order as Type05PlacementRule (0 back to wall, 1 free
    /// standing), but no conversion between the two types is declared here.
    /// </summary>
    internal enum Type05CoreRole : byte
    {
        LargeFloorFixtureBackToWall,
        FreeStandingFloorProp
    }

    internal enum Type05CueGroup : byte
    {
        None,
        Personality,
        Scanner,
        Weld,
        PowerState,
        Choke
    }

    internal enum Type05CurveMode : byte
    {
        Linear,
        Cubic,
        Constant
    }

    internal enum Type05DirectorPhase
    {
        Build,
        Pressure,
        Release,
        Rest
    }

    internal enum Type05DirectorTrack
    {
        None,
        Created,
        Removed,
        Replaced
    }

    internal enum Type05DoorApply : byte
    {
        None,
        ApplyWeld,
        UpdateIntegrity,
        ReleaseWeld,
        ApplyCut,
        ReleaseAndApplyCut
    }

    internal enum Type05DoorCause : byte
    {
        None,
        Room,
        LockedRoute,
        WeldedRoute,
        ExpiredTrap
    }

    /// <summary>
    /// Each member is its own bit from 1 to 32, so effects combine with the | operator and six bits
    /// total at most 63, leaving the byte's top two bits unused. HasFlag(None) is always true, so
    /// test for None by comparing the whole value with 0.
    /// </summary>
    [Flags]
    internal enum Type05DoorEffect : byte
    {
        None = 0,
        CancelOperation = 1,
        ReleaseWelds = 2,
        ClearTrap = 4,
        ClearLedger = 8,
        ClearGrace = 16,
        EndWait = 32
    }

    /// <summary>
    /// This enum has no None member: Hurt is 0, so a default-initialized event reads as Hurt.
    /// </summary>
    internal enum Type05DoorEvent : byte
    {
        Hurt,
        Stun,
        Shutdown,
        Reboot,
        FinalDeath,
        Despawn,
        RoundEnd,
        LeafRemoved,
        SealingOff,
        DoorsOff,
        CatchBusy,
        Handover
    }

    internal enum Type05DoorMode : byte
    {
        None,
        Seal,
        Cut
    }

    internal enum Type05DoorStage : byte
    {
        None,
        Approach,
        Close,
        Position,
        Work,
        Retreat
    }

    internal enum Type05DoorStatus : byte
    {
        None,
        Welded,
        Cut
    }

    internal enum Type05DoorWaitStep : byte
    {
        Wait,
        Retry,
        Opened,
        Timeout
    }

    internal enum Type05EyeVisualMode : byte
    {
        Off,
        Dim,
        Bright
    }

    internal enum Type05FootSide : byte
    {
        None,
        Left,
        Right
    }

    /// <summary>
    /// There is no None member here either; Chase is 0 and Destroyed is 8.
    /// </summary>
    internal enum Type05HandoverKind : byte
    {
        Chase,
        SearchIntercept,
        Work,
        Proximity,
        Sound,
        HuntedSound,
        Ambush,
        Depleted,
        Destroyed
    }

    /// <summary>
    /// None is 0, followed by twelve veto reasons numbered 1 (FirstWake) to 12 (CurrentGone).
    /// </summary>
    internal enum Type05HandoverVeto : byte
    {
        None,
        FirstWake,
        RoundClosed,
        Dead,
        Stunned,
        Catch,
        Door,
        Scan,
        Phase,
        Sense,
        Settling,
        RetireSpot,
        CurrentGone
    }

    internal enum Type05HideKind : byte
    {
        Open,
        Covered,
        Corner,
        Under
    }

    internal enum Type05HitEvidence : byte
    {
        None,
        Seen,
        Heard
    }

    /// <summary>
    /// None is 0; the eight end reasons run from 1 (TargetLost) to 8 (LowGrabGaveUp).
    /// </summary>
    internal enum Type05HuntEnd : byte
    {
        None,
        TargetLost,
        TargetInvalid,
        NoRoute,
        ColdTrail,
        TrailTooLong,
        EndOfTrail,
        NoPoint,
        LowGrabGaveUp
    }

    /// <summary>
    /// Momentum is 0, so a hunt step that was never set reads as Momentum, not Ended.
    /// </summary>
    internal enum Type05HuntStep : byte
    {
        Momentum,
        Guard,
        Follow,
        Push,
        Ended
    }

    internal enum Type05InvestigateAction
    {
        Hold,
        Walk,
        Search
    }

    /// <summary>
    /// Flank is 0, so a zero-initialized Type05Lead has Kind Flank.
    /// </summary>
    internal enum Type05LeadKind : byte
    {
        Flank,
        Intercept,
        Branch,
        Prediction,
        HidingArea,
        PropCover,
        HidingSpot,
        Adjacent
    }

    /// <summary>
    /// None is 0, so a fresh Type05Lead starts with Reject None until something sets a reason.
    /// </summary>
    internal enum Type05LeadReject : byte
    {
        None,
        NoSnap,
        NoRoute,
        Duplicate,
        Origin,
        Penalty,
        Near,
        NoFit
    }

    /// <summary>
    /// Free is 0, so a zero-initialized Type05LeafRecord starts in the Free state.
    /// </summary>
    internal enum Type05LeafState : byte
    {
        Free,
        Pending,
        Playing
    }

    internal enum Type05LowBasis : byte
    {
        None,
        Live,
        Remembered
    }

    internal enum Type05LowMode : byte
    {
        None,
        Approach,
        Post
    }

    internal enum Type05LowSense : byte
    {
        None,
        Visible,
        Recent,
        Reach,
        Committed
    }

    internal enum Type05LowStep : byte
    {
        Walk,
        Wait,
        Failed,
        GaveUp
    }

    /// <summary>
    /// KeepOutOfRoll is 0 and is the default.
    /// </summary>
    internal enum Type05NoBodyRoll : byte
    {
        KeepOutOfRoll,
        RiseWhereSpawned
    }

    internal enum Type05NodeKind : byte
    {
        Mixer,
        Random,
        WavePlayer,
        Delay,
        Modulator,
        Enveloper,
        DistanceCrossFade
    }

    /// <summary>
    /// Footstep is 0, so a default noise source reads as Footstep.
    /// </summary>
    internal enum Type05NoiseSource : byte
    {
        Footstep,
        HardLanding,
        DroppedItem,
        ShovelHit,
        Shotgun,
        Explosion,
        Flashlight,
        Voice,
        Hit,
        BodyImpact
    }

    /// <summary>
    /// Thirteen phases numbered 0 (Dormant) to 12 (Welding); a default-initialized phase is
    /// Dormant.
    /// </summary>
    internal enum Type05Phase : byte
    {
        Dormant,
        Waking,
        Idle,
        Walking,
        Turning,
        Working,
        Hurt,
        Shutdown,
        Dying,
        Dead,
        Attacking,
        Inspecting,
        Welding
    }

    internal enum Type05PlacementRule : byte
    {
        BackToWall,
        FreeStanding
    }

    internal enum Type05RangeKind
    {
        Sound,
        Voice,
        Gunfire
    }

    /// <summary>
    /// Low 0, Medium 1, High 2, so comparing values numerically follows the order of risk.
    /// </summary>
    internal enum Type05RiskBand : byte
    {
        Low,
        Medium,
        High
    }

    internal enum Type05ScanMode : byte
    {
        None,
        Verify,
        Search
    }

    internal enum Type05SearchSource : byte
    {
        Real,
        Hint,
        ColdTrail
    }

    internal enum Type05SearchStage : byte
    {
        Listen,
        Travel,
        Clear,
        Inspect,
        Ranked
    }
}
