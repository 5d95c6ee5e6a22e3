/*
 * Holds each creature's spawn weighting: an integer base weight per moon tier, a float multiplier
 * per interior kind, and two flags. A caller picks the base with GetMoonWeight, the interior with
 * ClassifyInterior and its multiplier with GetInteriorMultiplier, then combines them with a config
 * multiplier in Scale. For EyeMonster on Adamance in a mansion at config 1, that is 9 × 0.75 × 1 =
 * 6.75, which rounds to 7. Tables are built through the private constructor, as in the static
 * fields below.
 */
using System;

namespace ObnoTec.Shared;

internal readonly struct SpawnWeightTable
{
    /// <summary>
    /// Upper bound Scale clamps to: BeetleBull on AssuranceVow in any interior at config 5 gives 25
    /// × 1 × 5 = 125, returned as 100.
    /// </summary>
    internal const int MaximumWeight = 100;

    /// <summary>
    /// Scale clamps the config multiplier into [0, MaximumMultiplier], so a config of 10 acts as 5.
    /// </summary>
    internal const float MaximumMultiplier = 5f;

    internal enum MoonTier
    {
        /// <summary>
        /// Default is the first member, so a default MoonTier value reads DefaultWeight in
        /// GetMoonWeight.
        /// </summary>
        Default,
        Disabled,
        Experimentation,
        AssuranceVow,
        OffenseMarchEmbrion,
        Adamance,
        RendDine,
        TitanArtificeLiquidation,
        Paid,
    }

    internal static readonly SpawnWeightTable EyeMonster = new(
        defaultWeight: 5, experimentation: 3, assuranceVow: 5, offenseMarchEmbrion: 7,
        adamance: 9, rendDine: 11, titanArtificeLiquidation: 13, paid: 10,
        facility: 1f, mansion: 0.75f, mineshaft: 0.75f, other: 0.75f,
        mansionFirst: false, broadInteriorTags: true);

    internal static readonly SpawnWeightTable SimonSays = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1.25f, mansion: 1f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: false, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Hushdoll = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1f, mansion: 1.25f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Warden = new(
        defaultWeight: 6, experimentation: 4, assuranceVow: 6, offenseMarchEmbrion: 8,
        adamance: 10, rendDine: 11, titanArtificeLiquidation: 13, paid: 10,
        facility: 1.25f, mansion: 0.75f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: false, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Type05 = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1f, mansion: 1.25f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Harmonic = new(
        defaultWeight: 6, experimentation: 4, assuranceVow: 6, offenseMarchEmbrion: 8,
        adamance: 10, rendDine: 12, titanArtificeLiquidation: 14, paid: 10,
        facility: 1f, mansion: 0.75f, mineshaft: 0.5f, other: 0.5f,
        mansionFirst: false, broadInteriorTags: false);

    internal static readonly SpawnWeightTable Passenger = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1f, mansion: 1.25f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable BoiledOne = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1f, mansion: 1.25f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Anklager = new(
        defaultWeight: 3, experimentation: 1, assuranceVow: 3, offenseMarchEmbrion: 5,
        adamance: 7, rendDine: 9, titanArtificeLiquidation: 11, paid: 8,
        facility: 1f, mansion: 1.25f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Snipjack = new(
        defaultWeight: 4, experimentation: 2, assuranceVow: 4, offenseMarchEmbrion: 6,
        adamance: 8, rendDine: 10, titanArtificeLiquidation: 12, paid: 9,
        facility: 1f, mansion: 0.75f, mineshaft: 0.5f, other: 0.5f,
        mansionFirst: false, broadInteriorTags: false);

    internal static readonly SpawnWeightTable Locust = new(
        defaultWeight: 6, experimentation: 4, assuranceVow: 6, offenseMarchEmbrion: 8,
        adamance: 10, rendDine: 12, titanArtificeLiquidation: 14, paid: 10,
        facility: 1f, mansion: 1f, mineshaft: 0.5f, other: 0.75f,
        mansionFirst: false, broadInteriorTags: true);

    /// <summary>
    /// The fractional multipliers give effective weights of 15 in a facility, 20 in a mansion and
    /// 10 in a mineshaft or other interior at config 1, on every moon tier.
    /// </summary>
    internal static readonly SpawnWeightTable CrookedChoir = new(
        defaultWeight: 15, experimentation: 15, assuranceVow: 15, offenseMarchEmbrion: 15,
        adamance: 15, rendDine: 15, titanArtificeLiquidation: 15, paid: 15,
        facility: 1f, mansion: 20f / 15f, mineshaft: 10f / 15f, other: 10f / 15f,
        mansionFirst: true, broadInteriorTags: true);

    internal static readonly SpawnWeightTable BeetleBull = new(
        defaultWeight: 15, experimentation: 12, assuranceVow: 25, offenseMarchEmbrion: 20,
        adamance: 25, rendDine: 4, titanArtificeLiquidation: 3, paid: 12,
        facility: 1f, mansion: 1f, mineshaft: 1f, other: 1f,
        mansionFirst: false, broadInteriorTags: true);

    internal static readonly SpawnWeightTable Crestfowl = new(
        defaultWeight: 10, experimentation: 10, assuranceVow: 20, offenseMarchEmbrion: 16,
        adamance: 22, rendDine: 4, titanArtificeLiquidation: 4, paid: 10,
        facility: 1f, mansion: 1f, mineshaft: 1f, other: 1f,
        mansionFirst: false, broadInteriorTags: true);

    private SpawnWeightTable(
        int defaultWeight, int experimentation, int assuranceVow, int offenseMarchEmbrion,
        int adamance, int rendDine, int titanArtificeLiquidation, int paid,
        float facility, float mansion, float mineshaft, float other,
        bool mansionFirst, bool broadInteriorTags)
    {
        DefaultWeight = defaultWeight;
        Experimentation = experimentation;
        AssuranceVow = assuranceVow;
        OffenseMarchEmbrion = offenseMarchEmbrion;
        Adamance = adamance;
        RendDine = rendDine;
        TitanArtificeLiquidation = titanArtificeLiquidation;
        Paid = paid;
        Facility = facility;
        Mansion = mansion;
        Mineshaft = mineshaft;
        Other = other;
        MansionFirst = mansionFirst;
        BroadInteriorTags = broadInteriorTags;
    }

    internal readonly int DefaultWeight;

    internal readonly int Experimentation;

    internal readonly int AssuranceVow;

    internal readonly int OffenseMarchEmbrion;

    internal readonly int Adamance;

    internal readonly int RendDine;

    internal readonly int TitanArtificeLiquidation;

    internal readonly int Paid;

    internal readonly float Facility;

    internal readonly float Mansion;

    internal readonly float Mineshaft;

    internal readonly float Other;

    /// <summary>
    /// When true, ClassifyInterior picks Mansion before Facility if both flags are set.
    /// </summary>
    internal readonly bool MansionFirst;

    internal readonly bool BroadInteriorTags;

    // Only an explicit Disabled moon scales to zero. A moon outside the named set keeps
    // the default weight.
    internal int GetMoonWeight(MoonTier tier)
    {
        switch (tier)
        {
            case MoonTier.Disabled:
                // Scale returns 0 for a zero weight before reading any multiplier, so a Disabled
                // moon stays at zero whatever the config.
                return 0;
            case MoonTier.Experimentation:
                return Experimentation;
            case MoonTier.AssuranceVow:
                return AssuranceVow;
            case MoonTier.OffenseMarchEmbrion:
                return OffenseMarchEmbrion;
            case MoonTier.Adamance:
                return Adamance;
            case MoonTier.RendDine:
                return RendDine;
            case MoonTier.TitanArtificeLiquidation:
                return TitanArtificeLiquidation;
            case MoonTier.Paid:
                return Paid;
            default:
                return DefaultWeight;
        }
    }

    // Round to nearest and clamp to [1, MaximumWeight]; a nonpositive result is no weight.
    internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
    {
        // Zero or negative base weights stop here, so no multiplier can lift them to the minimum
        // of 1.
        if (moonWeight <= 0)
        {
            return 0;
        }

        // Clamps the config multiplier to [0, 5]; the interior multiplier is used as given.
        var multiplier = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
        var scaled = (float)moonWeight * interiorMultiplier * multiplier;
        // The negated comparison catches NaN along with zero and negatives: a NaN config or a
        // negative interior multiplier yields 0.
        if (!(scaled > 0f))
        {
            return 0;
        }

        // Math.Round rounds halves to even, then the result is clamped to [1, 100]: SimonSays on
        // Experimentation in a mineshaft at config 1 gives 1 × 0.5 = 0.5, which rounds to 0 and is
        // lifted to 1.
        return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(scaled)));
    }

    internal enum Interior
    {
        // Defensive only.
        Unknown,
        Facility,
        Mansion,
        Mineshaft,
        Other,
    }

    /// <summary>
    /// Flags are checked in a fixed order and the first match wins: Facility, then Mansion, then
    /// Mineshaft, with none set giving Other. MansionFirst moves Mansion ahead, so a facility also
    /// flagged as a mansion maps to Mansion for Hushdoll (1.25) but Facility for EyeMonster (1).
    /// </summary>
    internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
    {
        if (MansionFirst && isMansion)
        {
            return Interior.Mansion;
        }

        if (isFacility)
        {
            return Interior.Facility;
        }

        if (isMansion)
        {
            return Interior.Mansion;
        }

        if (isMineshaft)
        {
            return Interior.Mineshaft;
        }

        return Interior.Other;
    }

    internal float GetInteriorMultiplier(Interior interior)
    {
        switch (interior)
        {
            case Interior.Facility:
                return Facility;
            case Interior.Mansion:
                return Mansion;
            case Interior.Mineshaft:
                return Mineshaft;
            case Interior.Other:
                return Other;
            default:
                // Unknown, which ClassifyInterior does not return, and any undefined value use a
                // neutral 1.
                return 1f;
        }
    }
}
