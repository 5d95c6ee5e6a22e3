/*
 * Static classes of numeric settings for Type-05 blood prints, door welding, dormant bodies,
 * handover between bodies and hunting. Each value is const, so the compiler copies it into the
 * code that uses it, and changing one means rebuilding that code. Wherever a Default has Min and
 * Max, or Floor and Ceiling, siblings, the default lies inside that range. The constants
 * themselves clamp nothing.
 */
namespace BrataVex
{
    internal static class Type05BloodTuning
    {
        /// <summary>
        /// MaxLevel is a byte constant, while the other counts in this class are int.
        /// </summary>
        public const byte MaxLevel = 3;
        public const int PrintsPerKill = 8;
        /// <summary>
        /// CoatFadeSeconds and DripSeconds are doubles, while the print and drop durations below
        /// are floats.
        /// </summary>
        public const double CoatFadeSeconds = 2;
        public const double DripSeconds = 12;
        /// <summary>
        /// The drip interval goes from 0.14 at Start up to 0.58 at End, so End is roughly four
        /// times Start.
        /// </summary>
        public const float DripIntervalStart = 0.14f;
        public const float DripIntervalEnd = 0.58f;
        /// <summary>
        /// PrintFadeSeconds, 10, is shorter than PrintLifetime, 45.
        /// </summary>
        public const float PrintLifetime = 45f;
        public const float PrintFadeSeconds = 10f;
        public const float PrintSpacing = 0.1524f;
        public const float PrintWidth = 0.304292f;
        public const float PrintLift = 0.003048f;
        public const float FloorMinNormalY = 0.65f;
        /// <summary>
        /// PrintPoolSize is 32, which is four times PrintsPerKill (8).
        /// </summary>
        public const int PrintPoolSize = 32;
        public const int PrintFrames = 4;
        public const float PrintStrengthExponent = 0.7f;
        /// <summary>
        /// Pressure ranges from 0.75 up to 1.
        /// </summary>
        public const float PressureMin = 0.75f;
        public const float PressureMax = 1f;
        public const float PrintFadeInterval = 0.125f;
        public const float FootForward = 0.0938276f;
        public const float FootLateral = 0.009652f;
        public const float ProbeAboveFoot = 0.254f;
        public const float ProbeAboveRoot = 0.508f;
        public const float ProbeBelowRoot = 0.6096f;
        public const float DropLifetime = 1.45f;
        /// <summary>
        /// DropStartSize, 0.01397, is about twice DropEndSize, 0.007112.
        /// </summary>
        public const float DropStartSize = 0.01397f;
        public const float DropEndSize = 0.007112f;
        public const float DropGravity = 15.24f;
        public const float DropFallSpeed = 0.4064f;
        public const float DropInheritVelocity = 0.65f;
    }

    internal static class Type05DoorTuning
    {
        public const double SealSightMaxAge = 20;
        /// <summary>
        /// SealBreakGrace, 30, is longer than SealSightMaxAge, 20.
        /// </summary>
        public const double SealBreakGrace = 30;
        public const float SealRadius = 8.89f;
        public const int SealCandidates = 2;
        public const double SealCheckInterval = 0.3;
        public const float ObservationPlaneMin = 1.143f;
        public const float RobotPlaneMin = 1.016f;
        public const float EntryClearance = 0.0508f;
        /// <summary>
        /// RefusalBlock, 4, is much shorter than RefusalReset, 20.
        /// </summary>
        public const float RefusalCell = 0.8128f;
        public const double RefusalReset = 20;
        public const double RefusalBlock = 4;
        /// <summary>
        /// Sealing allows 3 retry attempts, with SealRetryBackoff at 1.
        /// </summary>
        public const double SealRetryBackoff = 1;
        public const int SealRetryAttempts = 3;
        public const float StandDistance = 0.6096f;
        /// <summary>
        /// The per-stage limits range from CloseLimit 7 up to ApproachLimit 12, with
        /// CloseSettleLimit 2 shorter than CloseLimit.
        /// </summary>
        public const double ApproachLimit = 12;
        public const double CloseLimit = 7;
        public const double CloseSettleLimit = 2;
        public const double LeafGoneHold = 2.5;
        public const double PositionLimit = 8;
        public const double WorkMargin = 1;
        /// <summary>
        /// RetreatPreferred, 1.0668, is larger than RetreatFallback, 0.762.
        /// </summary>
        public const float RetreatPreferred = 1.0668f;
        public const float RetreatFallback = 0.762f;
        public const double RetreatLimit = 8;
        /// <summary>
        /// The default work time, 10.666667, lies between WorkSecondsMin 8 and WorkSecondsMax 30.
        /// UnweldNativeSeconds, 5.3333335, is half of that default.
        /// </summary>
        public const float WorkSecondsDefault = 10.666667f;
        public const float WorkSecondsMin = 8f;
        public const float WorkSecondsMax = 30f;
        public const float UnweldNativeSeconds = 5.3333335f;
        public const double CueLead = 7.83;
        /// <summary>
        /// The default integrity of 200 lies between 25 and 1000. It is eight times PressDamage 25,
        /// and PressDamage equals WeldIntegrityMin.
        /// </summary>
        public const int WeldIntegrityDefault = 200;
        public const int WeldIntegrityMin = 25;
        public const int WeldIntegrityMax = 1000;
        public const int PressDamage = 25;
        public const double PressCooldown = 0.28;
        public const float PressReach = 2.159f;
        /// <summary>
        /// Strike volume runs from 0 to 1, and its default sits at the top of that range.
        /// </summary>
        public const float StrikeVolumeDefault = 1f;
        public const float StrikeVolumeMin = 0f;
        public const float StrikeVolumeMax = 1f;
        /// <summary>
        /// TrapSightRefresh, 8, is much shorter than TrapHold, 45.
        /// </summary>
        public const double TrapHold = 45;
        public const double TrapSightRefresh = 8;
        public const double DoorWaitLimit = 6;
        public const double DoorRetryInterval = 0.8;
        public const double DoorMotionQuiet = 0.7;
        public const double SearchPauseExtra = 8;
        public const float RouteDoorReach = 3.048f;
        /// <summary>
        /// The vertical doorway tolerance of 2 is looser than the horizontal one of 1.25.
        /// </summary>
        public const float DoorwayMatchHorizontal = 1.25f;
        public const float DoorwayMatchVertical = 2f;
    }

    internal static class Type05DormantTuning
    {
        /// <summary>
        /// The defaults rise from 2 through 3 to 4 with the risk level, and all of them stay within
        /// MinBodies 1 and MaxBodies 8.
        /// </summary>
        public const int DefaultBodiesLowRisk = 2;
        public const int DefaultBodiesMediumRisk = 3;
        public const int DefaultBodiesHighRisk = 4;
        public const int MinBodies = 1;
        public const int MaxBodies = 8;
        /// <summary>
        /// These wake delays are in minutes, unlike the seconds used elsewhere. The default span of
        /// 2 to 4 lies inside the floor of 0 and the ceiling of 10.
        /// </summary>
        public const float DefaultWakeDelayMinMinutes = 2f;
        public const float DefaultWakeDelayMaxMinutes = 4f;
        public const float WakeDelayFloorMinutes = 0f;
        public const float WakeDelayCeilingMinutes = 10f;
    }

    internal static class Type05HandoverTuning
    {
        public const float TakeoverDefault = 10.24f;
        public const float TakeoverMin = 1.016f;
        public const float TakeoverMax = 101.6f;
        /// <summary>
        /// The transfer delay default equals its minimum, 3, so it can only be raised, up to 60.
        /// </summary>
        public const float TransferDelayDefault = 3f;
        public const float TransferDelayMin = 3f;
        public const float TransferDelayMax = 60f;
        public const float ProximityWakeDefault = 9.144f;
        public const float ProximityWakeMin = 1.016f;
        public const float ProximityWakeMax = 30.48f;
        /// <summary>
        /// AmbushDefault is the only bool constant in this class.
        /// </summary>
        public const bool AmbushDefault = true;
        public const double MinPursuit = 3;
        public const double CheckSeconds = 0.5;
        public const double EarlySearchWindow = 3;
        public const double ProximityTick = 0.2;
        public const double Dwell = 0.15;
        public const double TransferGap = 1.25;
        public const float Advantage = 0.65f;
        public const float HuntedNoiseScale = 1.4f;
        public const float NoticeClose = 3.048f;
        public const float NoticeSpeed = 1.524f;
        public const double WorkDelay = 0.5;
        public const double DepletionSettle = 0.5;
        public const float ChatterVolume = 0.65f;
        public const double ChatterFresh = 0.5;
        /// <summary>
        /// The player reach for impacts, 4, is twice the point reach, 2.
        /// </summary>
        public const float ImpactPointReach = 2f;
        public const float ImpactPlayerReach = 4f;
        public const double ImpactRelaySeconds = 0.25;
        public const float DoorPlanar = 2.159f;
        public const float DoorVertical = 2.54f;
        public const double AmbushMinSinceTransfer = 3;
        public const double AmbushObservationAge = 8;
        public const float AmbushMinSpeed = 0.508f;
        public const float AmbushLeadSeconds = 0.8f;
        public const float AmbushLeadCap = 3.556f;
        public const float AmbushRadius = 6.096f;
        public const float AmbushHeight = 2.032f;
        public const float AmbushAhead = 0.508f;
        public const int AmbushCandidates = 4;
        public const float AmbushSaving = 0.762f;
        /// <summary>
        /// AmbushCooldown, 12, is longer than AmbushWait, 10.
        /// </summary>
        public const double AmbushWait = 10;
        public const double AmbushCooldown = 12;
        public const float AmbushTurnDistance = 0.762f;
        public const float AmbushTurnYaw = 15f;
        public const float AmbushLookHeight = 1.2192f;
    }

    internal static class Type05HuntTuning
    {
        /// <summary>
        /// The default hunt speed of 2.5 lies between 0.254 and 12.7.
        /// </summary>
        public const float DefaultHuntSpeed = 2.5f;
        public const float MinHuntSpeed = 0.254f;
        public const float MaxHuntSpeed = 12.7f;
        public const float DefaultChaseMomentumSeconds = 0.8f;
        public const float MinChaseMomentumSeconds = 0f;
        public const float MaxChaseMomentumSeconds = 2f;
        public const float DefaultSearchSeconds = 35f;
        public const float MinSearchSeconds = 2f;
        public const float MaxSearchSeconds = 120f;
        public const bool DefaultScan = true;
        public const bool DefaultPursuitLook = true;
        public const bool DefaultPersonality = true;
        public const bool DefaultPersonalityListening = true;
        public const float DefaultPersonalityListenSeconds = 1.15f;
        public const float MinPersonalityListenSeconds = 0.3f;
        public const float MaxPersonalityListenSeconds = 2f;
        public const float ChaseFactor = 1.1f;
        public const float PursuitFactor = 1.5f;
        /// <summary>
        /// The chase burst factor defaults to 1.85, within 1 to 2.5. ChaseFactor 1.1 and
        /// PursuitFactor 1.5 have no range of their own.
        /// </summary>
        public const float DefaultChaseBurstFactor = 1.85f;
        public const float MinChaseBurstFactor = 1f;
        public const float MaxChaseBurstFactor = 2.5f;
        /// <summary>
        /// The burst seconds have only a Max here, with no Min: post-grab defaults to 5 of 15,
        /// first spot to 3 of 10, and the cooldown to 18 of 120.
        /// </summary>
        public const float DefaultPostGrabBurstSeconds = 5f;
        public const float MaxPostGrabBurstSeconds = 15f;
        public const float DefaultFirstSpotBurstSeconds = 3f;
        public const float MaxFirstSpotBurstSeconds = 10f;
        public const float DefaultFirstSpotBurstCooldownSeconds = 18f;
        public const float MaxFirstSpotBurstCooldownSeconds = 120f;
        /// <summary>
        /// If this is read as a cosine between unit vectors, -0.2 matches an angle of about 101.5
        /// degrees.
        /// </summary>
        public const float AimAwayDot = -0.2f;
        /// <summary>
        /// CatchResumeMetres, 1.15, is 0.05 larger than CatchStopMetres, 1.1.
        /// </summary>
        public const float CatchStopMetres = 1.1f;
        public const float CatchResumeMetres = 1.15f;
        public const float ReadyReachUnits = 45.275593f;
        /// <summary>
        /// The three time windows are ordered: LossGuard 0.5, then Fresh 8, then Longest 25.
        /// </summary>
        public const double LossGuardSeconds = 0.5;
        public const double FreshSeconds = 8;
        public const double LongestSeconds = 25;
        public const int TrailPoints = 12;
        public const float TrailReachUnits = 40f;
        public const float TrailReachHeightUnits = 50f;
        /// <summary>
        /// The push distances step down by 40: Long 140, Middle 100, Short 60.
        /// </summary>
        public const float PushLongUnits = 140f;
        public const float PushMiddleUnits = 100f;
        public const float PushShortUnits = 60f;
        public const double FlightWindowSeconds = 2;
        public const float FlightMinUnits = 24f;
        public const float FlightMinSpeedUnits = 40f;
        /// <summary>
        /// These are named after the radius, maxShift and maxRise parameters of
        /// IType05SearchWorld.Admit.
        /// </summary>
        public const float SnapRadiusUnits = 100f;
        public const float SnapShiftUnits = 80f;
        public const float SnapRiseUnits = 48f;
        public const double SoundAfterSightSeconds = 0.3;
        public const float TrailLookUnits = 120f;
        public const float TrailLookMinSpeedUnits = 5f;
        public const float RepathMoveUnits = 32f;
        /// <summary>
        /// RepathBaseSeconds 0.35 plus RepathSpanSeconds 0.65 adds up to 1.
        /// </summary>
        public const double RepathBaseSeconds = 0.35;
        public const double RepathSpanSeconds = 0.65;
        public const float RepathNearUnits = 1000f;
        public const float RepathFarSpanUnits = 2000f;
        public const float ChaseStartMaxSpeedUnits = 15f;
        public const double ChaseStartCooldownSeconds = 6;
        public const float ChaseStartSkipUnits = 65f;
        public const double ChaseStartMaxSeconds = 2;
        public const double RecentHuntSeconds = 5;
        public const float SearchArrivalUnits = 39.37008f;
        /// <summary>
        /// The clear step runs between a minimum of 2 and a maximum of 6.
        /// </summary>
        public const double ClearMinSeconds = 2;
        public const double ClearMaxSeconds = 6;
        public const float ClearLookUnits = 120f;
        public const double SpeedSettleSeconds = 1;
        public const double ObservationSeconds = 1;
        public const float ObservationMaxSpeedUnits = 600f;
    }
}
