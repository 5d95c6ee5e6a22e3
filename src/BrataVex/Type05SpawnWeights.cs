using System;
using System.Linq;
using Dawn;
using ObnoTec.Shared;

namespace BrataVex
{
    /// <summary>
    /// The enemy's spawn weight for Dawn: the per-moon and per-interior table scaled by the config
    /// multiplier, with the config's moon overrides. The callbacks are read on every ask.
    /// </summary>
    internal sealed class Type05SpawnWeights : IWeighted
    {
        private const string VanillaNamespace = "lethal_company";

        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _overrides;

        public Type05SpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> warn)
        {
            _multiplier = multiplier;
            _overrides = new MoonWeightOverrides(moonOverrides, warn, Plugin.EnemyName);
        }

        public int GetWeight(SpawnWeightContext context)
        {
            SpawnWeightTable table = SpawnWeightTable.Type05;
            string name = context.MoonName ?? "";
            // An override replaces the moon's weight; interior and config multiplier still apply.
            int moonWeight = _overrides.Resolve(context.Moon.ToString(), context.Moon.Key,
                name.TrimStart("0123456789".ToCharArray()).Trim(), name, table.GetMoonWeight(Tier(context)));
            SpawnWeightTable.Interior interior = table.ClassifyInterior(
                IsKind(context, "facility", table.BroadInteriorTags),
                IsKind(context, "mansion", table.BroadInteriorTags),
                IsKind(context, "mineshaft", table.BroadInteriorTags));
            return SpawnWeightTable.Scale(moonWeight, table.GetInteriorMultiplier(interior), _multiplier());
        }

        /// <summary>The game's own moons by key; any other moon is Paid when its route costs, else Default.</summary>
        private static SpawnWeightTable.MoonTier Tier(SpawnWeightContext context)
        {
            if (context.Moon.Namespace == VanillaNamespace)
            {
                switch (context.Moon.Key)
                {
                    case "experimentation":
                        return SpawnWeightTable.MoonTier.Experimentation;
                    case "assurance":
                    case "vow":
                        return SpawnWeightTable.MoonTier.AssuranceVow;
                    case "offense":
                    case "march":
                    case "embrion":
                        return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
                    case "adamance":
                        return SpawnWeightTable.MoonTier.Adamance;
                    case "rend":
                    case "dine":
                        return SpawnWeightTable.MoonTier.RendDine;
                    case "titan":
                    case "artifice":
                    case "liquidation":
                        return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
                }
            }
            return context.RoutePrice > 0 ? SpawnWeightTable.MoonTier.Paid : SpawnWeightTable.MoonTier.Default;
        }

        /// <summary>
        /// The interior is of a kind when its name or a tag's key is that word; with broad tags a
        /// name or key containing it also counts, so a "haunted_mansion" tag marks a mansion.
        /// </summary>
        private static bool IsKind(SpawnWeightContext context, string kind, bool broad)
        {
            bool Match(string text) => text != null && (broad
                ? text.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0
                : string.Equals(text, kind, StringComparison.OrdinalIgnoreCase));
            return Match(context.InteriorName) || context.InteriorTags.Any(tag => Match(tag.Key));
        }
    }
}
