// Stand-in for BepInEx's chainloader: finds the plug-ins in the given assemblies, orders them by their
// dependencies, refuses one whose hard dependency is not loaded, and wakes each on its own GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the plug-in assemblies at these paths, as BepInEx does from its plugins folder.</summary>
        public static List<PluginInfo> Load(params string[] paths) => Load(paths.Select(Assembly.LoadFrom).ToArray());

        /// <summary>Loads every plug-in these assemblies declare; returns the ones that woke.</summary>
        public static List<PluginInfo> Load(params Assembly[] assemblies)
        {
            var found = assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false))
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            Log.LogInfo($"{found.Count} plugins to load");
            var loaded = new List<PluginInfo>();
            foreach (var type in Order(found))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                string name = $"[{metadata.Name} {metadata.Version}]";
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping {name}: a plugin with GUID {metadata.GUID} is already loaded");
                    continue;
                }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load {name} because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading {name}");
                // Listed before it wakes, so the plug-in finds its own info during Awake.
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    var host = new GameObject(metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError($"Error loading {name}: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }

        // Dependencies first (hard or soft, when present); otherwise in the order found.
        private static List<Type> Order(Dictionary<string, Type> found)
        {
            var ordered = new List<Type>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.TryGetValue(guid, out var type) || !visiting.Add(guid))
                {
                    return;
                }
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    Visit(dependency.DependencyGUID);
                }
                ordered.Add(type);
            }
            foreach (var guid in found.Keys)
            {
                Visit(guid);
            }
            return ordered;
        }
    }
}
