/*
 * Tests the shared plug-in helpers without a robot in the scene. These are the renaming of
 * numbered config section headers and the file migration built on it, with numbered backups. They
 * also include the choice of an input binding label per device class, the teardown decisions of
 * the plug-in lifetime, the netcode RPC setup when only some types load, and the repair that drops
 * a duplicate scan node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

public class SharedRulesTests
{
    [Fact]
    public void SectionHeadersLoseTheirNumbersKeepingLayout()
    {
        // Two headers are renamed, and their leading spaces, trailing tab and line endings are
        // kept. The header for 61 is left alone, because the header for 60 already became Audio. A
        // header commented out with # is skipped, and Movement has no number to remove.
        string text = "[00 - General]\r\nA = 1\r\n  [60 - Audio]\t\n[61 - Audio]\n# [10 - Spawning]\n[Movement]\n";
        string renamed = ConfigSectionNameMigration.RenameSectionHeaders(text, out int count);
        Assert.Equal(2, count);
        Assert.Equal("[General]\r\nA = 1\r\n  [Audio]\t\n[61 - Audio]\n# [10 - Spawning]\n[Movement]\n", renamed);
    }

    [Fact]
    public void MigrationBacksUpBesideAnEarlierBackupAndReloads()
    {
        string dir = Path.Combine(Path.GetTempPath(), "bv-migrate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "x.cfg");
        File.WriteAllText(path, "[10 - Spawning]\nWeight = 7\n");
        // A backup under the plain name already exists, so the migration writes the original text
        // to the .1 backup instead. It then reloads the file, so binding Spawning/Weight reads 7.
        File.WriteAllText(path + ".pre-section-names.bak", "older");
        var config = new ConfigFile(path, false);
        Assert.True(ConfigSectionNameMigration.TryMigrate(config, null, "Type05"));
        Assert.Equal("[10 - Spawning]\nWeight = 7\n", File.ReadAllText(path + ".pre-section-names.1.bak"));
        Assert.Equal(7, config.Bind("Spawning", "Weight", 1, "").Value);
        // A second run finds nothing to rename and writes no further backup.
        Assert.False(ConfigSectionNameMigration.TryMigrate(config, null, "Type05"));
        Assert.False(File.Exists(path + ".pre-section-names.2.bak"));
        // The temporary folder is removed only when every assertion before this line has passed.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void BindingLabelTakesTheFirstUsableBindingOfTheDeviceClass()
    {
        // The first entry has its flag set, so it is passed over. A device written as Keyboardx is
        // not the keyboard class. So the pick without a gamepad falls to the mouse entry, which
        // comes before the second E entry, and the gamepad pick is X. A path with an empty device
        // yields Unbound.
        var bindings = new List<ActionBindingLabel.Binding>
        {
            new("<Keyboard>/e", "E", true),
            new("<Keyboardx>/f", "F", false),
            new("<XInputController>/buttonWest", "X", false),
            new("<Mouse>/leftButton", "LMB", false),
            new("<Keyboard>/e", "E", false),
        };
        Assert.Equal("LMB", ActionBindingLabel.Pick(bindings, false));
        Assert.Equal("X", ActionBindingLabel.Pick(bindings, true));
        Assert.Equal(ActionBindingLabel.Unbound, ActionBindingLabel.Pick(new[] { new ActionBindingLabel.Binding("<>/x", "X", false) }, false));
    }

    [Fact]
    public void LifetimeTearsDownOnceAndOnlyWhenTheHostGoesOrNeverStarted()
    {
        var reasons = new List<TeardownReason>();
        var warnings = new List<string>();
        var early = new PluginLifetime("Host", "stays", reasons.Add, warnings.Add);
        Assert.Equal(PluginDestroyAction.TearDown, early.OnPluginDestroyed(1));
        early.OnHostDestroyed();
        Assert.Equal(new[] { TeardownReason.PluginDestroyedWithoutActiveHost }, reasons);

        reasons.Clear();
        var live = new PluginLifetime("Host", "stays", reasons.Add, warnings.Add);
        live.MarkHostActivated();
        Assert.Equal(PluginDestroyAction.WarnHostAlive, live.OnPluginDestroyed(5));
        Assert.Equal(PluginDestroyAction.Nothing, live.OnPluginDestroyed(6));
        Assert.Single(warnings);
        live.OnHostDestroyed();
        Assert.Equal(new[] { TeardownReason.HostDestroyedMidSession }, reasons);

        reasons.Clear();
        var quitting = new PluginLifetime("Host", "stays", reasons.Add, warnings.Add);
        quitting.MarkHostActivated();
        quitting.MarkApplicationQuitting();
        Assert.Equal(PluginDestroyAction.HostOwnsShutdown, quitting.OnPluginDestroyed(9));
        quitting.OnHostDestroyed();
        Assert.Equal(new[] { TeardownReason.AfterHostStart }, reasons);
    }

    [Fact]
    public void NetcodeScanRunsTheTypesThatLoadedWhenOthersDoNot()
    {
        // Resets the private static flag so that the setup runs again, then restores the earlier
        // value in finally. That way other tests keep the state they would have had.
        FieldInfo done = typeof(PluginBoot).GetField("_netcodeInitialized", BindingFlags.NonPublic | BindingFlags.Static);
        object before = done.GetValue(null);
        done.SetValue(null, false);
        try
        {
            PluginBoot.InitializeNetcodeRpcs(new PartlyLoaded(), null);
            Assert.Equal(1, RpcTable.Registered);
        }
        finally
        {
            done.SetValue(null, before);
        }
    }

    [Fact]
    public void ADuplicateScanNodeAboveTheKeptOneLosesOnlyItsComponent()
    {
        // The body carries a scan node above the one in its child. The repair keeps the child's
        // node, creates none, and removes only the body's component after an engine step, while
        // the body object itself stays.
        var root = new GameObject("Robot");
        var body = new GameObject("Body");
        body.transform.SetParent(root.transform, false);
        body.AddComponent<ScanNodeProperties>().creatureScanID = -1;
        var kept = new GameObject("ScanNode");
        kept.transform.SetParent(body.transform, false);
        kept.AddComponent<ScanNodeProperties>();
        ScanNodeProperties node = ScanNodeRepair.EnsureUnlabelled(root, default, null, out bool created);
        EngineLoop.Step(0f);
        Assert.False(created);
        Assert.True(node && node.gameObject == kept && body);
        Assert.Same(node, Assert.Single(root.GetComponentsInChildren<ScanNodeProperties>(true)));
        UnityEngine.Object.DestroyImmediate(root);
    }

    /// <summary>
    /// GetTypes throws, carrying one type that loaded and one null paired with its load error. The
    /// setup must still run the type that loaded, which makes Registered equal 1.
    /// </summary>
    private sealed class PartlyLoaded : Assembly
    {
        public override Type[] GetTypes() => throw new ReflectionTypeLoadException(
            new[] { typeof(RpcTable), null }, new Exception[] { null, new TypeLoadException("an optional dependency is missing") });
    }

    private static class RpcTable
    {
        public static int Registered;

        /// <summary>
        /// Counts each call, so a count of exactly 1 shows the setup invoked this method once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Register() => Registered++;
    }
}
