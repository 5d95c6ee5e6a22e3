namespace BrataVex
{
    /// <summary>
    /// The robot's replicated snapshot. It is a struct: reading it into a local copies every
    /// field, and a change only takes effect once it is written back through the network state.
    /// </summary>
    internal struct Type05State
    {
        /// <summary>
        /// Dormant on the Sleep clip, naming no body (BodyIndex -1), no target (TargetSlot -1), no
        /// catch victim and no clip to blend from.
        /// </summary>
        public static readonly Type05State Initial = new Type05State
        {
            BodyIndex = -1, TargetSlot = -1, CatchSlot = -1, BlendClip = -1
        };

        public Type05Phase Phase;
        /// <summary>A Type05Clip value, kept as an int so it indexes the per-clip tables.</summary>
        public int Clip;
        public double ClipStartTime;
        /// <summary>The clip shown when this one started (-1 for none), crossfaded out over BlendSeconds.</summary>
        public int BlendClip;
        /// <summary>BlendClip's time at ClipStartTime.</summary>
        public float BlendTime;
        public float BlendSeconds;

        public float WalkPhase;
        public double WalkAnchorTime;
        public float WalkRate;

        public float TurnYaw;
        public float TurnStep;

        public bool HasLookTarget;
        public float LookX;
        public float LookY;
        public float LookZ;

        public Type05SensePhase SensePhase;
        public int TargetSlot;
        public double VerifyStartTime;
        public double SearchScanStartTime;
        public byte ScanMovie;
        public float ScanBrightness;

        public bool HeadLampOn;
        public float HeadLampRange;
        public float HeadLampBeamWidth;

        public Type05CatchStage CatchStage;
        public int CatchSerial;
        public int CatchSlot;
        public ulong CatchClientId;

        public Type05DoorMode DoorOpMode;
        /// <summary>The door group's id; 0 is no door.</summary>
        public ulong DoorOpDoor;
        public int DoorOpEpoch;
        public double DoorOpStartTime;
        public float DoorOpDuration;

        public float PlateHealth;
        public float ReactorHealth;
        public bool ElectricalFault;
        public bool PlateDebris;

        public int BodyIndex;
        public int TransferGeneration;
        public float TransferX;
        public float TransferY;
        public float TransferZ;
        public float TransferYaw;

        public byte BloodLevel;
        /// <summary>0 or less when no kill is recorded.</summary>
        public double BloodKillAt;
    }
}
