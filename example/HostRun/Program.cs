// The host's part: loads the stand-in plug-ins and BrataVex.dll through the stand-in chainloader, as
// BepInEx would from its plugins folder, prints every log line and then what the load registered.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;

namespace HostRun
{
    internal static class Program
    {
        private const string PluginGuid = "zenririx.lethalcompany.type05";

        // Moons and interiors the inside weight is shown for.
        private static readonly SpawnWeightContext[] SampleSpawns =
        {
            Spawn("experimentation", "41 Experimentation", 0, "facility"),
            Spawn("vow", "56 Vow", 0, "mineshaft"),
            Spawn("titan", "8 Titan", 700, "mansion"),
        };

        private static int Main()
        {
            Logger.Listeners.Add(new ConsoleListener());
            string plugins = AppContext.BaseDirectory;
            Paths.ConfigPath = Path.Combine(plugins, "BepInEx", "config");

            Chainloader.Load(
                Path.Combine(plugins, "DawnLib.dll"),
                Path.Combine(plugins, "ZENRIRIXCore.dll"),
                Path.Combine(plugins, "BrataVex.dll"));
            return PrintLoad() ? 0 : 1;
        }

        /// <summary>What the load left behind; false when the plug-in defined nothing.</summary>
        private static bool PrintLoad()
        {
            Console.WriteLine();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Console.WriteLine($"plugin {info.Metadata.GUID} {info.Metadata.Version}: {info.Instance.GetType().FullName}");
            }
            if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin))
            {
                Console.WriteLine($"config file: {plugin.Instance.Config.ConfigFilePath}");
            }
            foreach (DawnEnemyInfo enemy in DawnLib.Enemies.Values)
            {
                Console.WriteLine($"Dawn enemy {enemy.Key} '{enemy.EnemyType.enemyName}', keyword '{enemy.NameKeyword}', " +
                                  $"tags {string.Join(", ", enemy.Tags)}");
                Console.WriteLine("  bestiary node: " + enemy.BestiaryText.Trim().Replace("\n\n", " | "));
                foreach (SpawnWeightContext spawn in SampleSpawns)
                {
                    Console.WriteLine($"  inside weight on {spawn.MoonName}, {spawn.InteriorName}: " +
                                      $"{enemy.InsideWeight?.GetWeight(spawn).ToString() ?? "not defined"}");
                }
            }
            Console.WriteLine($"network prefabs: {string.Join(", ", DawnLib.NetworkPrefabs.Select(p => p.name))}");
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(PluginGuid)).ToList();
            Console.WriteLine($"patched methods ({patched.Count}): " +
                              string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name)));
            return DawnLib.Enemies.Count > 0;
        }

        private static SpawnWeightContext Spawn(string moon, string name, int price, string interior) =>
            new SpawnWeightContext(NamespacedKey.From("lethal_company", moon), name, price, interior,
                new[] { NamespacedKey.From("lethal_company", interior) });

        private sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
        }
    }
}
