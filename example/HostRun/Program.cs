// The host's part: loads the stand-in plug-ins and BrataVex.dll through the stand-in chainloader, as
// BepInEx would from its plugins folder, prints what the load registered, then plays one round on a small
// facility with a player walking, and prints every log line as it comes.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BrataVex;
using BrataVex.World;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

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
            Facility.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"));
            if (!PrintLoad()) return 1;
            bool woke = PlayRound();
            Facility.UnloadPlugins();
            return woke ? 0 : 1;
        }

        /// <summary>
        /// One round: the ship lands with a short wake delay; a player goes in, strikes a dormant body with a
        /// shovel and goes back to the ship; a vent's roll wakes a body and the robot patrols the empty facility;
        /// the player stands a moment by another body, drawing the mind over, and the body left chatters;
        /// then the player comes in again and walks the far room, making noise and speaking; the breaker goes off
        /// (the robot's head lamp comes on) and the ship leaves.
        /// </summary>
        private static bool PlayRound()
        {
            Console.WriteLine();
            Console.WriteLine("== round ==");
            Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.1f;
            Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.15f;
            Plugin.ModConfig.DebugLogging.Value = true;
            using var facility = new Facility(players: Facility.Ship);
            facility.Round.ventRollInterval = 20f;
            facility.Round.ventSpawnDelay = 3f;
            facility.Land();

            PlayerControllerB player = facility.Player(0);
            Type05Body.TryGet(0, out Type05Body body);
            facility.Enter(player, body.transform.position + body.transform.forward * 1.2f);
            player.transform.rotation = Quaternion.LookRotation(-body.transform.forward);
            Console.WriteLine($"host: player 0 swings a shovel at body 0, {facility.Swing(player)} hit");
            facility.Exit(player);

            bool woke = facility.Run(30f, () => facility.Robot is { } mind && mind.State.Phase != Type05Phase.Dormant
                                                && mind.State.Phase != Type05Phase.Waking);
            Console.WriteLine($"host: robot {(woke ? "awake" : "not awake")} at {Time.time:F1} s");
            if (!woke) return false;
            Watch(facility, 30f);

            // Beside another dormant body the mind moves into it; the body it leaves rests and chatters.
            Type05Bodies.TryGetPose(facility.Robot.State.BodyIndex, out Vector3 mind, out _);
            Type05Body near = Enumerable.Range(0, 3).Select(i => Type05Body.TryGet(i, out Type05Body b) ? b : null)
                .Where(b => b != null && b.transform.position != mind).OrderBy(b => Vector3.Distance(b.transform.position, new Vector3(20f, Facility.Floor, 0f))).First();
            facility.Enter(player, near.transform.position + near.transform.forward * 1.2f);
            Console.WriteLine($"host: player 0 stands by body {near.Index} a moment");
            facility.Run(1f);
            facility.Exit(player);
            Watch(facility, 10f);

            facility.Enter(player, new Vector3(23f, Facility.Floor, -3f));
            Console.WriteLine("host: player 0 comes in and walks the east room, speaking");
            var comms = facility.Start.gameObject.AddComponent<Dissonance.DissonanceComms>();
            (comms.LocalPlayerName, facility.Start.voiceChatModule) = ("player 0", comms);
            comms.FindPlayer("player 0").IsSpeaking = true;
            for (float t = 0f; t < 40f; t += 10f)
            {
                if (!player.IsWalking) player.WalkTo(new Vector3(23f, Facility.Floor, 3f), new Vector3(17f, Facility.Floor, 3f), new Vector3(23f, Facility.Floor, -3f));
                Watch(facility, 10f);
            }
            Console.WriteLine("host: the breaker goes off");
            facility.Breaker.isPowerOn = false;
            Watch(facility, 5f);
            facility.Leave();
            return true;
        }

        /// <summary>Runs the round, printing the robot's place, its state and its Animator every 2.5 s.</summary>
        private static void Watch(Facility facility, float seconds)
        {
            for (float t = 0f; t < seconds; t += 2.5f)
            {
                facility.Run(2.5f);
                Type05AI robot = facility.Robot;
                if (robot == null) return;
                Type05State state = robot.State;
                AnimatorStateInfo pose = robot.creatureAnimator.GetCurrentAnimatorStateInfo(0);
                string shown = Enum.GetValues<Type05Clip>().Select(Type05ClipPlan.StateName)
                    .FirstOrDefault(name => Animator.StringToHash(name) == pose.shortNameHash) ?? "nothing";
                Console.WriteLine($"host: at {Time.time:F1} s robot at {robot.transform.position}, phase {state.Phase}, " +
                                  $"clip {Type05ClipPlan.StateName((Type05Clip)state.Clip)} from {state.ClipStartTime:F2}, " +
                                  $"walk phase {Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, Time.timeAsDouble, true):F2} " +
                                  $"(anchor {state.WalkPhase:F2} at {state.WalkAnchorTime:F2}, {state.WalkRate:F2}/s); animator plays {shown} at {pose.normalizedTime * pose.length:F2} s");
            }
        }

        /// <summary>What the load left behind; false when the plug-in defined nothing.</summary>
        private static bool PrintLoad()
        {
            Console.WriteLine();
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Console.WriteLine($"plugin {info.Metadata.GUID} {info.Metadata.Version}: {info.Instance.GetType().FullName}");
            }
            if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo plugin))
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
