// Stand-in for UnityEngine's physics: colliders (bounds, ClosestPoint, ray entry computed), Rigidbody, CharacterController, LayerMask, Physics queries against the scene's colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum QueryTriggerInteraction
	{
		UseGlobal = 0,
		Ignore = 1,
		Collide = 2,
	}

	public enum CollisionDetectionMode
	{
		Discrete = 0,
		ContinuousDynamic = 2,
	}

	public enum RigidbodyInterpolation
	{
		None = 0,
		Interpolate = 1,
	}

	public struct LayerMask
	{
		int _mask;
		public static implicit operator int(LayerMask mask) => mask._mask;
		public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

		// Unity's built-in layers and the game's layers the plug-in names (numbers from its fallbacks).
		static readonly string[] _names = new string[32];

		static LayerMask()
		{
			_names[0] = "Default";
			_names[1] = "TransparentFX";
			_names[2] = "Ignore Raycast";
			_names[4] = "Water";
			_names[5] = "UI";
			_names[14] = "MapRadar";
			_names[19] = "Enemies";
			_names[22] = "ScanNode";
		}

		public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? _names[layer] ?? "" : "";

		public static int NameToLayer(string layerName)
		{
			for (int i = 0; i < 32; i++)
				if (_names[i] == layerName) return i;
			return -1;
		}
	}

	public struct RaycastHit
	{
		internal Collider _collider;

		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider => _collider;
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public LayerMask includeLayers { get; set; }
		public LayerMask excludeLayers { get; set; }

		// A collider is either a local box or a world capsule (a sphere is one with a = b).
		internal virtual bool Box(out Vector3 center, out Vector3 size)
		{
			center = size = default;
			return false;
		}

		internal virtual bool Capsule(out Vector3 a, out Vector3 b, out float r)
		{
			a = b = default;
			r = 0f;
			return false;
		}

		internal bool HasShape => Box(out _, out _) || Capsule(out _, out _, out _);

		public Bounds bounds
		{
			get
			{
				if (Box(out var center, out var size)) return WorldBounds(center, size);
				if (!Capsule(out var a, out var b, out float r)) throw new NotImplementedException();
				var box = new Bounds(a, Vector3.zero);
				box.Encapsulate(b);
				box.Expand(2f * r);
				return box;
			}
		}

		public Vector3 ClosestPoint(Vector3 position)
		{
			if (Box(out var center, out var size))
			{
				Vector3 local = transform.InverseTransformPoint(position) - center;
				Vector3 e = size * 0.5f;
				local = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
				return transform.TransformPoint(center + local);
			}
			if (!Capsule(out var a, out var b, out float r)) throw new NotImplementedException();
			Vector3 onAxis = Physics.OnSegment(a, b, position);
			Vector3 d = position - onAxis;
			return d.sqrMagnitude <= r * r ? position : onAxis + d.normalized * r;
		}

		// The world AABB of a local box.
		internal Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
		{
			Vector3 e = localSize * 0.5f;
			var b = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
			for (int i = 0; i < 8; i++)
				b.Encapsulate(transform.TransformPoint(localCenter + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
			return b;
		}

		// The world segment between the two sphere centres of a capsule along local axis 0 = X, 1 = Y, 2 = Z.
		internal bool Capsule(Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale;
			r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
			float half = Mathf.Max(0f, height * Mathf.Abs(s[direction]) * 0.5f - r);
			Vector3 axis = Vector3.zero;
			axis[direction] = 1f;
			Vector3 c = transform.TransformPoint(center);
			Vector3 worldAxis = transform.TransformDirection(axis);
			a = c - worldAxis * half;
			b = c + worldAxis * half;
			return true;
		}

		// The distance along the unit ray to where it enters the collider; no hit when it starts inside, as in Unity.
		internal bool Ray(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
		{
			distance = float.PositiveInfinity;
			normal = default;
			if (Box(out var center, out var size))
			{
				Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction), e = size * 0.5f;
				float near = float.NegativeInfinity, far = float.PositiveInfinity;
				int axis = 0;
				for (int i = 0; i < 3; i++)
				{
					if (Mathf.Abs(d[i]) < 1e-12f)
					{
						if (Mathf.Abs(o[i]) > e[i]) return false;
						continue;
					}
					float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
					if (t1 > t2) (t1, t2) = (t2, t1);
					if (t1 > near) { near = t1; axis = i; }
					far = Mathf.Min(far, t2);
				}
				if (near > far || near < 0f) return false;
				Vector3 n = Vector3.zero, scale = transform.lossyScale;
				n[axis] = -Mathf.Sign(d[axis]) / scale[axis];
				distance = near;
				normal = (transform.rotation * n).normalized;
				return true;
			}
			if (!Capsule(out var a, out var b, out float r) || (Physics.OnSegment(a, b, origin) - origin).sqrMagnitude <= r * r) return false;
			Sphere(origin, direction, a, r, ref distance);
			Sphere(origin, direction, b, r, ref distance);
			Vector3 ab = b - a;
			float length = ab.magnitude;
			if (length > 1e-6f)
			{
				Vector3 u = ab / length, oa = origin - a;
				float dAlong = Vector3.Dot(direction, u), oAlong = Vector3.Dot(oa, u);
				Vector3 dAcross = direction - u * dAlong, oAcross = oa - u * oAlong;
				float qa = dAcross.sqrMagnitude, qb = Vector3.Dot(oAcross, dAcross), h = qb * qb - qa * (oAcross.sqrMagnitude - r * r);
				if (qa > 1e-12f && h >= 0f)
				{
					float t = (-qb - Mathf.Sqrt(h)) / qa, y = oAlong + t * dAlong;
					if (t >= 0f && y >= 0f && y <= length && t < distance) distance = t;
				}
			}
			if (float.IsPositiveInfinity(distance)) return false;
			Vector3 point = origin + direction * distance;
			normal = (point - Physics.OnSegment(a, b, point)).normalized;
			return true;
		}

		static void Sphere(Vector3 origin, Vector3 direction, Vector3 center, float r, ref float distance)
		{
			Vector3 oc = origin - center;
			float b = Vector3.Dot(oc, direction), h = b * b - (oc.sqrMagnitude - r * r);
			if (h < 0f) return;
			float t = -b - Mathf.Sqrt(h);
			if (t >= 0f && t < distance) distance = t;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		internal override bool Box(out Vector3 center, out Vector3 size)
		{
			center = this.center;
			size = this.size;
			return true;
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;

		internal override bool Capsule(out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale;
			r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
			a = b = transform.TransformPoint(center);
			return true;
		}
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		/// <summary>0 = X, 1 = Y, 2 = Z.</summary>
		public int direction { get; set; } = 1;

		internal override bool Capsule(out Vector3 a, out Vector3 b, out float r) => Capsule(center, radius, height, direction, out a, out b, out r);
	}

	/// <summary>
	/// sharedMesh is only stored: with no box or capsule shape, bounds and ClosestPoint throw
	/// NotImplementedException for this collider, whereas Unity gives a mesh collider's world
	/// bounds and, for a convex mesh, its closest point.
	/// </summary>
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public bool isKinematic { get; set; }
		public bool useGravity { get; set; } = true;
		public bool detectCollisions { get; set; } = true;
		public CollisionDetectionMode collisionDetectionMode { get; set; }
		public RigidbodyInterpolation interpolation { get; set; }
	}

	/// <summary>A Y-axis capsule to the queries.</summary>
	public class CharacterController : Collider
	{
		public float height { get; set; } = 2f;
		public float radius { get; set; } = 0.5f;
		public float skinWidth { get; set; } = 0.08f;
		public Vector3 center { get; set; }

		internal override bool Capsule(out Vector3 a, out Vector3 b, out float r) => Capsule(center, radius, height, 1, out a, out b, out r);
	}

	/// <summary>Queries against the enabled colliders of active scene objects: boxes, spheres, capsules and CharacterControllers.</summary>
	public static class Physics
	{
		public const int DefaultRaycastLayers = -5;

		/// <summary>What non-kinematic Rigidbodies with useGravity fall by.</summary>
		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		/// <summary>What QueryTriggerInteraction.UseGlobal means; true as Unity's default.</summary>
		public static bool queriesHitTriggers { get; set; } = true;

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			hitInfo = default;
			bool any = false;
			foreach (var hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
				if (!any || hit.distance < hitInfo.distance)
				{
					hitInfo = hit;
					any = true;
				}
			return any;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
			Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

		/// <summary>Every collider on the ray, in no particular order, as many as fit.</summary>
		public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			int count = 0;
			foreach (var hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
				if (count < results.Length) results[count++] = hit;
			return count;
		}

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
			Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

		public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = DefaultRaycastLayers,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
			Overlaps(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius, results, layerMask, queryTriggerInteraction);

		public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = DefaultRaycastLayers,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
			Overlaps(c => SegmentDistance(c, point0, point1, out _) <= radius, results, layerMask, queryTriggerInteraction);

		/// <summary>The first collider the capsule touches moving along direction; those it overlaps at the start are not hit, as in Unity.</summary>
		public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
			int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			hitInfo = default;
			bool any = false;
			if (direction.sqrMagnitude == 0f) return false;
			direction = direction.normalized;
			foreach (var c in EngineLoop.Colliders.ToArray())
			{
				if (!Hittable(c, layerMask, queryTriggerInteraction)) continue;
				Bounds bounds = c.bounds;
				float reach = Mathf.Min(maxDistance, (bounds.center - point1).magnitude + bounds.extents.magnitude + (point2 - point1).magnitude + radius);
				var swept = new Bounds(point1, Vector3.zero);
				foreach (var p in new[] { point2, point1 + direction * reach, point2 + direction * reach }) swept.Encapsulate(p);
				swept.Expand(2f * radius);
				float Gap(float t) => SegmentDistance(c, point1 + direction * t, point2 + direction * t, out _) - radius;
				if (!Touch(swept, bounds) || Gap(0f) <= 0f) continue;
				// The gap is convex in the distance moved: find its least, then the first distance where it closes.
				float lo = 0f, hi = reach;
				for (int i = 0; i < 30; i++)
				{
					float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
					if (Gap(m1) <= Gap(m2)) hi = m2;
					else lo = m1;
				}
				// The hit distance is found numerically: 30 ternary steps narrow the least gap to
				// about 5e-6 of reach, then 30 halvings narrow the first contact to about 1e-9 of
				// that, rather than by the exact sweep of Unity's physics engine.
				float least = (lo + hi) * 0.5f;
				if (Gap(least) > 0f) continue;
				lo = 0f;
				hi = least;
				for (int i = 0; i < 30; i++)
				{
					float mid = (lo + hi) * 0.5f;
					if (Gap(mid) <= 0f) hi = mid;
					else lo = mid;
				}
				if (any && hi >= hitInfo.distance) continue;
				SegmentDistance(c, point1 + direction * hi, point2 + direction * hi, out var nearest);
				Vector3 contact = c.ClosestPoint(nearest);
				hitInfo = new RaycastHit { point = contact, normal = (nearest - contact).sqrMagnitude > 0f ? (nearest - contact).normalized : -direction, distance = hi, _collider = c };
				any = true;
			}
			return any;
		}

		static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
		{
			float length = direction.magnitude;
			if (length == 0f) yield break;
			direction /= length;
			foreach (var c in EngineLoop.Colliders.ToArray())
				if (Hittable(c, layerMask, query) && c.Ray(origin, direction, out float distance, out var normal) && distance <= maxDistance)
					yield return new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, _collider = c };
		}

		static int Overlaps(Func<Collider, bool> touches, Collider[] results, int layerMask, QueryTriggerInteraction query)
		{
			int count = 0;
			foreach (var c in EngineLoop.Colliders.ToArray())
				if (count < results.Length && Hittable(c, layerMask, query) && touches(c)) results[count++] = c;
			return count;
		}

		/// <summary>
		/// HasShape drops MeshColliders and any other shapeless collider from every query in this
		/// stub, unlike Unity, whose raycasts and overlaps do hit mesh colliders.
		/// </summary>
		static bool Hittable(Collider c, int layerMask, QueryTriggerInteraction query) =>
			!c.IsDestroyed && c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
			&& (!c.isTrigger || query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)
			&& c.gameObject.activeInHierarchy && EngineLoop.InScene(c.gameObject) && c.HasShape;

		internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
		{
			Vector3 ab = b - a;
			return ab.sqrMagnitude > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : a;
		}

		// The distance from a collider is convex along a segment, so a ternary search finds its least (and the segment's point there).
		static float SegmentDistance(Collider c, Vector3 p0, Vector3 p1, out Vector3 nearest)
		{
			float Distance(float t)
			{
				Vector3 p = p0 + (p1 - p0) * t;
				return (c.ClosestPoint(p) - p).magnitude;
			}
			float lo = 0f, hi = 1f;
			for (int i = 0; i < 40; i++)
			{
				float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
				if (Distance(m1) <= Distance(m2)) hi = m2;
				else lo = m1;
			}
			nearest = p0 + (p1 - p0) * ((lo + hi) * 0.5f);
			return Distance((lo + hi) * 0.5f);
		}

		static bool Touch(Bounds a, Bounds b) =>
			a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z;

		/// <summary>Whether two colliders share a point (for trigger enter/exit).</summary>
		internal static bool Overlap(Collider a, Collider b)
		{
			Bounds ab = a.bounds, bb = b.bounds;
			if (!Touch(ab, bb)) return false;
			if (a.Capsule(out var p, out var q, out float r)) return SegmentDistance(b, p, q, out _) <= r;
			if (b.Capsule(out p, out q, out r)) return SegmentDistance(a, p, q, out _) <= r;
			// Two boxes: alternating projections meet when the convex shapes share a point.
			Vector3 x = ab.center;
			for (int i = 0; i < 32; i++)
			{
				Vector3 y = b.ClosestPoint(x);
				x = a.ClosestPoint(y);
				if ((x - y).sqrMagnitude < 1e-8f) return true;
			}
			return false;
		}
	}
}
