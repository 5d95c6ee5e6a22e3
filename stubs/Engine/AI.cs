// Stand-in for UnityEngine.AI: a NavMesh of walkable floors the host declares, carved by NavMeshObstacles; paths found on a grid; NavMeshAgent following its path each frame.
using System;
using System.Collections.Generic;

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

	/// <summary>
	/// One walkable area (area 0) baked for Unity's default agent type (Humanoid, id 0): the floors the host
	/// declares are where that agent's centre may stand, so walls are where no floor is. Carving obstacles
	/// cut their footprint grown by the agent radius.
	/// </summary>
	public static class NavMesh
	{
		public const int AllAreas = -1;

		const float AgentRadius = 0.5f, AgentHeight = 2f, StepHeight = 0.75f, Cell = 0.5f, Edge = 1e-3f;
		static readonly List<Bounds> _floors = new List<Bounds>();

		/// <summary>Host: the top of area, over its x/z rectangle, is walkable. Floors join where they touch or overlap within a step's height.</summary>
		public static void AddFloor(Bounds area) => _floors.Add(area);

		/// <summary>Host: forgets every floor.</summary>
		public static void ClearFloors() => _floors.Clear();

		/// <summary>Only the default agent type is baked; any other id answers agentTypeID -1, as Unity does for unknown ids.</summary>
		public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
			agentTypeID == 0 ? new NavMeshBuildSettings { agentTypeID = 0, agentRadius = AgentRadius } : new NavMeshBuildSettings { agentTypeID = -1 };

		/// <summary>The nearest walkable point within maxDistance.</summary>
		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = default;
			if ((areaMask & 1) == 0 || !Nearest(sourcePosition, maxDistance, Carves(), out var point)) return false;
			hit = new NavMeshHit { position = point, distance = (point - sourcePosition).magnitude, hit = true };
			return true;
		}

		/// <summary>False (PathInvalid) when either end is off the mesh; PathPartial ends at the reachable point nearest the target.</summary>
		public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
		{
			path._corners = new Vector3[0];
			path.status = NavMeshPathStatus.PathInvalid;
			var carves = Carves();
			if ((areaMask & 1) == 0 || !Locate(sourcePosition, carves, out var from) || !Locate(targetPosition, carves, out var to)) return false;
			var points = Search(from, to, carves, out bool complete);
			// String pulling: keep a point only where the straight way past it is blocked.
			var corners = new List<Vector3> { points[0] };
			for (int i = 2, anchor = 0; i < points.Count; i++)
				if (!Clear(points[anchor], points[i], carves)) corners.Add(points[anchor = i - 1]);
			if (points.Count > 1) corners.Add(points[points.Count - 1]);
			path._corners = corners.ToArray();
			path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
			return true;
		}

		struct Carve
		{
			public Vector3 Center, X, Z;
			public float HalfX, HalfZ, Bottom, Top;
			public bool Round;

			public bool Covers(Vector3 p, float floorY)
			{
				if (floorY + AgentHeight < Bottom || floorY > Top) return false;
				Vector3 d = p - Center;
				d.y = 0f;
				return Round ? d.sqrMagnitude < HalfX * HalfX : Mathf.Abs(Vector3.Dot(d, X)) < HalfX && Mathf.Abs(Vector3.Dot(d, Z)) < HalfZ;
			}

			// The nearest point just outside the footprint.
			public Vector3 Out(Vector3 p)
			{
				Vector3 d = p - Center;
				d.y = 0f;
				if (Round) return Center + (d.sqrMagnitude > 0f ? d.normalized : X) * (HalfX + Edge) + Vector3.up * (p.y - Center.y);
				float u = Vector3.Dot(d, X), v = Vector3.Dot(d, Z);
				if (HalfX - Mathf.Abs(u) < HalfZ - Mathf.Abs(v)) u = Mathf.Sign(u) * (HalfX + Edge);
				else v = Mathf.Sign(v) * (HalfZ + Edge);
				return Center + X * u + Z * v + Vector3.up * (p.y - Center.y);
			}
		}

		// Enabled carving obstacles of active scene objects (carveOnlyStationary is taken as stationary).
		static List<Carve> Carves()
		{
			var carves = new List<Carve>();
			foreach (var o in EngineLoop.Obstacles)
			{
				if (o.IsDestroyed || !o.carving || !o.enabled || !o.gameObject.activeInHierarchy || !EngineLoop.InScene(o.gameObject)) continue;
				Transform t = o.transform;
				Vector3 s = t.lossyScale, x = t.rotation * Vector3.right, z = t.rotation * Vector3.forward;
				x.y = z.y = 0f;
				var c = new Carve { Center = t.TransformPoint(o.center), X = x.normalized, Z = z.normalized, Round = o.shape == NavMeshObstacleShape.Capsule };
				float halfHeight;
				if (c.Round)
				{
					c.HalfX = o.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) + AgentRadius;
					halfHeight = Mathf.Max(o.height * 0.5f, o.radius) * Mathf.Abs(s.y);
				}
				else
				{
					c.HalfX = o.size.x * Mathf.Abs(s.x) * 0.5f + AgentRadius;
					c.HalfZ = o.size.z * Mathf.Abs(s.z) * 0.5f + AgentRadius;
					halfHeight = o.size.y * Mathf.Abs(s.y) * 0.5f;
				}
				c.Bottom = c.Center.y - halfHeight;
				c.Top = c.Center.y + halfHeight;
				carves.Add(c);
			}
			return carves;
		}

		static bool Carved(Vector3 p, float floorY, List<Carve> carves, out Carve carve)
		{
			foreach (var c in carves)
				if (c.Covers(p, floorY))
				{
					carve = c;
					return true;
				}
			carve = default;
			return false;
		}

		static bool Inside(Bounds f, Vector3 p) => p.x >= f.min.x - Edge && p.x <= f.max.x + Edge && p.z >= f.min.z - Edge && p.z <= f.max.z + Edge;

		// The uncarved floor under p within a step of p's height, the closest in height.
		static bool Walkable(Vector3 p, List<Carve> carves, out float y)
		{
			y = float.NaN;
			foreach (var f in _floors)
			{
				float top = f.max.y;
				if (Inside(f, p) && Mathf.Abs(top - p.y) <= StepHeight && !(Mathf.Abs(top - p.y) >= Mathf.Abs(y - p.y)) && !Carved(p, top, carves, out _))
					y = top;
			}
			return !float.IsNaN(y);
		}

		static bool Nearest(Vector3 p, float maxDistance, List<Carve> carves, out Vector3 nearest)
		{
			nearest = default;
			bool found = false;
			foreach (var f in _floors)
			{
				var q = new Vector3(Mathf.Clamp(p.x, f.min.x, f.max.x), f.max.y, Mathf.Clamp(p.z, f.min.z, f.max.z));
				for (int i = 0; i < 4 && Carved(q, f.max.y, carves, out var carve); i++) q = carve.Out(q);
				if (!Inside(f, q) || Carved(q, f.max.y, carves, out _) || (q - p).magnitude > maxDistance || found && (q - p).sqrMagnitude >= (nearest - p).sqrMagnitude) continue;
				nearest = q;
				found = true;
			}
			return found;
		}

		// On the mesh: within the agent's radius across and its height up or down, as a path query finds its ends.
		internal static bool Locate(Vector3 p, out Vector3 point) => Locate(p, Carves(), out point);

		static bool Locate(Vector3 p, List<Carve> carves, out Vector3 point)
		{
			if (!Nearest(p, AgentHeight, carves, out point)) return false;
			Vector3 across = point - p;
			across.y = 0f;
			return across.magnitude <= AgentRadius;
		}

		// Walkable all the way: checked every half cell, and where the line crosses a floor's edge and
		// halfway between two such crossings, so no corner of the floors is cut.
		static bool Clear(Vector3 a, Vector3 b, List<Carve> carves)
		{
			Vector3 d = b - a;
			int steps = Mathf.CeilToInt(new Vector2(d.x, d.z).magnitude / (Cell * 0.5f));
			var at = new List<float> { 0f };
			for (int i = 1; i <= steps; i++) at.Add(i / (float)steps);
			foreach (var f in _floors)
				foreach (var (from, along, edge) in new[] { (a.x, d.x, f.min.x), (a.x, d.x, f.max.x), (a.z, d.z, f.min.z), (a.z, d.z, f.max.z) })
					if (along != 0f && (edge - from) / along is float t && t > 0f && t < 1f) at.Add(t);
			at.Sort();
			for (int i = 1; i < at.Count; i++)
				if (!Walkable(a + d * at[i], carves, out _) || !Walkable(a + d * ((at[i - 1] + at[i]) * 0.5f), carves, out _)) return false;
			return true;
		}

		/// <summary>Where a straight move from a toward b ends on the mesh.</summary>
		internal static Vector3 Reach(Vector3 a, Vector3 b)
		{
			var carves = Carves();
			float lo = 1f;
			if (!Clear(a, b, carves))
			{
				lo = 0f;
				float hi = 1f;
				for (int i = 0; i < 10; i++)
				{
					float mid = (lo + hi) * 0.5f;
					if (Clear(a, a + (b - a) * mid, carves)) lo = mid;
					else hi = mid;
				}
			}
			Vector3 p = a + (b - a) * lo;
			if (Walkable(p, carves, out float y)) p.y = y;
			return p;
		}

		// A* over the cell centres of the floors, eight ways, not cutting corners. Gives the points from
		// start to target, or to the reached point nearest the target when the target can't be reached.
		static List<Vector3> Search(Vector3 from, Vector3 to, List<Carve> carves, out bool complete)
		{
			complete = true;
			if (Clear(from, to, carves)) return new List<Vector3> { from, to };
			var cost = new Dictionary<(int, int, float), float>();
			var parent = new Dictionary<(int, int, float), (int, int, float)>();
			var done = new HashSet<(int, int, float)>();
			var open = new SortedSet<(float, int, (int x, int z, float y))>();
			int serial = 0;
			Vector3 At((int x, int z, float y) n) => new Vector3(n.x * Cell, n.y, n.z * Cell);
			void Reach((int, int, float) n, float g, (int, int, float)? from_)
			{
				if (cost.TryGetValue(n, out float old) && old <= g) return;
				cost[n] = g;
				if (from_.HasValue) parent[n] = from_.Value;
				else parent.Remove(n);
				open.Add((g + (to - At(n)).magnitude, serial++, n));
			}
			int cx = Mathf.RoundToInt(from.x / Cell), cz = Mathf.RoundToInt(from.z / Cell);
			for (int dx = -1; dx <= 1; dx++)
				for (int dz = -1; dz <= 1; dz++)
				{
					var p = new Vector3((cx + dx) * Cell, from.y, (cz + dz) * Cell);
					if (Walkable(p, carves, out p.y) && Clear(from, p, carves)) Reach((cx + dx, cz + dz, p.y), (p - from).magnitude, null);
				}
			(int, int, float)? best = null;
			float bestLeft = (to - from).magnitude;
			while (open.Count > 0)
			{
				var n = open.Min.Item3;
				open.Remove(open.Min);
				if (!done.Add(n)) continue;
				Vector3 at = At(n);
				float left = (to - at).magnitude;
				if (left < bestLeft)
				{
					bestLeft = left;
					best = n;
				}
				if (left <= 1.5f * Cell && Clear(at, to, carves)) return Trace(n, to);
				for (int dx = -1; dx <= 1; dx++)
					for (int dz = -1; dz <= 1; dz++)
					{
						var q = new Vector3((n.x + dx) * Cell, at.y, (n.z + dz) * Cell);
						if (dx == 0 && dz == 0 || !Walkable(q, carves, out q.y)) continue;
						if (dx != 0 && dz != 0 && (!Walkable(new Vector3(q.x, at.y, at.z), carves, out _) || !Walkable(new Vector3(at.x, at.y, q.z), carves, out _))) continue;
						Reach((n.x + dx, n.z + dz, q.y), cost[n] + (q - at).magnitude, n);
					}
			}
			complete = false;
			return best.HasValue ? Trace(best.Value, null) : new List<Vector3> { from };

			List<Vector3> Trace((int, int, float) n, Vector3? end)
			{
				var points = new List<Vector3>();
				if (end.HasValue) points.Add(end.Value);
				for (var k = n; ; k = parent[k])
				{
					points.Add(At(k));
					if (!parent.ContainsKey(k)) break;
				}
				points.Add(from);
				points.Reverse();
				return points;
			}
		}
	}

	/// <summary>Moves along its path at its speed each frame (EngineLoop.Step), staying on the NavMesh.</summary>
	public sealed class NavMeshAgent : Behaviour
	{
		Vector3 _position, _velocity;
		bool _bound, _updatePosition = true;
		Vector3[] _corners;
		int _next;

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
		public bool updateRotation { get; set; } = true;
		public bool isStopped { get; set; }
		public bool isOnOffMeshLink => false;
		public bool pathPending => false;
		public NavMeshPathStatus pathStatus { get; private set; }
		public Vector3 velocity { get => _velocity; set => _velocity = value; }
		public bool hasPath => _corners != null;

		/// <summary>Turned on, the transform moves to the agent's position.</summary>
		public bool updatePosition
		{
			get => _updatePosition;
			set
			{
				_updatePosition = value;
				if (value && _bound) transform.position = _position + Vector3.up * baseOffset;
			}
		}

		/// <summary>The agent's own position, which moves on even when updatePosition is off.</summary>
		public Vector3 nextPosition
		{
			get
			{
				Bind();
				return _position;
			}
			set
			{
				_position = NavMesh.Locate(value, out var p) ? p : value;
				_bound = true;
			}
		}

		public bool isOnNavMesh => isActiveAndEnabled && EngineLoop.InScene(gameObject) && Bind() && NavMesh.Locate(_position, out _);

		public float remainingDistance
		{
			get
			{
				if (_corners == null) return 0f;
				float left = 0f;
				for (int i = _next; i < _corners.Length; i++) left += Vector3.Distance(i == _next ? _position : _corners[i - 1], _corners[i]);
				return left;
			}
		}

		public Vector3 desiredVelocity => _corners == null ? Vector3.zero : (_corners[_next] - _position).normalized * DesiredSpeed();

		// The agent takes its place on the mesh under its transform the first time it is asked.
		bool Bind()
		{
			if (!_bound && NavMesh.Locate(transform.position - Vector3.up * baseOffset, out var p))
			{
				_position = p;
				_bound = true;
			}
			return _bound;
		}

		public bool SetPath(NavMeshPath path)
		{
			if (path.status == NavMeshPathStatus.PathInvalid || path._corners.Length == 0 || !isOnNavMesh) return false;
			_corners = (Vector3[])path._corners.Clone();
			_next = 0;
			pathStatus = path.status;
			return true;
		}

		public void ResetPath() => _corners = null;

		public bool Warp(Vector3 newPosition)
		{
			if (!NavMesh.Locate(newPosition, out var p)) return false;
			_position = p;
			_bound = true;
			_corners = null;
			_velocity = Vector3.zero;
			if (_updatePosition) transform.position = p + Vector3.up * baseOffset;
			return true;
		}

		/// <summary>Moves by offset as far as the mesh allows; the path is kept.</summary>
		public void Move(Vector3 offset)
		{
			if (!isOnNavMesh) return;
			_position = NavMesh.Reach(_position, _position + offset);
			if (_updatePosition) transform.position = _position + Vector3.up * baseOffset;
		}

		float DesiredSpeed()
		{
			if (_corners == null || isStopped) return 0f;
			float left = remainingDistance;
			if (left <= stoppingDistance) return 0f;
			return autoBraking ? Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * left)) : speed;
		}

		internal void Step(float deltaTime)
		{
			// A transform moved by someone else takes the agent along.
			if (_updatePosition && _bound && (transform.position - Vector3.up * baseOffset - _position).sqrMagnitude > 1e-6f) _bound = false;
			if (!isOnNavMesh) return;
			float now = _corners == null ? 0f : Mathf.MoveTowards(_velocity.magnitude, DesiredSpeed(), acceleration * deltaTime);
			float step = now * deltaTime;
			Vector3 heading = _velocity;
			while (_corners != null && _next < _corners.Length)
			{
				Vector3 to = _corners[_next] - _position;
				float length = to.magnitude;
				if (length > 1e-6f) heading = to;
				if (length > step)
				{
					_position += to / length * step;
					break;
				}
				_position = _corners[_next++];
				step -= length;
			}
			if (_corners != null && _next >= _corners.Length)
			{
				_corners = null;
				now = 0f;
			}
			_velocity = heading.sqrMagnitude > 0f ? heading.normalized * now : Vector3.zero;
			if (_updatePosition) transform.position = _position + Vector3.up * baseOffset;
			if (updateRotation && new Vector2(_velocity.x, _velocity.z).sqrMagnitude > 1e-8f)
			{
				Vector3 e = transform.eulerAngles;
				float yaw = Mathf.Atan2(_velocity.x, _velocity.z) * Mathf.Rad2Deg;
				transform.rotation = Quaternion.Euler(e.x, Mathf.MoveTowardsAngle(e.y, yaw, angularSpeed * deltaTime), e.z);
			}
		}
	}

	/// <summary>Carves the NavMesh while enabled with carving on (see NavMesh).</summary>
	public sealed class NavMeshObstacle : Behaviour
	{
		public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public bool carving { get; set; }
		public bool carveOnlyStationary { get; set; } = true;
	}
}
