// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideAndDontSave = 61,
	}

	public class Object
	{
		static int _nextId;
		// Every live object, so FindObjectOfType can look them up.
		static readonly List<Object> _live = new List<Object>();

		int _id = ++_nextId;
		bool _destroyed;
		string _name = "";

		public Object() { _live.Add(this); }

		public virtual string name { get => _name; set => _name = value ?? ""; }
		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() => _id;

		/// <summary>True once destroyed: such an object compares equal to null, as in Unity.</summary>
		internal bool IsDestroyed => _destroyed;

		public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
		public override int GetHashCode() => _id;
		public override string ToString() => name + " (" + GetType().FullName + ")";

		static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

		public static bool operator ==(Object a, Object b)
		{
			bool aa = Alive(a), bb = Alive(b);
			if (!aa || !bb) return aa == bb;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => Alive(o);

		/// <summary>At the end of the frame (EngineLoop.Step), as in Unity.</summary>
		public static void Destroy(Object obj) => EngineLoop.Defer(obj, 0f);

		public static void Destroy(Object obj, float t) => EngineLoop.Defer(obj, t);

		public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

		/// <summary>
		/// allowDestroyingAssets is ignored here, so assets are destroyed like scene objects,
		/// whereas Unity refuses to destroy an asset unless it is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (!Alive(obj)) return;
			EngineLoop.Destroying(obj);
			switch (obj)
			{
				case GameObject go:
					go.transform.SetParent(null, true);
					go.MarkDestroyed();
					break;
				case Transform _:
					// Unity logs this message as an error and leaves the transform in place; this
					// stub throws instead.
					throw new InvalidOperationException("Destroying the transform component is not allowed.");
				case Component c:
					c.gameObject.RemoveComponent(c);
					c.MarkDestroyed();
					break;
				default:
					obj.MarkDestroyed();
					break;
			}
		}

		internal virtual void MarkDestroyed()
		{
			_destroyed = true;
			_live.Remove(this);
		}

		/// <summary>
		/// An empty body: the object stays where it is, whereas Unity moves it into a separate
		/// scene that survives later scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (var o in _live)
				if (o is T t && InScene(o))
					return t;
			return null;
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var list = new List<T>();
			foreach (var o in _live)
				if (o is T t && InScene(o))
					list.Add(t);
			return list.ToArray();
		}

		// Active scene objects; prefab assets and inactive objects are not found.
		static bool InScene(Object o)
		{
			var go = o is Component c ? c.gameObject : o as GameObject;
			return go == null || go.activeInHierarchy && go.scene.IsValid();
		}

		internal static T[] FindAll<T>() where T : Object
		{
			var list = new List<T>();
			foreach (var o in _live)
				if (o is T t) list.Add(t);
			return list.ToArray();
		}

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
			Clone(original, parent, worldPositionStays, null);

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
			Instantiate(original, position, rotation, null);

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
			Clone(original, parent, true, (position, rotation));

		// Deep copy as Unity does: the whole GameObject tree with its components; references that
		// point inside the copied tree are moved to the copies, outside references are kept.
		static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose) where T : Object
		{
			if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject sourceRoot = original is Component oc ? oc.gameObject : original as GameObject;
			if (sourceRoot == null)
			{
				var copy = (T)((Object)original).MemberwiseClone();
				copy._id = ++_nextId;
				copy._name = original.name + "(Clone)";
				_live.Add(copy);
				return copy;
			}

			var map = new Dictionary<Object, Object>();
			GameObject cloneRoot = CloneTree(sourceRoot, map);
			cloneRoot.name = sourceRoot.name + "(Clone)";
			foreach (var pair in map)
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);

			var t = cloneRoot.transform;
			if (pose.HasValue)
			{
				t.SetParent(parent, false);
				t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
			}
			else
			{
				Vector3 p = sourceRoot.transform.position;
				Quaternion r = sourceRoot.transform.rotation;
				t.SetParent(parent, false);
				if (worldPositionStays) t.SetPositionAndRotation(p, r);
			}
			EngineLoop.Refresh(cloneRoot);
			return (T)map[original];
		}

		static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
		{
			var go = new GameObject(source.name);
			map[source] = go;
			go.CopyStateFrom(source);
			foreach (var c in source.Components)
			{
				if (c is Transform st)
				{
					var dt = go.transform;
					dt.localPosition = st.localPosition;
					dt.localRotation = st.localRotation;
					dt.localScale = st.localScale;
					map[st] = dt;
					continue;
				}
				var cc = (Component)Activator.CreateInstance(c.GetType(), true);
				go.AttachComponent(cc);
				map[c] = cc;
			}
			for (int i = 0; i < source.transform.childCount; i++)
			{
				var child = CloneTree(source.transform.GetChild(i).gameObject, map);
				child.transform.SetParent(go.transform, false);
			}
			return go;
		}

		// Unity copies serialized fields: for the engine's own components their settings, for scripts
		// the public fields and those marked [SerializeField]. Others keep their initial values.
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
			{
				bool engine = type.Assembly == typeof(Object).Assembly;
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!engine && !(f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute), false)) && !f.IsDefined(typeof(SerializeField), false)) continue;
					object v = f.GetValue(from);
					switch (v)
					{
						case Object o:
							v = map.TryGetValue(o, out var mapped) ? mapped : o;
							break;
						case Array arr:
							var copy = (Array)arr.Clone();
							for (int i = 0; i < copy.Length; i++)
								if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
							v = copy;
							break;
						case Delegate _:
							continue;
						case string _:
							break;
						case ICloneable cloneable:
							v = cloneable.Clone();
							break;
						default:
							// Runtime state held in a readonly container stays the copy's own.
							if (v != null && !f.FieldType.IsValueType && f.IsInitOnly) continue;
							break;
					}
					f.SetValue(to, v);
				}
			}
		}
	}

	public class ScriptableObject : Object
	{
		/// <summary>
		/// A plain constructor call that sends no Awake or OnEnable, unlike Unity's CreateInstance,
		/// which sends both and does not need a public parameterless constructor.
		/// </summary>
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}

	public sealed class GameObject : Object
	{
		readonly List<Component> _components = new List<Component>();
		bool _activeSelf = true;
		string _tag = "Untagged";
		Scene _scene;

		public GameObject(string name)
		{
			this.name = name;
			_scene = SceneManager.GetActiveScene();
			AttachComponent(new Transform());
		}

		internal IReadOnlyList<Component> Components => _components;

		public Transform transform => (Transform)_components[0];

		/// <summary>The root's scene: a loaded asset's hierarchy has none.</summary>
		public Scene scene
		{
			get
			{
				var t = transform;
				while (t.parent != null) t = t.parent;
				return t.gameObject._scene;
			}
		}

		/// <summary>For the asset loader: this hierarchy is an asset, so its scripts get no messages until instantiated.</summary>
		internal void MarkAsAsset() => _scene = default;

		public int layer { get; set; }
		/// <summary>
		/// Any string is accepted, whereas Unity throws when the tag is not defined in the
		/// project's tag list.
		/// </summary>
		public string tag { get => _tag; set => _tag = value; }
		public bool activeSelf => _activeSelf;

		public bool activeInHierarchy
		{
			get
			{
				for (var t = transform; t != null; t = t.parent)
					if (!t.gameObject._activeSelf) return false;
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (_activeSelf == value) return;
			_activeSelf = value;
			EngineLoop.Refresh(this);
		}

		public bool CompareTag(string tag) => _tag == tag;

		internal void CopyStateFrom(GameObject source)
		{
			_activeSelf = source._activeSelf;
			_tag = source._tag;
			layer = source.layer;
			hideFlags = source.hideFlags;
		}

		internal void AttachComponent(Component c)
		{
			c.Attach(this);
			_components.Add(c);
			EngineLoop.Attached(c);
		}

		internal void RemoveComponent(Component c) => _components.Remove(c);

		internal override void MarkDestroyed()
		{
			foreach (var c in _components.ToArray()) c.MarkDestroyed();
			var t = transform;
			for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.MarkDestroyed();
			base.MarkDestroyed();
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(Transform)) return transform;
			foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
			var c = (Component)Activator.CreateInstance(componentType, true);
			AttachComponent(c);
			if (c is MonoBehaviour mb) EngineLoop.Refresh(mb);
			return c;
		}

		public T GetComponent<T>() => transform.GetComponent<T>();
		public Component GetComponent(Type type) => transform.GetComponent(type);
		public T[] GetComponents<T>() => transform.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

		/// <summary>Unity's primitive: a mesh with the primitive's bounds (no vertices), a renderer and the matching collider.</summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			Vector3 size;
			switch (type)
			{
				case PrimitiveType.Capsule:
				case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
				case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
				case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
				default: size = Vector3.one; break;
			}
			var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			go.AddComponent<MeshRenderer>();
			switch (type)
			{
				case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
				case PrimitiveType.Capsule:
				case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
				case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
				default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
			}
			return go;
		}
	}

	public enum PrimitiveType
	{
		Sphere = 0,
		Capsule = 1,
		Cylinder = 2,
		Cube = 3,
		Plane = 4,
		Quad = 5,
	}

	public class Component : Object
	{
		GameObject _gameObject;

		internal void Attach(GameObject go) => _gameObject = go;

		public GameObject gameObject => _gameObject;
		public Transform transform => _gameObject?.transform;
		public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

		public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

		public T GetComponent<T>()
		{
			foreach (var c in _gameObject.Components)
				if (c is T t) return t;
			return default;
		}

		public Component GetComponent(Type type)
		{
			foreach (var c in _gameObject.Components)
				if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T[] GetComponents<T>()
		{
			var list = new List<T>();
			foreach (var c in _gameObject.Components)
				if (c is T t) list.Add(t);
			return list.ToArray();
		}

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			Collect(transform, includeInactive, list, true);
			return list.Count > 0 ? list[0] : default;
		}

		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			Collect(transform, includeInactive, list, false);
			return list.ToArray();
		}

		// Depth first, the object itself first, as Unity orders them.
		static bool Collect<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
		{
			if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
			foreach (var c in t.gameObject.Components)
				if (c is T found)
				{
					into.Add(found);
					if (firstOnly) return true;
				}
			for (int i = 0; i < t.childCount; i++)
				if (Collect(t.GetChild(i), includeInactive, into, firstOnly)) return true;
			return false;
		}

		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

		public T GetComponentInParent<T>(bool includeInactive)
		{
			for (var t = transform; t != null; t = t.parent)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
				foreach (var c in t.gameObject.Components)
					if (c is T found) return found;
			}
			return default;
		}
	}

	public class Behaviour : Component
	{
		bool _enabled = true;

		public bool enabled
		{
			get => _enabled;
			set
			{
				if (_enabled == value) return;
				_enabled = value;
				if (this is MonoBehaviour mb) EngineLoop.Refresh(mb);
			}
		}

		public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		/// <summary>
		/// Holds only one required type, whereas Unity's attribute also takes a second and third
		/// (m_Type1, m_Type2).
		/// </summary>
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		internal int handle;
		public bool IsValid() => handle != 0;
	}

	public static class SceneManager
	{
		/// <summary>
		/// Always the same scene with handle 1, whereas Unity returns whichever scene is currently
		/// active; so every GameObject built through the constructor starts out in a valid scene.
		/// </summary>
		public static Scene GetActiveScene() => new Scene { handle = 1 };
	}
}

namespace UnityEngine.Serialization
{
	// Only so the namespace a source imports exists.
	public sealed class FormerlySerializedAsAttribute : Attribute
	{
	}
}
