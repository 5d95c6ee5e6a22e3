/*
 * Tests the spawn weight rules: how a weight is scaled and rounded, how an interior is classified
 * and which multiplier it gets, the weight for each moon tier, and how the moon override string is
 * parsed, with a warning for each bad entry.
 */
using System.Collections.Generic;
using ObnoTec.Shared;
using Xunit;

namespace BrataVex.Tests;

public class SpawnWeightRulesTests
{
    [Fact]
    public void ScaleRoundsHalvesToEvenLiftsToOneAndCaps()
    {
        Assert.Equal(0, SpawnWeightTable.Scale(0, 1f, 5f));
        // Here 6 × 0.75 = 4.5, which rounds half to even and gives 4. Next, 1 × 0.5 = 0.5 would
        // round to 0, but a nonzero weight is lifted to 1. A zero weight, a negative factor or a
        // NaN factor gives 0.
        Assert.Equal(4, SpawnWeightTable.Scale(6, 0.75f, 1f));
        Assert.Equal(1, SpawnWeightTable.Scale(1, 0.5f, 1f));
        Assert.Equal(0, SpawnWeightTable.Scale(9, 1f, -2f));
        Assert.Equal(50, SpawnWeightTable.Scale(10, 1f, 8f));
        Assert.Equal(100, SpawnWeightTable.Scale(90, 1.25f, 5f));
        Assert.Equal(0, SpawnWeightTable.Scale(5, float.NaN, 1f));
    }

    [Fact]
    public void Type05PutsMansionFirstAndKeepsDefaultForUnknownMoons()
    {
        var table = SpawnWeightTable.Type05;
        // With the same flags, Type05 picks Mansion while Warden picks Facility, so Type05 checks
        // for the mansion first.
        Assert.Equal(SpawnWeightTable.Interior.Mansion, table.ClassifyInterior(true, true, false));
        Assert.Equal(SpawnWeightTable.Interior.Facility, SpawnWeightTable.Warden.ClassifyInterior(true, true, false));
        Assert.Equal(SpawnWeightTable.Interior.Other, table.ClassifyInterior(false, false, false));
        Assert.Equal(1.25f, table.GetInteriorMultiplier(SpawnWeightTable.Interior.Mansion));
        Assert.Equal(1f, table.GetInteriorMultiplier(SpawnWeightTable.Interior.Unknown));
        Assert.Equal(0, table.GetMoonWeight(SpawnWeightTable.MoonTier.Disabled));
        Assert.Equal(table.DefaultWeight, table.GetMoonWeight((SpawnWeightTable.MoonTier)99));
    }

    [Fact]
    public void OverridesParseCanonicalKeysAliasesAndRefuseBadEntries()
    {
        string value = "41 Experimentation:30; lethal:Vow=150, ns:moon:7; =4; Titan:x";
        var warnings = new List<string>();
        var overrides = new MoonWeightOverrides(() => value, warnings.Add, "Type05");
        // Matching does not depend on case, and an entry can be found by its name or by its slug.
        // The value 150 for Vow is clamped to 100. The bad entries leave the default of 3.
        Assert.Equal(30, overrides.Resolve("lethal:Experimentation", "41-experimentation", null, null, 3));
        Assert.Equal(100, overrides.Resolve("LETHAL:VOW", "Vow", null, null, 3));
        Assert.Equal(3, overrides.Resolve("ns:moon", "moon", null, null, 3));
        Assert.Equal(3, overrides.Resolve(null, "Titan", null, null, 3));
        // One clamp and three refusals.
        Assert.Equal(4, warnings.Count);

        // The override text is read again on each call. Titan:0 sets a weight of 0, and
        // Experimentation is no longer listed, so it falls back to its default of 1.
        value = "Titan:0";
        Assert.Equal(0, overrides.Resolve(null, null, "titan", null, 11));
        Assert.Equal(1, overrides.Resolve(null, "41 Experimentation", null, null, 1));
    }
}
