using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BrataVex.World;
using Dawn;
using DunGen;
using GameNetcodeStuff;
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>
/// The round as the host plays it, with the plug-in loaded and its patches on: three rooms in a
/// row joined by doorways, AI nodes, a vent and one player.
/// </summary>
[Collection("Load")]
public sealed class RoundTests : IDisposable, ILogListener
{
    private const int RoomLayer = 8;
    private const int CollidersLayer = 11;
    private const int PlayerLayer = 3;
    private const float Frame = 0.05f;
    // The facility lies deep below the ground, as the game's do.
    private const float Floor = -200f;

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-round-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new List<string>();
    private readonly List<GameObject> _scene = new List<GameObject>();
    private readonly RoundManager _round;
    private readonly StartOfRound _start;
    private readonly EnemyVent _vent;

    public RoundTests()
    {
        Directory.CreateDirectory(_dir);
        Paths.ConfigPath = Path.Combine(_dir, "config");
        BepInEx.Logging.Logger.Listeners.Add(this);
        Chainloader.Load(new[] { "DawnLib.dll", "ZENRIRIXCore.dll", "BrataVex.dll" }
            .Select(f => Path.Combine(AppContext.BaseDirectory, f)).ToArray());

        Root("NetworkManager").AddComponent<NetworkManager>().StartHost();
        Root("GameNetworkManager").AddComponent<GameNetworkManager>();
        _start = Root("StartOfRound").AddComponent<StartOfRound>();
        _start.randomMapSeed = 1234;
        _start.collidersAndRoomMask = (1 << RoomLayer) | (1 << CollidersLayer);
        _start.collidersAndRoomMaskAndDefault = _start.collidersAndRoomMask | 1;
        _start.playersMask = 1 << PlayerLayer;
        _round = Root("RoundManager").AddComponent<RoundManager>();
        // The session starts (StartOfRound.Start) before any level loads.
        EngineLoop.Step(Frame);

        for (int i = 0; i < 3; i++)
        {
            Room(new Vector3(10f * i, Floor, 0f), doorEast: i < 2);
            Node(new Vector3(10f * i - 2f, Floor, 2f));
            Node(new Vector3(10f * i + 2f, Floor, -2f));
        }
        GameObject vent = Root("Vent");
        vent.transform.position = new Vector3(-3f, Floor, -3f);
        _vent = vent.AddComponent<EnemyVent>();
        _vent.floorNode = vent.transform;

        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = "56 Vow";
        level.riskLevel = "B";
        level.maxEnemyPowerCount = 10;
        DawnLib.AddInsideEnemies(level, new SpawnWeightContext(NamespacedKey.From("lethal_company", "vow"), "56 Vow", 0,
            "facility", new[] { NamespacedKey.From("lethal_company", "facility") }));
        _round.currentLevel = level;
        _start.SpawnPlayer(0, new Vector3(20f, Floor, 3f));
    }

    public void Dispose()
    {
        if (Type05Wake.RoundActive)
        {
            _round.UnloadSceneObjectsEarly();
        }
        foreach (PluginHost host in Object.FindObjectsOfType<PluginHost>())
        {
            Object.DestroyImmediate(host.gameObject);
        }
        foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
        {
            Object.DestroyImmediate(info.Instance.gameObject);
        }
        Chainloader.PluginInfos.Clear();
        DawnLib.Enemies.Clear();
        DawnLib.NetworkPrefabs.Clear();
        typeof(RoundResetPatches).GetField("_installed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        foreach (GameObject root in _scene.Concat(_start.allPlayerScripts.Select(p => p.gameObject)))
        {
            Object.DestroyImmediate(root);
        }
        EngineLoop.Step(0f);
        NavMesh.ClearFloors();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.Delete(_dir, true);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => _log.Add(eventArgs.ToString());

    [Fact]
    public void BodiesArePlacedOneToARoomAndGoWithTheUnload()
    {
        _round.RefreshEnemiesList();

        // A B moon takes the medium count, 3.
        Assert.Contains(_log, l => l.Contains("[Type05] bodies placed 3 of 3 (risk 'B' Medium"));
        var bodies = Enumerable.Range(0, 3).Select(i => Type05Body.TryGet(i, out Type05Body body) ? body : null).ToList();
        Assert.All(bodies, Assert.NotNull);
        Assert.Equal(3, bodies.Select(b => Type05LevelFacts.TileOf(b.transform.position + Vector3.up)).Distinct().Count());
        Assert.True(Type05Bodies.TryGetPose(0, out Vector3 first, out float yaw));
        Assert.Equal(first, bodies[0].transform.position);
        // Body 0 stands back to a wall: its back is a wall, its front open.
        Vector3 chest = first + Vector3.up;
        Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Assert.True(Physics.Raycast(chest, -forward, 1f, _start.collidersAndRoomMask, QueryTriggerInteraction.Ignore));
        Assert.False(Physics.Raycast(chest, forward, 1f, _start.collidersAndRoomMask, QueryTriggerInteraction.Ignore));
        Assert.Equal(3, Type05Wake.Rules.BodyCount);

        _round.UnloadSceneObjectsEarly();

        Assert.False(Type05Body.TryGet(0, out _));
        Assert.False(Type05Bodies.TryGetPose(0, out _, out _));
        Assert.False(Type05Wake.RoundActive);
        Assert.Contains(_log, l => l.Contains("[Type05] round reset (unload): server true, session false, robots despawned 0, bodies despawned 3"));
    }

    [Fact]
    public void AVentRollBeforeTheDelayHoldsTheNearestBodyUntilTheDelayWakesIt()
    {
        Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.05f;
        Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.05f;
        _round.ventSpawnDelay = 1f;
        _round.RefreshEnemiesList();
        _start.OnShipLandedMiscEvents();

        Run(1.5f);

        Type05AI mind = Type05Wake.Mind;
        Assert.NotNull(mind);
        Assert.Contains(_log, l => l.Contains("[Type05] wake roll emerged vent Vent") && l.Contains("Hold"));
        Assert.False(_vent.occupied);
        int body = mind.State.BodyIndex;
        Assert.Equal(Enumerable.Range(0, 3).OrderBy(i => Distance(i, _vent.transform.position)).First(), body);
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        Assert.Equal(pose, mind.transform.position);
        Assert.Equal(Type05Phase.Dormant, mind.State.Phase);
        Assert.True(Type05Body.TryGet(body, out Type05Body shell));
        Assert.Equal(Type05BodyMode.Active, shell.State.Mode);

        Run(2f);

        Assert.Equal(Type05Phase.Waking, mind.State.Phase);
        Assert.Contains(_log, l => l.Contains("the delay is over; body " + body + " wakes"));
    }

    [Fact]
    public void AForcedSpawnWakesTheNearestBodyAtOnceAndASecondIsCancelled()
    {
        _round.RefreshEnemiesList();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);

        NetworkObjectReference first = _round.SpawnEnemyGameObject(pose + Vector3.right, 0f, -1, Plugin.Type05EnemyType);
        NetworkObjectReference second = _round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);

        Assert.True(first.TryGet(out NetworkObject robot));
        Type05AI mind = robot.GetComponent<Type05AI>();
        Assert.Same(mind, Type05Wake.Mind);
        Assert.Equal((2, Type05Phase.Waking), (mind.State.BodyIndex, mind.State.Phase));
        Assert.Equal(pose, mind.transform.position);
        Assert.False(second.TryGet(out _));
        Assert.Single(_round.SpawnedEnemies);
    }

    [Fact]
    public void AShovelOnABodyShowsTheSparkAndTheImpactIsRefusedBeforeTheFirstWake()
    {
        var spark = new GameObject("Spark");
        var lung = new GameObject("LungApparatus");
        lung.AddComponent<LungProp>().sparkParticle = spark;
        _scene.AddRange(new[] { spark, lung });
        _start.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        _start.allItemsList.itemsList.Add(new Item { spawnPrefab = lung });
        _round.RefreshEnemiesList();
        PlayerControllerB player = _start.allPlayerScripts[0];
        Type05Body.TryGet(0, out Type05Body body);
        player.transform.position = body.transform.position + body.transform.forward * 1.5f;

        body.GetComponentInChildren<Type05BodyHit>().Hit(1, Vector3.forward, player, true);

        GameObject shown = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "Spark(Clone)");
        _scene.Add(shown);
        Assert.Contains(_log, l => l.Contains("[Type05] body impact body 0") && l.Contains("sender 0")
            && l.Contains("admitted false, reason before-first-wake"));
    }

    private static float Distance(int body, Vector3 point)
    {
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        return Vector3.Distance(pose, point);
    }

    private void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame)
        {
            EngineLoop.Step(Frame);
        }
    }

    private GameObject Root(string name)
    {
        var root = new GameObject(name);
        _scene.Add(root);
        return root;
    }

    private void Node(Vector3 position)
    {
        GameObject node = Root("AINode");
        node.tag = "AINode";
        node.transform.position = position;
    }

    /// <summary>A 10 m room with 3 m walls; a 2 m doorway in its east wall when asked.</summary>
    private void Room(Vector3 centre, bool doorEast)
    {
        GameObject room = Root("Room");
        room.transform.position = centre;
        room.AddComponent<Tile>();
        Box(room, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f));
        Box(room, "WallNorth", new Vector3(0f, 1.5f, 5f), new Vector3(10f, 3f, 0.2f));
        Box(room, "WallSouth", new Vector3(0f, 1.5f, -5f), new Vector3(10f, 3f, 0.2f));
        Box(room, "WallWest", new Vector3(-5f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
        if (doorEast)
        {
            Box(room, "WallEastN", new Vector3(5f, 1.5f, 3f), new Vector3(0.2f, 3f, 4f));
            Box(room, "WallEastS", new Vector3(5f, 1.5f, -3f), new Vector3(0.2f, 3f, 4f));
        }
        else
        {
            Box(room, "WallEast", new Vector3(5f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
        }
        // The agent's centre keeps half a metre from the walls; the doorway joins the floors.
        NavMesh.AddFloor(new Bounds(centre, new Vector3(8.8f, 0f, 8.8f)));
        if (doorEast)
        {
            NavMesh.AddFloor(new Bounds(centre + new Vector3(5f, 0f, 0f), new Vector3(2f, 0f, 1f)));
        }
    }

    private static void Box(GameObject room, string name, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(name) { layer = RoomLayer };
        box.transform.SetParent(room.transform, false);
        box.transform.localPosition = centre;
        box.AddComponent<BoxCollider>().size = size;
    }
}
