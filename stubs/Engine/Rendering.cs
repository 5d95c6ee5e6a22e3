// Stand-in for UnityEngine's rendering types (renderers, meshes, materials, shaders, textures, lights, cameras, particles): they keep what they are set to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Renderer : Component
	{
		// Index -1 is the whole-renderer block, others the per-material ones.
		readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

		public bool enabled { get; set; } = true;
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;
		/// <summary>
		/// The getter hands back the stored array itself, so writing one element changes the
		/// renderer in place. Unity's getter returns a copy, and there only assigning a whole array
		/// takes effect.
		/// </summary>
		public Material[] sharedMaterials { get; set; } = new Material[0];

		public Material sharedMaterial
		{
			get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
			set
			{
				if (sharedMaterials.Length == 0) sharedMaterials = new[] { value };
				else { var m = (Material[])sharedMaterials.Clone(); m[0] = value; sharedMaterials = m; }
			}
		}

		public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

		public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
			properties.CopyFrom(_blocks.TryGetValue(materialIndex, out var b) ? b : null);

		public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

		public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
		{
			var b = new MaterialPropertyBlock();
			b.CopyFrom(properties);
			_blocks[materialIndex] = b;
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }

		// The stand-in skins nothing, so the current pose is the bind pose.
		public void BakeMesh(Mesh mesh)
		{
			if (sharedMesh == null) return;
			mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
			mesh.uv = (Vector2[])sharedMesh.uv.Clone();
			mesh.triangles = (int[])sharedMesh.triangles.Clone();
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class Mesh : Object
	{
		/// <summary>
		/// These getters return the stored arrays themselves, so editing an element changes the
		/// mesh in place. Unity's mesh array getters return copies.
		/// </summary>
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		/// <summary>
		/// Assigning triangles leaves bounds as they were, so bounds change only through
		/// RecalculateBounds or the bounds setter. Unity recalculates the bounding volume when a
		/// triangle array is assigned.
		/// </summary>
		public int[] triangles { get; set; } = new int[0];
		public Bounds bounds { get; set; }

		public void RecalculateBounds()
		{
			var v = vertices;
			if (v.Length == 0) { bounds = default; return; }
			var b = new Bounds(v[0], Vector3.zero);
			foreach (var p in v) b.Encapsulate(p);
			bounds = b;
		}
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

		internal Shader() { }

		/// <summary>The properties the shader declares, by id, with their default values.</summary>
		internal readonly MaterialProperties Properties = new MaterialProperties();

		public static int PropertyToID(string name)
		{
			lock (_ids)
			{
				if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
				return id;
			}
		}

		/// <summary>The loaded shader with this name, or one of Unity's always-included shaders, or null.</summary>
		public static Shader Find(string name)
		{
			foreach (var s in FindAll<Shader>())
				if (s.name == name) return s;
			// Each call for UI/Default builds a new shader that declares no properties. Two finds
			// therefore never give the same object, and HasProperty on its materials is false for
			// every name. Unity's Find gives the one loaded shader itself.
			return name == "UI/Default" ? new Shader { name = name } : null;
		}
	}

	// Named values (colors, floats, textures) keyed by property id, shared by Material and MaterialPropertyBlock.
	internal sealed class MaterialProperties
	{
		internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

		internal T Get<T>(int id) => Values.TryGetValue(id, out var v) && v is T t ? t : default;
	}

	public class Material : Object
	{
		readonly MaterialProperties _props = new MaterialProperties();

		public Material(Shader shader)
		{
			this.shader = shader;
			if (shader != null)
				foreach (var kv in shader.Properties.Values) _props.Values[kv.Key] = kv.Value;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			foreach (var kv in source._props.Values) _props.Values[kv.Key] = kv.Value;
		}

		public Shader shader { get; set; }

		/// <summary>True when the material's shader declares the property.</summary>
		public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
		public bool HasProperty(int nameID) => shader != null && shader.Properties.Values.ContainsKey(nameID);
		public Color GetColor(int nameID) => _props.Get<Color>(nameID);
		public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
		public void SetColor(int nameID, Color value) => _props.Values[nameID] = value;
		public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
		public void SetFloat(int nameID, float value) => _props.Values[nameID] = value;
		public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
		public void SetTexture(int nameID, Texture value) => _props.Values[nameID] = value;
		public Texture GetTexture(int nameID) => _props.Get<Texture>(nameID);
	}

	public sealed class MaterialPropertyBlock
	{
		readonly MaterialProperties _props = new MaterialProperties();

		internal void CopyFrom(MaterialPropertyBlock other)
		{
			_props.Values.Clear();
			if (other != null)
				foreach (var kv in other._props.Values) _props.Values[kv.Key] = kv.Value;
		}

		public void SetColor(int nameID, Color value) => _props.Values[nameID] = value;
		public Color GetColor(int nameID) => _props.Get<Color>(nameID);
		public void SetFloat(int nameID, float value) => _props.Values[nameID] = value;
		public void SetTexture(int nameID, Texture value) => _props.Values[nameID] = value;
	}

	public static class Graphics
	{
		// The stand-in draws no pixels.
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
	}

	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1,
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public TextureWrapMode wrapMode { get; set; }
	}

	public sealed class Sprite : Object
	{
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
			this.format = format;
		}

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public bool useMipMap { get; set; }
		public int updateCount { get; private set; }

		/// <summary>
		/// Create always reports success and allocates nothing, and Release frees nothing. Unity's
		/// Create makes the hardware texture and returns false when that fails.
		/// </summary>
		public bool Create() => true;
		public void Release() { }
		public void IncrementUpdateCount() => updateCount++;
	}

	public enum LightType
	{
		Spot = 0,
		Point = 2,
	}

	public enum LightShadows
	{
		None = 0,
		Soft = 2,
	}

	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float spotAngle { get; set; } = 30f;
		public LightShadows shadows { get; set; }
		public Texture cookie { get; set; }
	}

	public sealed class Camera : Behaviour
	{
		/// <summary>The first enabled camera tagged "MainCamera".</summary>
		public static Camera main
		{
			get
			{
				foreach (var c in FindObjectsOfType<Camera>())
					if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
				return null;
			}
		}
	}

	public enum ParticleSystemSimulationSpace
	{
		Local = 0,
		World = 1,
	}

	public enum ParticleSystemStopBehavior
	{
		StopEmittingAndClear = 0,
		StopEmitting = 1,
	}

	public enum ParticleSystemShapeType
	{
		Sphere = 0,
		Cone = 4,
	}

	public enum ParticleSystemCollisionType
	{
		Planes = 0,
		World = 1,
	}

	public enum ParticleSystemCollisionMode
	{
		Collision3D = 0,
	}

	public enum ParticleSystemCollisionQuality
	{
		High = 0,
		Low = 2,
	}

	public enum ParticleSystemRenderMode
	{
		Billboard = 0,
		Stretch = 1,
	}

	public enum ParticleSystemCurveMode
	{
		Constant = 0,
		Curve = 1,
		TwoConstants = 3,
	}

	public sealed class ParticleSystemRenderer : Renderer
	{
		public ParticleSystemRenderMode renderMode { get; set; }
		public float velocityScale { get; set; }
		public float lengthScale { get; set; } = 2f;
	}

	[RequireComponent(typeof(ParticleSystemRenderer))]
	public sealed class ParticleSystem : Component
	{
		// Module settings, kept by property name.
		internal sealed class Store : ICloneable
		{
			Dictionary<string, object> _values = new Dictionary<string, object>();
			public object Clone() => new Store { _values = new Dictionary<string, object>(_values) };
			public T Get<T>(T fallback, [CallerMemberName] string key = null) => _values.TryGetValue(key, out var v) ? (T)v : fallback;
			public void Set<T>(T value, [CallerMemberName] string key = null) => _values[key] = value;
		}

		readonly Store _main = new Store(), _emission = new Store(), _shape = new Store(), _size = new Store(), _collision = new Store();
		bool _emitting;

		public MainModule main => new MainModule { s = _main };
		public EmissionModule emission => new EmissionModule { s = _emission };
		public ShapeModule shape => new ShapeModule { s = _shape };
		public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = _size };
		public CollisionModule collision => new CollisionModule { s = _collision };
		public bool isEmitting => _emitting;

		public void Play() => Play(true);

		public void Play(bool withChildren)
		{
			_emitting = true;
			if (withChildren) foreach (var c in ChildSystems()) c.Play(false);
		}

		public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
		{
			_emitting = false;
			if (withChildren) foreach (var c in ChildSystems()) c.Stop(false, stopBehavior);
		}

		// The stand-in simulates no particles, so there is nothing to add them to.
		public void Emit(EmitParams emitParams, int count) { }

		public struct EmitParams
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
		}

		IEnumerable<ParticleSystem> ChildSystems()
		{
			foreach (var c in GetComponentsInChildren<ParticleSystem>(true))
				if (c != this) yield return c;
		}

		public struct MinMaxCurve
		{
			public MinMaxCurve(float constant)
			{
				mode = ParticleSystemCurveMode.Constant;
				constantMin = constantMax = constant;
				curveMultiplier = 1f;
				curve = null;
			}

			public MinMaxCurve(float min, float max)
			{
				mode = ParticleSystemCurveMode.TwoConstants;
				constantMin = min;
				constantMax = max;
				curveMultiplier = 1f;
				curve = null;
			}

			public MinMaxCurve(float multiplier, AnimationCurve curve)
			{
				mode = ParticleSystemCurveMode.Curve;
				constantMin = constantMax = 0f;
				curveMultiplier = multiplier;
				this.curve = curve;
			}

			public ParticleSystemCurveMode mode { get; set; }
			public float constantMin { get; set; }
			public float constantMax { get; set; }
			public float curveMultiplier { get; set; }
			public AnimationCurve curve { get; set; }

			public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
		}

		public struct MainModule
		{
			internal Store s;
			public bool playOnAwake { get => s.Get(true); set => s.Set(value); }
			public bool loop { get => s.Get(true); set => s.Set(value); }
			public ParticleSystemSimulationSpace simulationSpace { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
			public MinMaxCurve startLifetime { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
			public MinMaxCurve startSpeed { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
			public MinMaxCurve startSize { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
			public MinMaxCurve gravityModifier { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
			public int maxParticles { get => s.Get(1000); set => s.Set(value); }
		}

		public struct EmissionModule
		{
			internal Store s;
			public bool enabled { get => s.Get(true); set => s.Set(value); }
			public MinMaxCurve rateOverTime { get => s.Get(new MinMaxCurve(10f)); set => s.Set(value); }
		}

		public struct ShapeModule
		{
			internal Store s;
			public bool enabled { get => s.Get(true); set => s.Set(value); }
			public ParticleSystemShapeType shapeType { get => s.Get(ParticleSystemShapeType.Cone); set => s.Set(value); }
			public float angle { get => s.Get(25f); set => s.Set(value); }
			public float radius { get => s.Get(1f); set => s.Set(value); }
		}

		public struct SizeOverLifetimeModule
		{
			internal Store s;
			public bool enabled { get => s.Get(false); set => s.Set(value); }
			public MinMaxCurve size { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
		}

		public struct CollisionModule
		{
			internal Store s;
			public bool enabled { get => s.Get(false); set => s.Set(value); }
			public ParticleSystemCollisionType type { get => s.Get(ParticleSystemCollisionType.Planes); set => s.Set(value); }
			public ParticleSystemCollisionMode mode { get => s.Get(ParticleSystemCollisionMode.Collision3D); set => s.Set(value); }
			public ParticleSystemCollisionQuality quality { get => s.Get(ParticleSystemCollisionQuality.High); set => s.Set(value); }
			public MinMaxCurve dampen { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
			public MinMaxCurve bounce { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
			public MinMaxCurve lifetimeLoss { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
		}
	}

	public static class Resources
	{
		/// <summary>Every loaded object of the type, active or not (assets included).</summary>
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		ShadowsOnly = 3,
	}
}

namespace UnityEngine.Rendering.HighDefinition
{
	public enum SpotLightShape
	{
		Cone = 0,
		Pyramid = 1,
	}

	public enum LightUnit
	{
		Lumen = 0,
	}

	/// <summary>HDRP's per-light settings; the setters store, as the light reads them when rendering.</summary>
	public class HDAdditionalLightData : MonoBehaviour
	{
		public SpotLightShape spotLightShape { get; set; }
		public float aspectRatio { get; set; } = 1f;
		public bool enableSpotReflector { get; set; }
		public bool affectsVolumetric { get; set; } = true;
		public float volumetricDimmer { get; set; } = 1f;
		public float shadowNearPlane { get; set; } = 0.1f;
		public float intensity { get; private set; }
		public LightUnit lightUnit { get; private set; }
		public float range { get; private set; }
		public Color color { get; private set; } = new Color(1f, 1f, 1f, 1f);
		public float colorTemperature { get; private set; } = -1f;
		public float spotAngle { get; private set; }
		public float innerSpotPercent { get; private set; }
		public Texture cookie { get; private set; }
		public bool shadowsEnabled { get; private set; }

		public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
		public void SetRange(float range) => this.range = range;
		public void SetColor(Color color, float colorTemperature = -1f) { this.color = color; this.colorTemperature = colorTemperature; }
		public void SetSpotAngle(float angle, float innerSpotPercent = 0f) { spotAngle = angle; this.innerSpotPercent = innerSpotPercent; }
		public void SetCookie(Texture cookie) => this.cookie = cookie;
		public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
	}
}
