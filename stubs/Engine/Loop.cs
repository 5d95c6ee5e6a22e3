// Stand-in for Unity's player loop: the frame step the host calls, MonoBehaviour messages, deferred Destroy, trigger messages, and Debug's log.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.AI;

namespace UnityEngine
{
	/// <summary>The host's side of Unity's frame: call <see cref="Step"/> once per frame.</summary>
	public static class EngineLoop
	{
		sealed class Script
		{
			public MonoBehaviour Behaviour;
			public bool Awoken, Enabled, Started;
		}

		sealed class ByReference : IEqualityComparer<object>
		{
			public new bool Equals(object a, object b) => ReferenceEquals(a, b);
			public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
		}

		static readonly Dictionary<object, Script> _scripts = new Dictionary<object, Script>(new ByReference());
		static readonly List<Script> _order = new List<Script>();
		static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
		static readonly List<(Object target, double due)> _doomed = new List<(Object, double)>();
		static Dictionary<(int, int), (Collider, Collider)> _touching = new Dictionary<(int, int), (Collider, Collider)>();

		// The engine components the loop and the queries visit, in the order they were attached.
		internal static readonly List<Collider> Colliders = new List<Collider>();
		internal static readonly List<NavMeshAgent> Agents = new List<NavMeshAgent>();
		internal static readonly List<NavMeshObstacle> Obstacles = new List<NavMeshObstacle>();
		static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
		static readonly List<Animator> _animators = new List<Animator>();

		/// <summary>
		/// One frame of deltaTime seconds (scaled by Time.timeScale): non-kinematic Rigidbody motion, trigger enter/exit, Start then Update,
		/// NavMeshAgent movement, Animator.Update, LateUpdate, then the destroys that fall due.
		/// </summary>
		public static void Step(float deltaTime)
		{
			float dt = deltaTime * Time.timeScale;
			Time.frameCount++;
			Time.deltaTime = dt;
			Time.timeAsDouble += dt;
			_order.RemoveAll(s => s.Behaviour.IsDestroyed);
			Colliders.RemoveAll(c => c.IsDestroyed);
			Agents.RemoveAll(a => a.IsDestroyed);
			Obstacles.RemoveAll(o => o.IsDestroyed);
			_animators.RemoveAll(a => a.IsDestroyed);
			_bodies.RemoveAll(b => b.IsDestroyed);

			foreach (var body in _bodies.ToArray())
				if (!body.isKinematic && body.gameObject.activeInHierarchy && InScene(body.gameObject)) Guard(() => Move(body, dt), body);
			Triggers();
			var scripts = _order.ToArray();
			foreach (var s in scripts)
				if (s.Enabled && !s.Started && !s.Behaviour.IsDestroyed)
				{
					s.Started = true;
					Send(s.Behaviour, "Start");
				}
			foreach (var s in scripts)
				if (s.Enabled && s.Started && !s.Behaviour.IsDestroyed) Send(s.Behaviour, "Update");
			foreach (var agent in Agents.ToArray())
				if (Live(agent)) Guard(() => agent.Step(dt), agent);
			foreach (var animator in _animators.ToArray())
				if (Live(animator) && animator.runtimeAnimatorController != null) Guard(() => animator.Update(dt), animator);
			foreach (var s in scripts)
				if (s.Enabled && s.Started && !s.Behaviour.IsDestroyed) Send(s.Behaviour, "LateUpdate");

			for (int i = 0; i < _doomed.Count; i++)
				if (_doomed[i].due <= Time.timeAsDouble)
				{
					var target = _doomed[i].target;
					_doomed.RemoveAt(i--);
					Guard(() => Object.DestroyImmediate(target), target);
				}
		}

		// Falls under gravity and spins; on meeting a solid collider along the step it stops against it and rests.
		static void Move(Rigidbody body, float dt)
		{
			if (body.useGravity) body.velocity += Physics.gravity * dt;
			Vector3 step = body.velocity * dt;
			Transform t = body.transform;
			var own = body.GetComponentInChildren<Collider>();
			if (own != null && step.sqrMagnitude > 0f)
			{
				Bounds bounds = own.bounds;
				Vector3 dir = step.normalized;
				// From the centre, the box reaches this far along the motion.
				float half = Mathf.Abs(dir.x) * bounds.extents.x + Mathf.Abs(dir.y) * bounds.extents.y + Mathf.Abs(dir.z) * bounds.extents.z;
				var hits = new RaycastHit[16];
				int count = Physics.RaycastNonAlloc(bounds.center, dir, hits, half + step.magnitude, ~own.excludeLayers, QueryTriggerInteraction.Ignore);
				float stop = float.PositiveInfinity;
				for (int i = 0; i < count; i++)
					if (hits[i].collider.GetComponentInParent<Rigidbody>() != body) stop = Mathf.Min(stop, hits[i].distance);
				if (stop < float.PositiveInfinity)
				{
					t.position += dir * Mathf.Max(0f, stop - half);
					body.velocity = body.angularVelocity = Vector3.zero;
					return;
				}
			}
			t.position += step;
			t.rotation = Quaternion.AngleAxis(body.angularVelocity.magnitude * dt * Mathf.Rad2Deg, body.angularVelocity) * t.rotation;
		}

		static bool Live(Behaviour b) => !b.IsDestroyed && b.enabled && b.gameObject.activeInHierarchy && InScene(b.gameObject);

		/// <summary>In a scene: not part of a prefab asset loaded from a bundle (those get no messages and are not hit).</summary>
		internal static bool InScene(GameObject go)
		{
			var t = go.transform;
			while (t.parent != null) t = t.parent;
			return t.gameObject.scene.IsValid();
		}

		internal static void Attached(Component c)
		{
			switch (c)
			{
				case Collider collider: Colliders.Add(collider); break;
				case NavMeshAgent agent: Agents.Add(agent); break;
				case NavMeshObstacle obstacle: Obstacles.Add(obstacle); break;
				case Animator animator: _animators.Add(animator); break;
				case Rigidbody body: _bodies.Add(body); break;
			}
		}

		/// <summary>Sends Awake the first time the script's object is active in a scene, then OnEnable/OnDisable as it turns on or off.</summary>
		internal static void Refresh(MonoBehaviour b)
		{
			if (b.IsDestroyed || b.gameObject == null) return;
			bool live = b.gameObject.activeInHierarchy && InScene(b.gameObject);
			if (!_scripts.TryGetValue(b, out var s))
			{
				if (!live) return;
				_scripts[b] = s = new Script { Behaviour = b };
				_order.Add(s);
			}
			if (live && !s.Awoken)
			{
				s.Awoken = true;
				Send(b, "Awake");
			}
			bool on = live && !b.IsDestroyed && b.enabled && b.gameObject.activeInHierarchy;
			if (on == s.Enabled) return;
			s.Enabled = on;
			Send(b, on ? "OnEnable" : "OnDisable");
		}

		/// <summary>Refresh for every script of the object and its children.</summary>
		internal static void Refresh(GameObject go)
		{
			foreach (var c in go.GetComponents<MonoBehaviour>()) Refresh(c);
			var t = go.transform;
			var children = new Transform[t.childCount];
			for (int i = 0; i < children.Length; i++) children[i] = t.GetChild(i);
			foreach (var child in children) Refresh(child.gameObject);
		}

		/// <summary>Destroy: at the end of the frame, or once t seconds have passed.</summary>
		internal static void Defer(Object target, float t) => _doomed.Add((target, Time.timeAsDouble + Math.Max(0f, t)));

		/// <summary>Before DestroyImmediate takes the object away: OnDisable then OnDestroy to the scripts that woke.</summary>
		internal static void Destroying(Object target)
		{
			var behaviours = target is GameObject go ? go.GetComponentsInChildren<MonoBehaviour>(true)
				: target is MonoBehaviour mb ? new[] { mb } : new MonoBehaviour[0];
			var woken = new List<Script>();
			foreach (var b in behaviours)
				if (_scripts.TryGetValue(b, out var s))
				{
					_scripts.Remove(b);
					woken.Add(s);
				}
			foreach (var s in woken)
				if (s.Enabled)
				{
					s.Enabled = false;
					Send(s.Behaviour, "OnDisable");
				}
			foreach (var s in woken) Send(s.Behaviour, "OnDestroy");
		}

		// Unity's trigger rule: one of the two is a trigger and one has a Rigidbody or is a CharacterController.
		static void Triggers()
		{
			var live = Colliders.FindAll(c => c.enabled && c.gameObject.activeInHierarchy && InScene(c.gameObject) && c.HasShape);
			var now = new Dictionary<(int, int), (Collider, Collider)>();
			for (int i = 0; i < live.Count; i++)
				for (int j = i + 1; j < live.Count; j++)
				{
					Collider a = live[i], b = live[j];
					if (!a.isTrigger && !b.isTrigger || !Moves(a) && !Moves(b)) continue;
					var body = a.GetComponentInParent<Rigidbody>();
					if (body != null && body == b.GetComponentInParent<Rigidbody>()) continue;
					if (Physics.Overlap(a, b)) now[(a.GetInstanceID(), b.GetInstanceID())] = (a, b);
				}
			foreach (var pair in now)
				if (!_touching.ContainsKey(pair.Key)) TriggerPair("OnTriggerEnter", pair.Value);
			foreach (var pair in _touching)
				if (!now.ContainsKey(pair.Key) && pair.Value.Item1 && pair.Value.Item2) TriggerPair("OnTriggerExit", pair.Value);
			_touching = now;
		}

		static bool Moves(Collider c) => c is CharacterController || c.GetComponentInParent<Rigidbody>() != null;

		// Trigger messages reach every awake script of each side, disabled ones too, as in Unity.
		static void TriggerPair(string message, (Collider a, Collider b) pair)
		{
			foreach (var (self, other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
				foreach (var b in self.GetComponents<MonoBehaviour>())
					if (_scripts.TryGetValue(b, out var s) && s.Awoken) Send(b, message, other);
		}

		// Unity's messages: the method of that name on the script's class or a base class, whatever its access.
		static void Send(MonoBehaviour b, string message, Collider argument = null)
		{
			var key = (b.GetType(), message);
			if (!_messages.TryGetValue(key, out var method))
			{
				var parameters = argument == null ? Type.EmptyTypes : new[] { typeof(Collider) };
				for (Type t = key.Item1; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
				_messages[key] = method;
			}
			if (method == null) return;
			try
			{
				method.Invoke(b, argument == null ? null : new object[] { argument });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException, b);
			}
		}

		static void Guard(Action action, Object context)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Debug.LogException(e, context);
			}
		}
	}

	public enum LogType
	{
		Error = 0,
		Log = 3,
		Exception = 4,
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		/// <summary>Every Debug log line; with no subscriber they go to the console.</summary>
		public static event LogCallback logMessageReceived;

		internal static void Write(string condition, string stackTrace, LogType type)
		{
			var handler = logMessageReceived;
			if (handler != null) handler(condition, stackTrace, type);
			else Console.WriteLine(type == LogType.Log ? condition : type + ": " + condition + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
		}
	}

	public static class Debug
	{
		public static void LogException(Exception exception, Object context) =>
			Application.Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
	}
}
