using System;
using BepInEx.Configuration;

namespace BrataVex
{
    /// <summary>The plug-in's config entries, bound to the BepInEx config file.</summary>
    internal sealed class Type05Config
    {
        public Type05Config(ConfigFile config)
        {
            throw new NotImplementedException();
        }

        // Spawning
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        public ConfigEntry<string> MoonWeightOverrides { get; }
        public ConfigEntry<float> PowerLevel { get; }

        // Movement
        public ConfigEntry<float> WalkSpeed { get; }
        public ConfigEntry<float> HuntSpeed { get; }
        public ConfigEntry<bool> HeadLook { get; }
        public ConfigEntry<bool> PursuitLook { get; }
        public ConfigEntry<bool> MovementVariants { get; }

        // Hunt
        public ConfigEntry<float> ChaseMomentumSeconds { get; }
        public ConfigEntry<float> ChaseBurstFactor { get; }
        public ConfigEntry<float> FirstSpotBurstSeconds { get; }
        public ConfigEntry<float> FirstSpotBurstCooldownSeconds { get; }
        public ConfigEntry<float> PostGrabBurstSeconds { get; }
        public ConfigEntry<bool> Scan { get; }
        public ConfigEntry<float> HuntScanBrightness { get; }

        // Search
        public ConfigEntry<float> SearchSeconds { get; }
        public ConfigEntry<bool> SearchTactics { get; }
        public ConfigEntry<bool> SearchLidar { get; }
        public ConfigEntry<float> SearchScanBrightness { get; }
        public ConfigEntry<bool> InvestigationMemory { get; }
        public ConfigEntry<bool> PredictiveSearch { get; }
        public ConfigEntry<bool> HidingMemory { get; }
        public ConfigEntry<bool> SearchMemory { get; }

        // Personality
        public ConfigEntry<bool> Personality { get; }
        public ConfigEntry<bool> PersonalityLearning { get; }
        public ConfigEntry<bool> PersonalityRecognition { get; }
        public ConfigEntry<bool> PersonalityDamage { get; }
        public ConfigEntry<bool> PersonalityListening { get; }
        public ConfigEntry<float> PersonalityListenSeconds { get; }

        // Director
        public ConfigEntry<bool> DirectorEnabled { get; }
        public ConfigEntry<int> DirectorStrength { get; }
        public ConfigEntry<float> DirectorIntervalSeconds { get; }
        public ConfigEntry<float> DirectorRadius { get; }
        public ConfigEntry<float> DirectorReliefSeconds { get; }
        public ConfigEntry<bool> AdaptivePressure { get; }
        public ConfigEntry<bool> ColdTrails { get; }

        // Attacks
        public ConfigEntry<int> ThrowDamage { get; }
        public ConfigEntry<int> SlapDamage { get; }
        public ConfigEntry<float> ThrowSlowSeconds { get; }
        public ConfigEntry<float> SlapSlowSeconds { get; }
        public ConfigEntry<float> ThrowDistance { get; }
        public ConfigEntry<float> ThrowSpeed { get; }
        public ConfigEntry<float> ThrowLift { get; }
        public ConfigEntry<float> ThrowTurnSpeed { get; }
        public ConfigEntry<bool> FatalAttacks { get; }
        public ConfigEntry<bool> KillOnFirstGrab { get; }
        public ConfigEntry<bool> ExecutionAfterThrow { get; }
        public ConfigEntry<int> ExecutionHealthPercent { get; }
        public ConfigEntry<bool> ContextualAttacks { get; }
        public ConfigEntry<bool> LowGrab { get; }
        public ConfigEntry<float> LowGrabWatchSeconds { get; }

        // Doors
        public ConfigEntry<bool> DoorInteraction { get; }
        public ConfigEntry<bool> DoorSealing { get; }
        public ConfigEntry<float> DoorWorkSeconds { get; }
        public ConfigEntry<int> WeldIntegrity { get; }
        public ConfigEntry<float> DoorStrikeVolume { get; }

        // Damage
        public ConfigEntry<float> PlateHealth { get; }
        public ConfigEntry<float> ReactorHealth { get; }
        public ConfigEntry<float> Armour { get; }
        public ConfigEntry<bool> Destructible { get; }
        public ConfigEntry<float> RecoverySeconds { get; }
        public ConfigEntry<float> CorpseLifetimeSeconds { get; }
        public ConfigEntry<bool> HurtAnimations { get; }
        public ConfigEntry<bool> ElectricalFault { get; }
        public ConfigEntry<bool> PlateDebris { get; }

        // Handover
        public ConfigEntry<float> TakeoverDistance { get; }
        public ConfigEntry<float> TransferDelay { get; }
        public ConfigEntry<float> ProximityWake { get; }
        public ConfigEntry<bool> Ambush { get; }

        // Diagnostics
        public ConfigEntry<bool> DebugLogging { get; }

        /// <summary>The sight and hearing settings, read afresh from the entries on every call.</summary>
        public Type05SensesSettings Senses => throw new NotImplementedException();
    }
}
