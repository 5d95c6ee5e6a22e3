namespace BrataVex
{
    /// <summary>Sight and hearing settings. Ranges are in metres, the beam width in degrees.</summary>
    internal struct Type05SensesSettings
    {
        public float SightRange;
        public bool SightLight;
        public float LampRange;
        public float LampBeamWidth;
        public float HearingRange;
        public float VoiceHearingRange;
        public float GunfireHearingRange;
        public bool SoundClues;
        public bool ExtraNoises;
    }
}
