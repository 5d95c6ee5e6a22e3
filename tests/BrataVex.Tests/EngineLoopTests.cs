using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>The stand-in engine is one world, as Unity's is: a frame steps every live script, so these run alone.</summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public sealed class EngineCollection
{
}

[Collection("Engine")]
public class EngineLoopTests
{
    private sealed class Probe : MonoBehaviour
    {
        internal readonly List<string> Heard = new List<string>();
        internal bool Throws;

        private void Awake() => Heard.Add("Awake");
        private void OnEnable() => Heard.Add("OnEnable");
        private void Start() => Heard.Add("Start");
        private void LateUpdate() => Heard.Add("LateUpdate");
        private void OnDisable() => Heard.Add("OnDisable");
        private void OnDestroy() => Heard.Add("OnDestroy");

        private void Update()
        {
            Heard.Add("Update");
            if (Throws) throw new InvalidOperationException("boom");
        }
    }

    [Fact]
    public void MessagesComeInUnitysOrderAndAThrowingScriptIsLoggedWithoutStoppingTheFrame()
    {
        var logged = new List<string>();
        Application.LogCallback hook = (condition, _, type) => logged.Add(type + " " + condition);
        Application.logMessageReceived += hook;
        try
        {
            var go = new GameObject("probe");
            go.AddComponent<Probe>().Throws = true;
            var probe = go.AddComponent<Probe>();
            Assert.Equal(new[] { "Awake", "OnEnable" }, probe.Heard);

            EngineLoop.Step(0.02f);
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate" }, probe.Heard);
            Assert.Contains("Exception InvalidOperationException: boom", logged);

            probe.enabled = false;
            Object.Destroy(go);
            Assert.True(go != null);
            EngineLoop.Step(0.02f);
            Assert.True(go == null);
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" }, probe.Heard);
        }
        finally
        {
            Application.logMessageReceived -= hook;
        }
    }

    [Fact]
    public void RaycastsHonourTheLayerMaskAndTriggers()
    {
        var wall = new GameObject("wall") { layer = 9 };
        wall.transform.SetPositionAndRotation(new Vector3(500f, 0f, 5f), Quaternion.Euler(0f, 30f, 0f));
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
        var fog = new GameObject("fog") { layer = 9 };
        fog.transform.position = new Vector3(500f, 0f, 2f);
        var sphere = fog.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        try
        {
            Vector3 eye = new Vector3(500f, 0f, 0f);
            Assert.True(Physics.Raycast(eye, Vector3.forward, out RaycastHit hit, 20f, 1 << 9, QueryTriggerInteraction.UseGlobal));
            Assert.Same(sphere, hit.collider);
            Assert.Equal(1.5f, hit.distance, 3);
            Assert.True(Physics.Raycast(eye, Vector3.forward, out hit, 20f, 1 << 9, QueryTriggerInteraction.Ignore));
            Assert.Equal(wall.transform, hit.transform);
            // The rotated face's normal, and the point where the ray enters the half-metre slab.
            Assert.True(Vector3.Angle(hit.normal, Quaternion.Euler(0f, 30f, 0f) * -Vector3.forward) < 0.01f);
            Assert.Equal(5f - 0.25f / Mathf.Cos(30f * Mathf.Deg2Rad), hit.distance, 3);
            Assert.False(Physics.Linecast(eye, eye + Vector3.forward * 20f, 1 << 8, QueryTriggerInteraction.Collide));
            Assert.Equal(2, Physics.RaycastNonAlloc(eye, Vector3.forward, new RaycastHit[4], 20f, ~0, QueryTriggerInteraction.Collide));
        }
        finally
        {
            Object.DestroyImmediate(wall);
            Object.DestroyImmediate(fog);
        }
    }

    [Fact]
    public void PathsGoAroundCarvingObstaclesAndArePartialWhenTheOnlyDoorIsShut()
    {
        // Two rooms joined by a doorway strip; a crate in the first room, a door in the doorway.
        NavMesh.AddFloor(new Bounds(new Vector3(1005f, 0f, 5f), new Vector3(10f, 0f, 10f)));
        NavMesh.AddFloor(new Bounds(new Vector3(1011f, 0f, 5f), new Vector3(2f, 0f, 2f)));
        NavMesh.AddFloor(new Bounds(new Vector3(1017f, 0f, 5f), new Vector3(10f, 0f, 10f)));
        var crate = Obstacle(new Vector3(1006f, 0f, 5f), new Vector3(1f, 2f, 4f));
        var door = Obstacle(new Vector3(1011f, 0f, 5f), new Vector3(0.2f, 2f, 2f));
        try
        {
            var path = new NavMeshPath();
            Vector3 from = new Vector3(1002f, 0f, 5f), to = new Vector3(1020f, 0f, 5f);
            Assert.True(NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path));
            Assert.Equal(NavMeshPathStatus.PathPartial, path.status);
            Vector3[] corners = Corners(path);
            Assert.InRange(corners[^1].x, 1008f, 1010.5f);

            door.enabled = false;
            Assert.True(NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path));
            Assert.Equal(NavMeshPathStatus.PathComplete, path.status);
            corners = Corners(path);
            Assert.Equal(to, corners[^1]);
            Assert.True(corners.Length > 2);
            // Every leg keeps the agent's radius off the crate (1005.5..1006.5, 3..7).
            for (int i = 1; i < corners.Length; i++)
                for (float t = 0f; t <= 1f; t += 0.01f)
                {
                    Vector3 p = corners[i - 1] + (corners[i] - corners[i - 1]) * t;
                    Assert.False(p.x > 1005.1f && p.x < 1006.9f && p.z > 2.6f && p.z < 7.4f, $"leg {i} crosses the crate at {p}");
                }

            Assert.False(NavMesh.CalculatePath(new Vector3(1030f, 0f, 5f), to, NavMesh.AllAreas, path));
            Assert.Equal(NavMeshPathStatus.PathInvalid, path.status);
        }
        finally
        {
            NavMesh.ClearFloors();
            Object.DestroyImmediate(crate.gameObject);
            Object.DestroyImmediate(door.gameObject);
        }
    }

    [Fact]
    public void AnAgentWalksItsPathAtItsSpeedAndItsTransformFollowsOnlyWithUpdatePosition()
    {
        NavMesh.AddFloor(new Bounds(new Vector3(1505f, 1f, 5f), new Vector3(10f, 2f, 10f)));
        var robot = new GameObject("robot");
        robot.transform.position = new Vector3(1501f, 2f, 5f);
        var agent = robot.AddComponent<NavMeshAgent>();
        agent.speed = 2f;
        agent.acceleration = 1000f;
        agent.autoBraking = false;
        agent.updatePosition = false;
        try
        {
            Assert.True(agent.SetDestination(new Vector3(1509f, 2f, 5f)));
            for (int i = 0; i < 10; i++) EngineLoop.Step(0.1f);
            Assert.Equal(1503f, agent.nextPosition.x, 2);
            Assert.Equal(2f, agent.velocity.magnitude, 2);
            Assert.Equal(6f, agent.remainingDistance, 2);
            Assert.Equal(new Vector3(1501f, 2f, 5f), robot.transform.position);

            agent.updatePosition = true;
            Assert.Equal(agent.nextPosition, robot.transform.position);
            for (int i = 0; i < 40; i++) EngineLoop.Step(0.1f);
            Assert.False(agent.hasPath);
            Assert.Equal(new Vector3(1509f, 2f, 5f), robot.transform.position);
            Assert.Equal(90f, robot.transform.eulerAngles.y, 1);
        }
        finally
        {
            NavMesh.ClearFloors();
            Object.DestroyImmediate(robot);
        }
    }

    private static NavMeshObstacle Obstacle(Vector3 at, Vector3 size)
    {
        var go = new GameObject("obstacle");
        go.transform.position = at;
        var obstacle = go.AddComponent<NavMeshObstacle>();
        obstacle.size = size;
        obstacle.carving = true;
        return obstacle;
    }

    private static Vector3[] Corners(NavMeshPath path)
    {
        var corners = new Vector3[64];
        return corners.Take(path.GetCornersNonAlloc(corners)).ToArray();
    }
}
