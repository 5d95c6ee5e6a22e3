/*
 * Binds every Type-05 setting to a BepInEx ConfigFile in the constructor and exposes each as a
 * get-only ConfigEntry property that other code reads. Before any entry is bound, the file's
 * section names are migrated; then all binds run inside one ConfigPersistence binding scope, which
 * is disposed as the constructor ends. Ranged binds attach an AcceptableValueRange, so BepInEx
 * clamps a value outside the range. The sight and hearing entries are private and reach other code
 * only through Senses, which copies their current values into a new settings value on each read.
 */
using System;
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace BrataVex
{
    /// <summary>The plug-in's config entries, bound to the BepInEx config file.</summary>
    internal sealed class Type05Config
    {
        // Section names are the targets of ConfigSectionNameMigration, so an old numbered file
        // keeps its values.
        private const string General = "General";
        /// <summary>
        /// Each constant is a section heading in the file; the property groups further down do not
        /// follow them, so an entry's section is the one named in its Bind call, not the comment
        /// heading above its property.
        /// </summary>
        private const string Spawning = "Spawning";
        private const string CoreStats = "Core Stats";
        private const string Detection = "Detection";
        private const string Pacing = "Encounter Pacing";
        private const string Rules = "Encounter Rules";
        private const string Movement = "Movement";
        private const string Combat = "Combat";
        private const string Abilities = "Abilities";
        private const string Presentation = "Presentation";
        private const string Audio = "Audio";
        private const string Diagnostics = "Diagnostics";

        /// <summary>
        /// Kept so both Bind overloads can reach the file; it is assigned before migration and
        /// binding because every Bind call goes through it.
        /// </summary>
        private readonly ConfigFile _config;
        /// <summary>
        /// Sight and hearing entries are private; other code sees their values only bundled
        /// together in Senses.
        /// </summary>
        private readonly ConfigEntry<float> _sightRange;
        private readonly ConfigEntry<bool> _sightLight;
        private readonly ConfigEntry<float> _lampRange;
        private readonly ConfigEntry<float> _lampBeamWidth;
        private readonly ConfigEntry<float> _hearingRange;
        private readonly ConfigEntry<float> _voiceHearingRange;
        private readonly ConfigEntry<float> _gunfireHearingRange;
        private readonly ConfigEntry<bool> _soundClues;
        private readonly ConfigEntry<bool> _extraNoises;

        public Type05Config(ConfigFile config)
        {
            _config = config;
            // Runs before any Bind, so each entry bound below looks up its key under the current
            // section name and finds the value an older file already held, instead of being
            // created afresh with its default.
            ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, Plugin.EnemyName);
            // Every Bind sits inside this using block, so the scope from BeginBinding stays open
            // until the last entry, DebugLogging, is bound, and is disposed even if a bind throws.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, Plugin.EnemyName))
            {
                // Uses the unranged overload, as every bool entry here does, so no
                // AcceptableValueRange is attached.
                Enabled = Bind(General, "Enabled", true, "Spawn Type-05. Off keeps it registered with spawn weight 0.");

                // The upper bound is SpawnWeightTable.MaximumMultiplier, so changing that constant
                // changes what this entry accepts; anything below 0 is clamped to 0.
                SpawnWeightMultiplier = Bind(Spawning, "SpawnWeightMultiplier", 1f,
                    "Multiplies the per-moon, per-interior spawn weight.", 0f, SpawnWeightTable.MaximumMultiplier);
                // A free string with no range, so any text is stored as written; the default is an
                // empty string.
                MoonWeightOverrides = Bind(Spawning, "MoonWeightOverrides", "",
                    "Moon weights (0-100) replacing the table, e.g. \"Vow:30; lethal_company:titan=0\".");
                PowerLevel = Bind(Spawning, "PowerLevel", 3f, "Power level counted against the moon's enemy power.", 1f, 10f);
                // The three body counts share Type05DormantTuning's MinBodies and MaxBodies as
                // their range and take their defaults from the same class.
                BodiesLowRisk = Bind(Spawning, "BodiesLowRisk", Type05DormantTuning.DefaultBodiesLowRisk,
                    "Dormant bodies placed on a low-risk moon (below B).", Type05DormantTuning.MinBodies, Type05DormantTuning.MaxBodies);
                BodiesMediumRisk = Bind(Spawning, "BodiesMediumRisk", Type05DormantTuning.DefaultBodiesMediumRisk,
                    "Dormant bodies placed on a B moon.", Type05DormantTuning.MinBodies, Type05DormantTuning.MaxBodies);
                BodiesHighRisk = Bind(Spawning, "BodiesHighRisk", Type05DormantTuning.DefaultBodiesHighRisk,
                    "Dormant bodies placed on an A or S moon.", Type05DormantTuning.MinBodies, Type05DormantTuning.MaxBodies);
                // Each wake delay is checked only against the shared floor and ceiling, never
                // against the other, so the file alone decides which of the two is larger.
                WakeDelayMinMinutes = Bind(Spawning, "WakeDelayMinMinutes", Type05DormantTuning.DefaultWakeDelayMinMinutes,
                    "Fewest minutes after landing before a body may wake.",
                    Type05DormantTuning.WakeDelayFloorMinutes, Type05DormantTuning.WakeDelayCeilingMinutes);
                WakeDelayMaxMinutes = Bind(Spawning, "WakeDelayMaxMinutes", Type05DormantTuning.DefaultWakeDelayMaxMinutes,
                    "Most minutes after landing before a body may wake.",
                    Type05DormantTuning.WakeDelayFloorMinutes, Type05DormantTuning.WakeDelayCeilingMinutes);
                // An enum entry; BepInEx writes it to the file by name, so the file shows
                // KeepOutOfRoll or RiseWhereSpawned rather than a number.
                NoBodyRoll = Bind(Spawning, "NoBodyRoll", Type05NoBodyRoll.KeepOutOfRoll,
                    "A spawn with no dormant body left: KeepOutOfRoll spawns nothing, RiseWhereSpawned rises at the vent.");

                // Both health pools have a floor of 1, so neither can be set to start at 0.
                PlateHealth = Bind(CoreStats, "PlateHealth", 6f, "Chest plate health.", 1f, 100f);
                ReactorHealth = Bind(CoreStats, "ReactorHealth", 10f, "Reactor health; at 0 the robot shuts down.", 1f, 200f);
                // The range stops at 0.9, so the share taken off cannot be set to the whole of a
                // hit's force.
                Armour = Bind(CoreStats, "Armour", 0.5f, "Share of a hit's force the armour takes off.", 0f, 0.9f);
                Destructible = Bind(CoreStats, "Destructible", false, "A depleted reactor kills the robot instead of shutting it down.");
                RecoverySeconds = Bind(CoreStats, "RecoverySeconds", 30f, "Seconds from shutdown to reboot.", 5f, 300f);
                // May be 0, unlike RecoverySeconds, whose floor is 5.
                CorpseLifetimeSeconds = Bind(CoreStats, "CorpseLifetimeSeconds", 120f, "Seconds a destroyed robot's corpse stays.", 0f, 600f);

                // Walk and hunt speed share Type05HuntTuning's speed limits, but only hunt speed
                // takes its default from there; the walk default of 1.25 is written here.
                WalkSpeed = Bind(Movement, "WalkSpeed", 1.25f, "Patrol walk speed, m/s.",
                    Type05HuntTuning.MinHuntSpeed, Type05HuntTuning.MaxHuntSpeed);
                HuntSpeed = Bind(Movement, "HuntSpeed", Type05HuntTuning.DefaultHuntSpeed, "Hunt walk speed, m/s.",
                    Type05HuntTuning.MinHuntSpeed, Type05HuntTuning.MaxHuntSpeed);
                MovementVariants = Bind(Movement, "MovementVariants", true, "Vary walk and hurt animations.");
                // Chase momentum and burst factor take default, minimum and maximum from
                // Type05HuntTuning, so all three change with that class.
                ChaseMomentumSeconds = Bind(Movement, "ChaseMomentumSeconds", Type05HuntTuning.DefaultChaseMomentumSeconds,
                    "Seconds the chase carries on after losing sight.",
                    Type05HuntTuning.MinChaseMomentumSeconds, Type05HuntTuning.MaxChaseMomentumSeconds);
                ChaseBurstFactor = Bind(Movement, "ChaseBurstFactor", Type05HuntTuning.DefaultChaseBurstFactor,
                    "Hunt speed factor during a burst.", Type05HuntTuning.MinChaseBurstFactor, Type05HuntTuning.MaxChaseBurstFactor);
                // The burst lengths and the cooldown have a floor of 0 here, while only their
                // defaults and maxima come from Type05HuntTuning.
                FirstSpotBurstSeconds = Bind(Movement, "FirstSpotBurstSeconds", Type05HuntTuning.DefaultFirstSpotBurstSeconds,
                    "Burst length on first spotting a player.", 0f, Type05HuntTuning.MaxFirstSpotBurstSeconds);
                FirstSpotBurstCooldownSeconds = Bind(Movement, "FirstSpotBurstCooldownSeconds",
                    Type05HuntTuning.DefaultFirstSpotBurstCooldownSeconds, "Seconds before another first-spot burst.",
                    0f, Type05HuntTuning.MaxFirstSpotBurstCooldownSeconds);
                PostGrabBurstSeconds = Bind(Movement, "PostGrabBurstSeconds", Type05HuntTuning.DefaultPostGrabBurstSeconds,
                    "Burst length after a grab the victim survives.", 0f, Type05HuntTuning.MaxPostGrabBurstSeconds);

                // Every Detection entry but Scan goes to a private field that Senses reads.
                _sightRange = Bind(Detection, "SightRange", 30f, "Sight range, m.", 5f, 100f);
                _sightLight = Bind(Detection, "SightLight", true, "Darkness hides players; light and the head lamp reveal them.");
                _lampRange = Bind(Detection, "LampRange", 15f, "Head lamp range, m.", 0f, 50f);
                _lampBeamWidth = Bind(Detection, "LampBeamWidth", 60f, "Head lamp beam width, degrees.", 10f, 120f);
                _hearingRange = Bind(Detection, "HearingRange", 20f, "Hearing range for a full-loudness noise, m.", 0f, 60f);
                // Voice, gunfire and general hearing all accept 0 as their lowest value.
                _voiceHearingRange = Bind(Detection, "VoiceHearingRange", 12f, "Voice hearing range, m; 0 turns it off.", 0f, 40f);
                _gunfireHearingRange = Bind(Detection, "GunfireHearingRange", 50f, "Gunfire hearing range, m.", 0f, 150f);
                _soundClues = Bind(Detection, "SoundClues", true, "A heard noise is placed less exactly the farther it is.");
                _extraNoises = Bind(Detection, "ExtraNoises", true, "Also hear hard landings, dropped items and flashlight clicks.");
                // Bound under Detection, yet public and left out of Senses, so code reads it
                // directly.
                Scan = Bind(Detection, "Scan", true, "Scan with the head light to verify a glimpse.");

                SearchSeconds = Bind(Pacing, "SearchSeconds", Type05HuntTuning.DefaultSearchSeconds, "Seconds a search lasts.",
                    Type05HuntTuning.MinSearchSeconds, Type05HuntTuning.MaxSearchSeconds);
                DirectorEnabled = Bind(Pacing, "DirectorEnabled", true, "Steer the robot toward players between hunts.");
                // The int literals make T int, so the range becomes AcceptableValueRange<int> and
                // the entry stores whole numbers; writing 3f here would bind a float entry
                // instead.
                DirectorStrength = Bind(Pacing, "DirectorStrength", 3, "Director pressure, 1 light to 5 relentless.", 1, 5);
                DirectorIntervalSeconds = Bind(Pacing, "DirectorIntervalSeconds", 45f, "Seconds between director hints.", 10f, 300f);
                DirectorRadius = Bind(Pacing, "DirectorRadius", 15f, "Radius of a hinted zone around a player, m.", 5f, 40f);
                DirectorReliefSeconds = Bind(Pacing, "DirectorReliefSeconds", 20f, "Rest after a long pursuit, s.", 0f, 120f);
                AdaptivePressure = Bind(Pacing, "AdaptivePressure", true, "Press harder on players who escape often.");
                ColdTrails = Bind(Pacing, "ColdTrails", true, "Revisit places players were last seen.");
                // Bound under Encounter Pacing while its property is listed with the handover
                // entries; default, minimum and maximum all come from Type05HandoverTuning.
                TransferDelay = Bind(Pacing, "TransferDelay", Type05HandoverTuning.TransferDelayDefault,
                    "Seconds of chase before the mind may move to another body.",
                    Type05HandoverTuning.TransferDelayMin, Type05HandoverTuning.TransferDelayMax);

                FatalAttacks = Bind(Rules, "FatalAttacks", true, "Attacks may kill.");
                KillOnFirstGrab = Bind(Rules, "KillOnFirstGrab", false, "The first grab may already execute.");
                ExecutionAfterThrow = Bind(Rules, "ExecutionAfterThrow", true, "A player who survived a throw may be executed.");
                // A whole percent, not a fraction: the default 40 means forty percent of health.
                ExecutionHealthPercent = Bind(Rules, "ExecutionHealthPercent", 40, "Health at or below which a grab executes, %.", 0, 100);
                ContextualAttacks = Bind(Rules, "ContextualAttacks", true, "Pick the attack from the victim's stance and cover.");

                // Damages are int entries from 0 to 100, while the slow times and throw figures
                // below are floats.
                ThrowDamage = Bind(Combat, "ThrowDamage", 30, "Damage of a throw.", 0, 100);
                SlapDamage = Bind(Combat, "SlapDamage", 20, "Damage of a slap.", 0, 100);
                ThrowSlowSeconds = Bind(Combat, "ThrowSlowSeconds", 2f, "Seconds a thrown player is slowed.", 0f, 10f);
                SlapSlowSeconds = Bind(Combat, "SlapSlowSeconds", 1f, "Seconds a slapped player is slowed.", 0f, 10f);
                ThrowDistance = Bind(Combat, "ThrowDistance", 6f, "Throw distance, m.", 1f, 20f);
                ThrowSpeed = Bind(Combat, "ThrowSpeed", 12f, "Throw launch speed, m/s.", 1f, 40f);
                ThrowLift = Bind(Combat, "ThrowLift", 1.5f, "Throw lift, m.", 0f, 5f);
                ThrowTurnSpeed = Bind(Combat, "ThrowTurnSpeed", 180f, "Turn speed while aiming a throw, degrees/s.", 30f, 720f);
                LowGrab = Bind(Combat, "LowGrab", true, "Reach for players hiding low.");
                LowGrabWatchSeconds = Bind(Combat, "LowGrabWatchSeconds", 4f, "Seconds it watches a low hiding spot first.", 0f, 20f);

                DoorInteraction = Bind(Abilities, "DoorInteraction", true, "Cut through locked and welded doors.");
                DoorSealing = Bind(Abilities, "DoorSealing", true, "Weld doors shut behind players.");
                DoorWorkSeconds = Bind(Abilities, "DoorWorkSeconds", Type05DoorTuning.WorkSecondsDefault, "Seconds to weld or cut a door.",
                    Type05DoorTuning.WorkSecondsMin, Type05DoorTuning.WorkSecondsMax);
                // By the description, the number of presses follows from this value divided by 25;
                // for example, an integrity of 100 would take four presses.
                WeldIntegrity = Bind(Abilities, "WeldIntegrity", Type05DoorTuning.WeldIntegrityDefault,
                    "Weld strength; each press takes 25.", Type05DoorTuning.WeldIntegrityMin, Type05DoorTuning.WeldIntegrityMax);
                SearchTactics = Bind(Abilities, "SearchTactics", true, "Search with memory, predictions and pressure.");
                SearchLidar = Bind(Abilities, "SearchLidar", true, "Scan rooms while searching.");
                InvestigationMemory = Bind(Abilities, "InvestigationMemory", true, "Remember inspected places.");
                PredictiveSearch = Bind(Abilities, "PredictiveSearch", true, "Search where a player was heading.");
                HidingMemory = Bind(Abilities, "HidingMemory", true, "Remember where players hid.");
                SearchMemory = Bind(Abilities, "SearchMemory", true, "Carry search leads between searches.");
                Personality = Bind(Abilities, "Personality", true, "Each robot learns and reacts to players.");
                PersonalityLearning = Bind(Abilities, "PersonalityLearning", true, "Learn players' escapes.");
                PersonalityRecognition = Bind(Abilities, "PersonalityRecognition", true, "Recognise players seen before.");
                PersonalityDamage = Bind(Abilities, "PersonalityDamage", true, "Damage makes it more aggressive.");
                // Bound without a range, so only its default comes from Type05HuntTuning; the
                // listen seconds below take their limits from there too.
                PersonalityListening = Bind(Abilities, "PersonalityListening", Type05HuntTuning.DefaultPersonalityListening,
                    "Stop and listen after losing a player.");
                PersonalityListenSeconds = Bind(Abilities, "PersonalityListenSeconds", Type05HuntTuning.DefaultPersonalityListenSeconds,
                    "Seconds it listens.", Type05HuntTuning.MinPersonalityListenSeconds, Type05HuntTuning.MaxPersonalityListenSeconds);
                TakeoverDistance = Bind(Abilities, "TakeoverDistance", Type05HandoverTuning.TakeoverDefault,
                    "Distance within which another body may take over, m.",
                    Type05HandoverTuning.TakeoverMin, Type05HandoverTuning.TakeoverMax);
                ProximityWake = Bind(Abilities, "ProximityWake", Type05HandoverTuning.ProximityWakeDefault,
                    "A player this close wakes a body, m.", Type05HandoverTuning.ProximityWakeMin, Type05HandoverTuning.ProximityWakeMax);
                Ambush = Bind(Abilities, "Ambush", Type05HandoverTuning.AmbushDefault, "Move to a body ahead of a fleeing player.");

                HeadLook = Bind(Presentation, "HeadLook", true, "Turn the head toward what it watches.");
                PursuitLook = Bind(Presentation, "PursuitLook", Type05HuntTuning.DefaultPursuitLook, "Keep the head on the hunted player.");
                HurtAnimations = Bind(Presentation, "HurtAnimations", true, "Play hurt and stumble animations.");
                ElectricalFault = Bind(Presentation, "ElectricalFault", true, "Spark and flicker when damaged.");
                PlateDebris = Bind(Presentation, "PlateDebris", true, "Drop the chest plate as debris.");
                // The two scan brightness entries share a range of 0.1 to 5, so the scan light
                // cannot be set fully dark.
                HuntScanBrightness = Bind(Presentation, "HuntScanBrightness", 2f, "Scan light brightness while hunting.", 0.1f, 5f);
                SearchScanBrightness = Bind(Presentation, "SearchScanBrightness", 2f, "Scan light brightness while searching.", 0.1f, 5f);

                // Default and limits come from Type05DoorTuning, as do those of DoorWorkSeconds
                // and WeldIntegrity.
                DoorStrikeVolume = Bind(Audio, "DoorStrikeVolume", Type05DoorTuning.StrikeVolumeDefault, "Volume of door strikes.",
                    Type05DoorTuning.StrikeVolumeMin, Type05DoorTuning.StrikeVolumeMax);

                DebugLogging = Bind(Diagnostics, "DebugLogging", false, "Write detailed behaviour logs.");
            }
        }

        // Spawning
        public ConfigEntry<bool> Enabled { get; }
        /// <summary>
        /// Each property is get-only and set once in the constructor, so the entry objects stay
        /// fixed for this instance while their Value follows the file.
        /// </summary>
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        public ConfigEntry<string> MoonWeightOverrides { get; }
        public ConfigEntry<float> PowerLevel { get; }
        public ConfigEntry<int> BodiesLowRisk { get; }
        public ConfigEntry<int> BodiesMediumRisk { get; }
        public ConfigEntry<int> BodiesHighRisk { get; }
        public ConfigEntry<float> WakeDelayMinMinutes { get; }
        public ConfigEntry<float> WakeDelayMaxMinutes { get; }
        public ConfigEntry<Type05NoBodyRoll> NoBodyRoll { get; }

        // Movement
        public ConfigEntry<float> WalkSpeed { get; }
        public ConfigEntry<float> HuntSpeed { get; }
        /// <summary>
        /// HeadLook and PursuitLook are bound under Presentation in the file although listed with
        /// movement here.
        /// </summary>
        public ConfigEntry<bool> HeadLook { get; }
        public ConfigEntry<bool> PursuitLook { get; }
        public ConfigEntry<bool> MovementVariants { get; }

        // Hunt
        public ConfigEntry<float> ChaseMomentumSeconds { get; }
        public ConfigEntry<float> ChaseBurstFactor { get; }
        public ConfigEntry<float> FirstSpotBurstSeconds { get; }
        public ConfigEntry<float> FirstSpotBurstCooldownSeconds { get; }
        public ConfigEntry<float> PostGrabBurstSeconds { get; }
        /// <summary>
        /// Scan and HuntScanBrightness are listed under the hunt but are bound under Detection and
        /// Presentation.
        /// </summary>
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
        /// <summary>
        /// An int entry limited to 1 through 5.
        /// </summary>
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
        /// <summary>
        /// An int entry, unlike the float DoorWorkSeconds beside it.
        /// </summary>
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
        /// <summary>
        /// Bound under Encounter Pacing in the file although listed with the handover entries.
        /// </summary>
        public ConfigEntry<float> TransferDelay { get; }
        public ConfigEntry<float> ProximityWake { get; }
        public ConfigEntry<bool> Ambush { get; }

        // Diagnostics
        public ConfigEntry<bool> DebugLogging { get; }

        /// <summary>The sight and hearing settings, read afresh from the entries on every call.</summary>
        public Type05SensesSettings Senses => new Type05SensesSettings
        {
            SightRange = _sightRange.Value,
            SightLight = _sightLight.Value,
            LampRange = _lampRange.Value,
            LampBeamWidth = _lampBeamWidth.Value,
            HearingRange = _hearingRange.Value,
            VoiceHearingRange = _voiceHearingRange.Value,
            GunfireHearingRange = _gunfireHearingRange.Value,
            SoundClues = _soundClues.Value,
            ExtraNoises = _extraNoises.Value,
        };

        /// <summary>
        /// Passes the description string straight to ConfigFile.Bind, so the entry accepts any
        /// value of its type.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description) =>
            _config.Bind(section, key, value, description);

        /// <summary>
        /// T must be IComparable because AcceptableValueRange compares values against min and max;
        /// that range also rejects a min not below max, so each constant pair passed in, such as
        /// MinBodies and MaxBodies, must stay in order or the bind throws.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, T min, T max)
            where T : IComparable =>
            _config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));
    }
}
