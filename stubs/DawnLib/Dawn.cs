// Stand-in for DawnLib (namespace Dawn): keeps the enemy definitions and network prefabs that plug-ins register,
// so the stand-in round can spawn an enemy by the weight its provider gives and the terminal can list its node.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Dawn
{
    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(@namespace, key);

        public bool Equals(NamespacedKey other) => other != null && other.Namespace == Namespace && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as NamespacedKey);
        public override int GetHashCode() => (Namespace, Key).GetHashCode();
        public override string ToString() => Namespace + ":" + Key;
    }

    public sealed class NamespacedKey<T> : NamespacedKey
    {
        private NamespacedKey(string @namespace, string key) : base(@namespace, key)
        {
        }

        public static new NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);
    }

    public static class Tags
    {
        public static readonly NamespacedKey Hostile = NamespacedKey.From("dawn_lib", "hostile");
        public static readonly NamespacedKey Mechanical = NamespacedKey.From("dawn_lib", "mechanical");
        public static readonly NamespacedKey Biped = NamespacedKey.From("dawn_lib", "biped");
    }

    /// <summary>What a weight is asked for: the moon being played and the interior with its tags.</summary>
    public sealed class SpawnWeightContext
    {
        public SpawnWeightContext(NamespacedKey moon, string moonName, int routePrice, string interiorName,
            IReadOnlyCollection<NamespacedKey> interiorTags)
        {
            Moon = moon;
            MoonName = moonName;
            RoutePrice = routePrice;
            InteriorName = interiorName;
            InteriorTags = interiorTags;
        }

        /// <summary>The moon's key, such as lethal_company:vow.</summary>
        public NamespacedKey Moon { get; }
        /// <summary>The moon as the terminal names it, such as "56 Vow".</summary>
        public string MoonName { get; }
        /// <summary>What the route there costs; 0 for a free moon.</summary>
        public int RoutePrice { get; }
        public string InteriorName { get; }
        public IReadOnlyCollection<NamespacedKey> InteriorTags { get; }
    }

    public interface IWeighted
    {
        int GetWeight(SpawnWeightContext context);
    }

    public sealed class WeightTableBuilder
    {
        internal IWeighted Global;

        public WeightTableBuilder SetGlobalWeight(IWeighted weight)
        {
            Global = weight;
            return this;
        }
    }

    public sealed class SpawnLocationBuilder
    {
        internal IWeighted Weights;

        public SpawnLocationBuilder SetWeights(Action<WeightTableBuilder> callback)
        {
            var table = new WeightTableBuilder();
            callback(table);
            Weights = table.Global;
            return this;
        }
    }

    public sealed class EnemyInfoBuilder
    {
        internal readonly DawnEnemyInfo Info;

        internal EnemyInfoBuilder(DawnEnemyInfo info)
        {
            Info = info;
        }

        public EnemyInfoBuilder DefineInside(Action<SpawnLocationBuilder> callback)
        {
            var location = new SpawnLocationBuilder();
            callback(location);
            Info.InsideWeight = location.Weights;
            return this;
        }

        public EnemyInfoBuilder CreateBestiaryNode(string text)
        {
            Info.BestiaryText = text;
            return this;
        }

        public EnemyInfoBuilder CreateNameKeyword(string word)
        {
            Info.NameKeyword = word;
            return this;
        }

        public EnemyInfoBuilder AddTags(IEnumerable<NamespacedKey> tags)
        {
            Info.Tags.AddRange(tags);
            return this;
        }
    }

    public sealed class DawnEnemyInfo
    {
        internal DawnEnemyInfo(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType)
        {
            Key = key;
            EnemyType = enemyType;
        }

        public NamespacedKey<DawnEnemyInfo> Key { get; }
        public EnemyType EnemyType { get; }
        /// <summary>Null when the enemy is not defined inside the facility.</summary>
        public IWeighted InsideWeight { get; internal set; }
        public string BestiaryText { get; internal set; }
        public string NameKeyword { get; internal set; }
        public List<NamespacedKey> Tags { get; } = new List<NamespacedKey>();
    }

    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public sealed class DawnLib : BaseUnityPlugin
    {
        public static Dictionary<NamespacedKey, DawnEnemyInfo> Enemies { get; } = new Dictionary<NamespacedKey, DawnEnemyInfo>();
        public static List<GameObject> NetworkPrefabs { get; } = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!NetworkPrefabs.Contains(prefab))
            {
                NetworkPrefabs.Add(prefab);
            }
        }

        /// <summary>
        /// What Dawn does to a level as it loads: each enemy defined inside joins the level's list, at the
        /// weight its provider gives for this moon and interior.
        /// </summary>
        public static void AddInsideEnemies(SelectableLevel level, SpawnWeightContext context)
        {
            foreach (DawnEnemyInfo info in Enemies.Values)
            {
                if (info.InsideWeight == null)
                {
                    continue;
                }
                SpawnableEnemyWithRarity entry = level.Enemies.Find(e => e.enemyType == info.EnemyType);
                if (entry == null)
                {
                    entry = new SpawnableEnemyWithRarity { enemyType = info.EnemyType };
                    level.Enemies.Add(entry);
                }
                entry.rarity = info.InsideWeight.GetWeight(context);
            }
        }

        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType enemy, Action<EnemyInfoBuilder> callback)
        {
            var builder = new EnemyInfoBuilder(new DawnEnemyInfo(key, enemy));
            callback(builder);
            Enemies[key] = builder.Info;
            return builder.Info;
        }
    }
}
