// Stand-in for UnityEngine.AI: NavMesh queries, NavMeshAgent, NavMeshPath, NavMeshObstacle (settings stored; pathing not yet computed).
using System;

namespace UnityEngine.AI
{
	public enum NavMeshPathStatus
	{
		PathComplete = 0,
		PathPartial = 1,
		PathInvalid = 2,
	}

	public enum NavMeshObstacleShape
	{
		Capsule = 0,
		Box = 1,
	}

	public struct NavMeshHit
	{
		public Vector3 position { get; set; }
		public float distance { get; set; }
		public bool hit { get; set; }
	}

	public struct NavMeshBuildSettings
	{
		public int agentTypeID { get; set; }
		public float agentRadius { get; set; }
	}

	public sealed class NavMeshPath
	{
		internal Vector3[] _corners = new Vector3[0];

		public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

		public int GetCornersNonAlloc(Vector3[] results)
		{
			int n = Math.Min(results.Length, _corners.Length);
			Array.Copy(_corners, results, n);
			return n;
		}
	}

	public static class NavMesh
	{
		public const int AllAreas = -1;

		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
			throw new NotImplementedException();

		public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) =>
			throw new NotImplementedException();

		public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => throw new NotImplementedException();
	}

	public sealed class NavMeshAgent : Behaviour
	{
		public int agentTypeID { get; set; }
		public float speed { get; set; } = 3.5f;
		public float angularSpeed { get; set; } = 120f;
		public float acceleration { get; set; } = 8f;
		public float stoppingDistance { get; set; }
		public bool autoBraking { get; set; } = true;
		public float baseOffset { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public int areaMask { get; set; } = NavMesh.AllAreas;
		public bool updatePosition { get; set; } = true;
		public bool updateRotation { get; set; } = true;
		public bool isStopped { get; set; }
		public Vector3 velocity { get; set; }

		public Vector3 nextPosition { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
		public Vector3 desiredVelocity => throw new NotImplementedException();
		public bool isOnNavMesh => throw new NotImplementedException();
		public bool isOnOffMeshLink => throw new NotImplementedException();
		public bool hasPath => throw new NotImplementedException();
		public bool pathPending => throw new NotImplementedException();
		public NavMeshPathStatus pathStatus => throw new NotImplementedException();
		public float remainingDistance => throw new NotImplementedException();

		public bool SetPath(NavMeshPath path) => throw new NotImplementedException();
		public void ResetPath() => throw new NotImplementedException();
		public bool Warp(Vector3 newPosition) => throw new NotImplementedException();
		public void Move(Vector3 offset) => throw new NotImplementedException();
	}

	public sealed class NavMeshObstacle : Behaviour
	{
		public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		public float radius { get; set; } = 0.5f;
		public bool carving { get; set; }
		public bool carveOnlyStationary { get; set; } = true;
	}
}
