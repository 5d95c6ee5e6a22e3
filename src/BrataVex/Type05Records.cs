/*
 * Plain value structs that group state and input facts for Type-05 bodies, sound cue leaves, the
 * director, investigation, search leads, door pressing and sealing. None of them has methods. A
 * default instance has every bool false, every number zero and every shown enum at its zero
 * member. Because they are structs, assigning one or passing it by value copies it, so changes
 * made to a copy do not reach the stored record.
 */
namespace BrataVex
{
    internal struct Type05BodyRecord
    {
        public Type05BodyState Shown;
        public float Reactor;
        /// <summary>
        /// RecoverAt is a double time, unlike the float Reactor value beside it.
        /// </summary>
        public double RecoverAt;
        public bool Removed;
    }

    internal struct Type05CueLeafChoice
    {
        public ushort Path;
        public ushort File;
        public float Delay;
        public float Volume;
        public float Pitch;
    }

    internal struct Type05DirectorInput
    {
        /// <summary>
        /// Valid starts false in a default instance, so the other fields of an unfilled input read
        /// as zero and false.
        /// </summary>
        public bool Valid;
        public ulong ClientId;
        public float RobotDistance;
        public bool Engaged;
        public bool Visible;
    }

    internal struct Type05DirectorPursuit
    {
        public bool Pursuing;
        public double Rate;
        public int Slot;
        public ulong ClientId;
        public bool Available;
        public bool InvestigatingReal;
    }

    internal struct Type05InvestigateState
    {
        /// <summary>
        /// Every bool here, including Active and HasTurnTarget, starts false in a default value.
        /// </summary>
        public bool Active;
        public Type05Point Clue;
        public float Loudness;
        public double StopUntil;
        /// <summary>
        /// A Type05Point field has no null state, so HasTurnTarget is the only field that marks
        /// whether TurnTarget was set.
        /// </summary>
        public bool HasTurnTarget;
        public Type05Point TurnTarget;
    }

    internal struct Type05Lead
    {
        /// <summary>
        /// In a zero-initialized lead, Kind is Flank, Reject is None, Admitted is false and
        /// RouteChecked is false, with Score, Order, Rank and RouteLength all 0.
        /// </summary>
        public Type05LeadKind Kind;
        public Type05Point Point;
        public bool HasFocus;
        public Type05Point Focus;
        public bool HasHide;
        public Type05HideKind Hide;
        public float Score;
        public int Order;
        public int Rank;
        public bool Admitted;
        public Type05LeadReject Reject;
        public bool RouteChecked;
        public float RouteLength;
    }

    internal struct Type05LeafRecord
    {
        public ulong EventId;
        public int Cue;
        public Type05CueGroup Group;
        public ushort Path;
        public ushort File;
        /// <summary>
        /// CueStart and Due are double times. The record keeps both its own Volume and Pitch and
        /// the caller's values side by side.
        /// </summary>
        public double CueStart;
        public double Due;
        public float Volume;
        public float Pitch;
        public float CallerVolume;
        public float CallerPitch;
        public Type05LeafState State;
        public int Source;
    }

    internal struct Type05PressFacts
    {
        public bool WeldPresent;
        public bool WeldIdMatches;
        public bool RoundMatches;
        public bool SenderOwnsPlayer;
        public bool PlayerAlive;
        public bool Captive;
        public float ReachDistance;
        public bool LineClear;
    }

    internal struct Type05SealFacts
    {
        public bool DoorsOn;
        public bool SealingOn;
        public bool TacticsOn;
        public bool Operational;
        public bool OperationActive;
        public bool TrapActive;
        public bool CatchBusy;
        public Type05SensePhase Sense;
        public bool HasSighting;
        public bool SightingTargetValid;
        public double SightingAge;
    }

    internal struct Type05SearchInput
    {
        /// <summary>
        /// NoClient is ulong.MaxValue rather than 0, so client ID 0 stays distinct from this
        /// marker.
        /// </summary>
        public const ulong NoClient = ulong.MaxValue;
        public Type05Point Origin;
        public Type05Point Robot;
        public Type05Point Eye;
        /// <summary>
        /// Only the X and Z parts of the forward direction are stored; there is no Y component.
        /// </summary>
        public float ForwardX;
        public float ForwardZ;
        public double Now;
        public double SearchUntil;
        public float WalkSpeed;
        public float HuntSpeed;
        public ulong TargetClientId;
        public bool InvestigationMemory;
        public bool PredictiveSearch;
        public bool HidingMemory;
        public bool SearchMemory;
        public bool PersonalityLearning;
    }
}
