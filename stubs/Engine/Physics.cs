// Stand-in for UnityEngine's physics: colliders (bounds and ClosestPoint computed), Rigidbody, CharacterController, LayerMask, Physics queries.
using System;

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
		Continuous = 1,
		ContinuousDynamic = 2,
		ContinuousSpeculative = 3,
	}

	public enum RigidbodyInterpolation
	{
		None = 0,
		Interpolate = 1,
		Extrapolate = 2,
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
		public Transform transform => _collider != null ? _collider.transform : null;
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public LayerMask includeLayers { get; set; }
		public LayerMask excludeLayers { get; set; }

		public virtual Bounds bounds => throw new NotImplementedException();

		public virtual Vector3 ClosestPoint(Vector3 position) => throw new NotImplementedException();

		// The world AABB of a local box.
		internal Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
		{
			Vector3 e = localSize * 0.5f;
			var b = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
			for (int i = 0; i < 8; i++)
				b.Encapsulate(transform.TransformPoint(localCenter + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
			return b;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		public override Bounds bounds => WorldBounds(center, size);

		public override Vector3 ClosestPoint(Vector3 position)
		{
			Vector3 local = transform.InverseTransformPoint(position) - center;
			Vector3 e = size * 0.5f;
			local = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
			return transform.TransformPoint(center + local);
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;

		float WorldRadius
		{
			get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
		}

		public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

		public override Vector3 ClosestPoint(Vector3 position)
		{
			Vector3 c = transform.TransformPoint(center);
			Vector3 d = position - c;
			float r = WorldRadius;
			return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
		}
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		/// <summary>0 = X, 1 = Y, 2 = Z.</summary>
		public int direction { get; set; } = 1;

		// The world segment between the two sphere centres and the world radius.
		void Segment(out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale;
			float axisScale = Mathf.Abs(s[direction]);
			float radiusScale = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
			r = radius * radiusScale;
			float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
			Vector3 axis = Vector3.zero;
			axis[direction] = 1f;
			Vector3 c = transform.TransformPoint(center);
			Vector3 worldAxis = transform.TransformDirection(axis);
			a = c - worldAxis * half;
			b = c + worldAxis * half;
		}

		public override Bounds bounds
		{
			get
			{
				Segment(out var a, out var b, out float r);
				var box = new Bounds(a, Vector3.zero);
				box.Encapsulate(b);
				box.Expand(2f * r);
				return box;
			}
		}

		public override Vector3 ClosestPoint(Vector3 position)
		{
			Segment(out var a, out var b, out float r);
			Vector3 ab = b - a;
			float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
			Vector3 onAxis = a + ab * t;
			Vector3 d = position - onAxis;
			return d.sqrMagnitude <= r * r ? position : onAxis + d.normalized * r;
		}
	}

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

	public class CharacterController : Collider
	{
		public float height { get; set; } = 2f;
		public float radius { get; set; } = 0.5f;
		public float skinWidth { get; set; } = 0.08f;
		public Vector3 center { get; set; }
	}

	public static class Physics
	{
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

		public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();

		public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();

		public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();

		public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			throw new NotImplementedException();
	}
}
