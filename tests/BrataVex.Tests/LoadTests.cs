/*
 * Loads the plug-in through BepInEx's chainloader beside its two dependencies and checks what the
 * load registers, patches and logs. It also checks how a broken asset bundle stops the load, how
 * spawn weights come out per moon and interior, and how a numbered-section config is migrated. The
 * constructor and Dispose both call Reset, so each test starts and ends with the host unloaded and
 * Plugin.Log null. Each instance points BepInEx's config path at its own temporary directory. It
 * registers itself as a log listener so assertions can search the captured lines in _log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using ObnoTec.Shared;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>
/// Each test undoes the load it makes: the chainloader, Dawn registry, Harmony patches and Plugin
/// statics are process-wide.
/// </summary>
public sealed class LoadTests : IDisposable, ILogListener
{
    /// <summary>
    /// The plug-in's GUID: the key into Chainloader.PluginInfos and the owner id that PatchedBy
    /// filters Harmony patches on.
    /// </summary>
    private const string Guid = "zenririx.lethalcompany.type05";
    /// <summary>
    /// Resolved against AppContext.BaseDirectory before loading; the expected load order in the
    /// first test is the reverse of this list.
    /// </summary>
    private static readonly string[] PluginFiles = { "BrataVex.dll", "ZENRIRIXCore.dll", "DawnLib.dll" };

    /// <summary>
    /// Unique per instance, so config files written by one test never meet another's; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-load-" + System.Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The text of every log event received while this instance is a listener, in arrival order.
    /// </summary>
    private readonly List<string> _log = new List<string>();

    public LoadTests()
    {
        // Runs before anything is loaded, so a host or Plugin.Log left by an earlier run cannot
        // leak into this one.
        Reset();
        Directory.CreateDirectory(_dir);
        // Config files created during the load land in this instance's temporary directory.
        Paths.ConfigPath = Path.Combine(_dir, "config");
        BepInEx.Logging.Logger.Listeners.Add(this);
    }

    public void Dispose()
    {
        // The listener goes first so the unload's own log lines are not captured; the directory is
        // deleted only after Reset.
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Reset();
        Directory.Delete(_dir, true);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => _log.Add(eventArgs.ToString());

    [Fact]
    public void LoadsThroughTheChainloaderAndTearsDownWithTheHost()
    {
        // Listed with the dependent first: the chainloader orders by BepInDependency.
        var loaded = Chainloader.Load(PluginFiles.Select(f => Path.Combine(AppContext.BaseDirectory, f)).ToArray());

        // Dependencies come out first (DawnLib, then the core, then this plug-in), although the
        // file list named them the other way round.
        Assert.Equal(new[] { "com.github.teamxiaolan.dawnlib", "com.zenririx.core", Guid }, loaded.Select(p => p.Metadata.GUID));
        Assert.IsType<Plugin>(Chainloader.PluginInfos[Guid].Instance);
        Assert.Contains(_log, l => l.Contains("walk strides at scale"));
        Assert.Contains(_log, l => l.Contains("loaded. Registered as 'zenririx_monsters:type05'"));
        // The registry key is namespace zenririx_monsters, key type05, the same name the load
        // logged.
        DawnEnemyInfo enemy = DawnLib.Enemies[NamespacedKey.From("zenririx_monsters", "type05")];
        Assert.Same(Plugin.Type05EnemyType, enemy.EnemyType);
        Assert.Equal("type05", enemy.NameKeyword);
        Assert.StartsWith("Type-05\n\nDanger level: high", enemy.BestiaryText);
        // Exactly these two prefabs, in this order, are registered for networking.
        Assert.Equal(new[] { Plugin.Type05Prefab, Plugin.DormantBodyPrefab }, DawnLib.NetworkPrefabs);
        var vow = Context("lethal_company", "vow", "56 Vow", 0, "facility");
        // Vow with a facility interior gives an inside weight of 3 while the config is enabled.
        Assert.Equal(3, enemy.InsideWeight.GetWeight(vow));
        // The weight reads the config on every ask: disabled, the enemy stays defined with weight 0.
        Plugin.ModConfig.Enabled.Value = false;
        Assert.Equal(0, enemy.InsideWeight.GetWeight(vow));
        // Every target of the [HarmonyPatch] classes (23) and RoundResetPatches' three.
        Assert.Equal(26, PatchedBy(Guid).Count);
        Assert.Contains("StartOfRound.ReviveDeadPlayers", PatchedBy(Guid));

        // After a full load the plug-in's own destroy only warns; the host object's destroy tears down.
        Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.Contains(_log, l => l.Contains("destroyed mid-session"));
        // Destroying the plug-in's own object leaves all 26 patches in place.
        Assert.Equal(26, PatchedBy(Guid).Count);
        Object.DestroyImmediate(Object.FindObjectOfType<PluginHost>().gameObject);
        // Only destroying the PluginHost object removes every patch owned by Guid.
        Assert.Empty(PatchedBy(Guid));
    }

    /// <summary>
    /// A null part deletes the bundle file; a part name renames that quoted name to "Removed" in
    /// the bundle text. The second column is the log text each row expects.
    /// </summary>
    [Theory]
    [InlineData(null, "Missing asset bundle: ")]
    [InlineData("Type05Plate", "required part missing: Type05Plate with a Renderer under VisualRoot")]
    public void ABrokenBundleIsNamedAndNothingRegistered(string removedPart, string failure)
    {
        // The bundle beside the plug-in is broken for this load only (test classes run one at a time).
        string path = Path.Combine(AppContext.BaseDirectory, Plugin.BundleFilename);
        // The original text is read first so the finally block restores it whether the load throws
        // or not. In the deleted case this rewrite recreates the file.
        string bundle = File.ReadAllText(path);
        try
        {
            if (removedPart == null)
            {
                File.Delete(path);
            }
            else
            {
                // Only the quoted occurrences change, so exactly that one part goes missing while
                // the rest of the bundle stays readable.
                File.WriteAllText(path, bundle.Replace($"\"{removedPart}\"", "\"Removed\""));
            }
            Chainloader.Load(PluginFiles.Select(f => Path.Combine(AppContext.BaseDirectory, f)).ToArray());
        }
        finally
        {
            File.WriteAllText(path, bundle);
        }

        Assert.Contains(_log, l => l.Contains(failure));
        Assert.Empty(DawnLib.Enemies);
        Assert.Empty(DawnLib.NetworkPrefabs);
        // A failed bundle leaves nothing behind: no enemy, no network prefab and no patch under
        // Guid.
        Assert.Empty(PatchedBy(Guid));
    }

    [Theory]
    // Moon tiers: Experimentation 1, Titan 11, a paid modded moon 8, a free one 3.
    [InlineData("lethal_company", "experimentation", "41 Experimentation", 0, "facility", "", 1f, 1)]
    [InlineData("lethal_company", "titan", "8 Titan", 700, "mansion", "", 1f, 14)]
    [InlineData("other", "kast", "Kast", 300, "haunted_mansion", "", 1f, 10)]
    [InlineData("other", "pond", "Pond", 0, "castle", "", 2f, 4)]
    // Overrides replace the moon weight by alias or key; the interior still scales it.
    [InlineData("lethal_company", "vow", "56 Vow", 0, "mineshaft", "56 Vow:30", 1f, 15)]
    [InlineData("lethal_company", "titan", "8 Titan", 700, "facility", "Titan:50; lethal_company:titan=0", 1f, 0)]
    public void SpawnWeightByMoonInteriorAndOverrides(string ns, string moon, string name, int price, string interior,
        string overrides, float multiplier, int weight)
    {
        // Multiplier and overrides come in as delegates fixed per row; the third callback discards
        // its argument. Example: the Vow row's override 30 comes out 15 with a mineshaft interior,
        // and Titan with both an alias and a key override gives 0.
        var weights = new Type05SpawnWeights(() => multiplier, () => overrides, _ => { });

        Assert.Equal(weight, weights.GetWeight(Context(ns, moon, name, price, interior)));
    }

    [Fact]
    public void MigratesNumberedSectionsAndWritesEveryEntry()
    {
        string path = Path.Combine(_dir, "type05.cfg");
        // The old layout with numbered section headers, holding values the migrated config must
        // carry across.
        File.WriteAllText(path, "[10 - Spawning]\nSpawnWeightMultiplier = 2.5\n\n[99 - Diagnostics]\nDebugLogging = true\n");
        // saveOnInit is false, so this ConfigFile does not write the file when it is constructed.
        var file = new ConfigFile(path, false);

        // The migration happens inside this constructor; everything below reads its results.
        var config = new Type05Config(file);

        Assert.Equal(2.5f, config.SpawnWeightMultiplier.Value);
        Assert.True(config.DebugLogging.Value);
        // The pre-migration file is kept beside the new one with a .pre-section-names.bak suffix.
        Assert.True(File.Exists(path + ".pre-section-names.bak"));
        string text = File.ReadAllText(path);
        Assert.DoesNotContain("[10 - Spawning]", text);
        // Entry names are taken from every uncommented "key = value" line of the rewritten file.
        var written = text.Split('\n').Where(l => l.Contains(" = ") && !l.StartsWith("#")).Select(l => l.Split(" = ")[0]).ToList();
        var entries = typeof(Type05Config).GetProperties().Where(p => typeof(ConfigEntryBase).IsAssignableFrom(p.PropertyType));
        Assert.All(entries, p => Assert.Contains(p.Name, written));
        // Every entry property must appear, and the count of written entries must equal the file's
        // key count, so no entry is written twice or left out.
        Assert.Equal(file.Keys.Count(), written.Count);
    }

    /// <summary>
    /// The interior's only tag is the interior name under the moon's namespace.
    /// </summary>
    private static SpawnWeightContext Context(string ns, string moon, string name, int price, string interior) =>
        new SpawnWeightContext(NamespacedKey.From(ns, moon), name, price, interior, new[] { NamespacedKey.From(ns, interior) });

    /// <summary>
    /// Lists every method patched in the process whose patch info names this owner, as Type.Method;
    /// patches from other Harmony ids are ignored.
    /// </summary>
    private static List<string> PatchedBy(string owner) => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner))
        .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();

    private static void Reset()
    {
        // Calls the host's unload and clears the static log reference, so the next load starts
        // from nothing.
        HostRun.Facility.UnloadPlugins();
        Plugin.Log = null;
    }
}
