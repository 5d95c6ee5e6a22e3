/*
 * Bundles one snapshot of robot and round state so that Type05HandoverRules.Veto can judge a
 * hand-over without Unity types. The constructor copies each argument into a readonly field. Veto
 * reads the flags in a fixed order and returns the first one that blocks, then checks Phase and
 * SensePhase against Kind.
 */
namespace BrataVex
{
    /// <summary>Everything Type05HandoverRules.Veto weighs for one hand-over of a given kind.</summary>
    internal readonly struct Type05HandoverInputs
    {
        public readonly Type05HandoverKind Kind;
        public readonly bool FirstWakeDone;
        public readonly bool RoundActive;
        public readonly bool Dead;
        public readonly bool Stunned;
        public readonly bool CatchBusy;
        public readonly bool DoorBusy;
        public readonly bool Scanning;
        /// <summary>
        /// Veto checks this last, only for voluntary kinds, after RetireSpotClear.
        /// </summary>
        public readonly bool BodyPresent;
        public readonly Type05Phase Phase;
        public readonly Type05SensePhase SensePhase;
        /// <summary>
        /// Veto compares ClipNow and DepletedAt only for the Depleted and Destroyed kinds,
        /// answering Settling until ClipNow minus DepletedAt reaches DepletionSettle.
        /// </summary>
        public readonly double ClipNow;
        public readonly double DepletedAt;
        /// <summary>Whether the spot the robot would retire at is free of doors and peers.</summary>
        public readonly bool RetireSpotClear;

        public Type05HandoverInputs(Type05HandoverKind kind, bool firstWakeDone, bool roundActive, bool dead,
            bool stunned, bool catchBusy, bool doorBusy, bool scanning, bool bodyPresent,
            Type05Phase phase, Type05SensePhase sensePhase, double clipNow, double depletedAt, bool retireSpotClear)
        {
            Kind = kind;
            FirstWakeDone = firstWakeDone;
            RoundActive = roundActive;
            Dead = dead;
            Stunned = stunned;
            CatchBusy = catchBusy;
            DoorBusy = doorBusy;
            Scanning = scanning;
            BodyPresent = bodyPresent;
            Phase = phase;
            SensePhase = sensePhase;
            ClipNow = clipNow;
            DepletedAt = depletedAt;
            RetireSpotClear = retireSpotClear;
        }
    }
}
