// The host's level and round: a small facility the way the game's generator hands it over, the plug-ins
// loaded and unloaded as BepInEx and the game do, and a round driver (land, step frames, walk, leave).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BrataVex;
using Dawn;
using DunGen;
using GameNetcodeStuff;
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace HostRun
{
    /// <summary>
    /// Three 10 m rooms (DunGen tiles) in a row along x, deep below the ground, joined by doors in the
    /// east walls; two AI nodes a room, a vent in the first, a powered light a room, a breaker, and
    /// players standing where asked. The session objects (network host, StartOfRound, RoundManager)
    /// come first, as the game has them before any level loads.
    /// </summary>
    public sealed class Facility : IDisposable
    {
        public const int RoomLayer = 8;
        public const int CollidersLayer = 11;
        public const int PlayerLayer = 3;
        public const float Frame = 0.05f;
        public const float Floor = -200f;
        public const int Rooms = 3;
        /// <summary>Where the ship stands, on the ground far above the facility.</summary>
        public static readonly Vector3 Ship = new Vector3(0f, 0f, -40f);

        private readonly List<GameObject> _scene = new List<GameObject>();

        public readonly RoundManager Round;
        public readonly StartOfRound Start;
        public readonly EnemyVent Vent;
        public readonly BreakerBox Breaker;
        public readonly List<DoorLock> Doors = new List<DoorLock>();

        /// <summary>
        /// The level with players standing at <paramref name="players"/> (client ids 0, 1, ...), by default one in the
        /// last room; one above the facility's ceiling (y -80) is outside, at the ship.
        /// </summary>
        public Facility(int seed = 1234, string riskLevel = "B", params Vector3[] players)
        {
            Root("NetworkManager").AddComponent<NetworkManager>().StartHost();
            Root("GameNetworkManager").AddComponent<GameNetworkManager>();
            Start = Root("StartOfRound").AddComponent<StartOfRound>();
            Start.randomMapSeed = seed;
            Start.collidersAndRoomMask = (1 << RoomLayer) | (1 << CollidersLayer);
            Start.collidersAndRoomMaskAndDefault = Start.collidersAndRoomMask | 1;
            Start.playersMask = 1 << PlayerLayer;
            Round = Root("RoundManager").AddComponent<RoundManager>();
            // The game's input actions: Interact on E.
            InputSystem.actions = ScriptableObject.CreateInstance<InputActionAsset>();
            InputSystem.actions.AddAction("Interact", "<Keyboard>/e");
            // The session starts (StartOfRound.Start) before any level loads.
            EngineLoop.Step(Frame);

            for (int i = 0; i < Rooms; i++)
            {
                Room(new Vector3(10f * i, Floor, 0f), doorEast: i < Rooms - 1, wallWest: i == 0);
                Node(new Vector3(10f * i - 2f, Floor, 2f));
                Node(new Vector3(10f * i + 2f, Floor, -2f));
            }
            GameObject vent = Root("Vent");
            vent.transform.position = new Vector3(-3f, Floor, -3f);
            Vent = vent.AddComponent<EnemyVent>();
            Vent.floorNode = vent.transform;
            GameObject breaker = Root("BreakerBox");
            breaker.transform.position = new Vector3(-4.7f, Floor + 1.2f, 3f);
            Breaker = breaker.AddComponent<BreakerBox>();
            Breaker.isPowerOn = true;
            // The game's item list: the apparatus lends its spark to whatever needs one.
            GameObject spark = Root("Spark");
            GameObject apparatus = Root("LungApparatus");
            apparatus.AddComponent<LungProp>().sparkParticle = spark;
            Start.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            Start.allItemsList.itemsList.Add(new Item { spawnPrefab = apparatus });

            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = "56 Vow";
            level.riskLevel = riskLevel;
            level.maxEnemyPowerCount = 10;
            DawnLib.AddInsideEnemies(level, new SpawnWeightContext(NamespacedKey.From("lethal_company", "vow"), "56 Vow", 0,
                "facility", new[] { NamespacedKey.From("lethal_company", "facility") }));
            Round.currentLevel = level;
            if (players.Length == 0) players = new[] { new Vector3(20f, Floor, 3f) };
            for (int i = 0; i < players.Length; i++)
            {
                Start.SpawnPlayer((ulong)i, players[i]).isInsideFactory = players[i].y < -80f;
            }
            Start.allPlayerScripts[0].gameplayCamera.gameObject.AddComponent<AudioListener>();
        }

        public PlayerControllerB Player(int slot) => Start.allPlayerScripts[slot];

        /// <summary>The robot the round spawned, or null.</summary>
        public Type05AI Robot => Round.SpawnedEnemies.OfType<Type05AI>().FirstOrDefault();

        /// <summary>The level is loaded (enemies list, vents, AI nodes) and the ship lands.</summary>
        public void Land()
        {
            Round.RefreshEnemiesList();
            Start.OnShipLandedMiscEvents();
        }

        /// <summary>Frames of <see cref="Frame"/> seconds until <paramref name="seconds"/> have passed, or <paramref name="until"/> holds.</summary>
        public bool Run(float seconds, Func<bool> until = null)
        {
            for (float t = 0f; t < seconds; t += Frame)
            {
                if (until != null && until()) return true;
                EngineLoop.Step(Frame);
            }
            return until != null && until();
        }

        /// <summary>Through the main entrance: the player stands inside at <paramref name="at"/>, or back outside at the ship.</summary>
        public void Enter(PlayerControllerB player, Vector3 at)
        {
            player.TeleportPlayer(at);
            player.isInsideFactory = true;
        }

        public void Exit(PlayerControllerB player)
        {
            player.TeleportPlayer(Ship);
            player.isInsideFactory = false;
        }

        /// <summary>
        /// The player swings a shovel as the game's does: what lies within 1.5 m ahead of the camera, nearest
        /// first up to the first wall, is hit once (force 1) from the player's facing.
        /// </summary>
        public int Swing(PlayerControllerB player)
        {
            Transform view = player.gameplayCamera.transform;
            var hits = new RaycastHit[16];
            int count = Physics.RaycastNonAlloc(view.position, view.forward, hits, 1.5f, ~Start.playersMask, QueryTriggerInteraction.Collide);
            int struck = 0;
            foreach (RaycastHit hit in hits.Take(count).OrderBy(h => h.distance))
            {
                if ((Start.collidersAndRoomMask & (1 << hit.collider.gameObject.layer)) != 0 && !hit.collider.isTrigger) break;
                if (hit.collider.TryGetComponent(out IHittable hittable) && hittable.Hit(1, view.forward, player, true, 1)) struck++;
            }
            return struck;
        }

        /// <summary>
        /// The ship takes off; once it is away the level's objects go early, as the game unloads them, and the
        /// round ends in orbit: the dead are revived while the ship still counts as leaving, then it is back.
        /// </summary>
        public void Leave()
        {
            Start.ShipLeave();
            Run(1f);
            Round.UnloadSceneObjectsEarly();
            Start.ReviveDeadPlayers();
            Start.shipIsLeaving = false;
            Start.inShipPhase = true;
        }

        /// <summary>The scene goes: level, players and session objects.</summary>
        public void Dispose()
        {
            if (Type05Wake.RoundActive)
            {
                Round.UnloadSceneObjectsEarly();
            }
            foreach (GameObject root in _scene.Concat(Start.allPlayerScripts.Select(p => p.gameObject)))
            {
                Object.DestroyImmediate(root);
            }
            EngineLoop.Step(0f);
            NavMesh.ClearFloors();
        }

        /// <summary>Loads DawnLib, ZENRIRIXCore and BrataVex from beside this program, as BepInEx does from its plugins folder.</summary>
        public static void LoadPlugins(string configPath)
        {
            Paths.ConfigPath = configPath;
            Chainloader.Load(new[] { "DawnLib.dll", "ZENRIRIXCore.dll", "BrataVex.dll" }
                .Select(f => Path.Combine(AppContext.BaseDirectory, f)).ToArray());
        }

        /// <summary>Undoes a load, as the game's quit does: hosts first (their destroy unpatches), then the plug-ins and the registries.</summary>
        public static void UnloadPlugins()
        {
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
            // Installed once a process; a new load in the same process installs them again.
            typeof(RoundResetPatches).GetField("_installed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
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

        /// <summary>
        /// A 10 m room with 3 m walls and a light; a 2 m doorway with its door in the east wall when asked. A room
        /// after the first has the previous room's east wall for its west wall.
        /// </summary>
        private void Room(Vector3 centre, bool doorEast, bool wallWest)
        {
            GameObject room = Root("Room");
            room.transform.position = centre;
            room.AddComponent<Tile>();
            Box(room, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f));
            Box(room, "WallNorth", new Vector3(0f, 1.5f, 5f), new Vector3(10f, 3f, 0.2f));
            Box(room, "WallSouth", new Vector3(0f, 1.5f, -5f), new Vector3(10f, 3f, 0.2f));
            if (wallWest) Box(room, "WallWest", new Vector3(-5f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
            if (doorEast)
            {
                Box(room, "WallEastN", new Vector3(5f, 1.5f, 3f), new Vector3(0.2f, 3f, 4f));
                Box(room, "WallEastS", new Vector3(5f, 1.5f, -3f), new Vector3(0.2f, 3f, 4f));
                Box(room, "WallEastTop", new Vector3(5f, 2.7f, 0f), new Vector3(0.2f, 0.6f, 2f));
                Door(room, centre + new Vector3(5f, 0f, 0f));
            }
            else
            {
                Box(room, "WallEast", new Vector3(5f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
            }
            var lamp = new GameObject("Light");
            lamp.transform.SetParent(room.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 2.8f, 0f);
            Light light = lamp.AddComponent<Light>();
            light.intensity = 100f;
            light.range = 12f;
            Round.allPoweredLights.Add(light);
            // The agent's centre keeps half a metre from the walls; the doorway joins the floors.
            NavMesh.AddFloor(new Bounds(centre, new Vector3(8.8f, 0f, 8.8f)));
            if (doorEast)
            {
                NavMesh.AddFloor(new Bounds(centre + new Vector3(5f, 0f, 0f), new Vector3(2f, 0f, 1f)));
            }
        }

        /// <summary>
        /// The game's door prefab, shut and unlocked: a networked root with the lock, its interact trigger
        /// and trigger box, the animated picture, and the carving obstacle that shuts the way while locked;
        /// a hinge with the leaf's Animator and the 2 m leaf across the doorway (the root's local x).
        /// </summary>
        private void Door(GameObject room, Vector3 position)
        {
            var root = new GameObject("SteelDoor");
            root.transform.SetParent(room.transform, false);
            root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 90f, 0f));
            var hinge = new GameObject("Hinge");
            hinge.transform.SetParent(root.transform, false);
            hinge.transform.localPosition = new Vector3(-1f, 0f, 0f);
            Animator animator = hinge.AddComponent<Animator>();
            animator.runtimeAnimatorController = DoorSwing();
            var leaf = new GameObject("DoorMesh") { layer = CollidersLayer };
            leaf.transform.SetParent(hinge.transform, false);
            leaf.transform.localPosition = new Vector3(1f, 1.2f, 0f);
            leaf.AddComponent<BoxCollider>().size = new Vector3(2f, 2.4f, 0.1f);
            NetworkObject network = root.AddComponent<NetworkObject>();
            BoxCollider reach = root.AddComponent<BoxCollider>();
            reach.isTrigger = true;
            reach.center = new Vector3(0f, 1.2f, 0f);
            reach.size = new Vector3(2f, 2.4f, 1.6f);
            NavMeshObstacle obstacle = root.AddComponent<NavMeshObstacle>();
            obstacle.center = new Vector3(0f, 1.2f, 0f);
            obstacle.size = new Vector3(2f, 2.4f, 0.2f);
            InteractTrigger trigger = root.AddComponent<InteractTrigger>();
            trigger.interactable = true;
            trigger.hoverTip = "Open door : [LMB]";
            trigger.onInteract = new InteractEvent();
            AnimatedObjectTrigger picture = root.AddComponent<AnimatedObjectTrigger>();
            picture.isBool = true;
            picture.triggerAnimator = animator;
            picture.animationString = "open";
            trigger.onInteract.AddListener(picture.TriggerAnimation);
            DoorLock door = root.AddComponent<DoorLock>();
            door.doorTrigger = trigger;
            network.Spawn();
            Doors.Add(door);
        }

        /// <summary>The door's controller: its bool "open" swings the hinge a quarter turn in half a second, and back.</summary>
        private static RuntimeAnimatorController DoorSwing()
        {
            var controller = new RuntimeAnimatorController();
            controller.AddBoolState("open", false, Swing("DoorClose", 90f, 0f));
            controller.AddBoolState("open", true, Swing("DoorOpen", 0f, 90f));
            return controller;
        }

        private static AnimationClip Swing(string name, float from, float to)
        {
            var clip = new AnimationClip { name = name };
            float a = from * 0.5f * Mathf.Deg2Rad, b = to * 0.5f * Mathf.Deg2Rad;
            clip.SetCurve("", typeof(Transform), "localRotation.y", AnimationCurve.Linear(0f, Mathf.Sin(a), 0.5f, Mathf.Sin(b)));
            clip.SetCurve("", typeof(Transform), "localRotation.w", AnimationCurve.Linear(0f, Mathf.Cos(a), 0.5f, Mathf.Cos(b)));
            return clip;
        }

        private static void Box(GameObject room, string name, Vector3 centre, Vector3 size)
        {
            var box = new GameObject(name) { layer = RoomLayer };
            box.transform.SetParent(room.transform, false);
            box.transform.localPosition = centre;
            box.AddComponent<BoxCollider>().size = size;
        }
    }
}
