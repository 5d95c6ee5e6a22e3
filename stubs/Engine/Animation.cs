// Stand-in for UnityEngine's animation types: Keyframe and AnimationCurve (evaluated as Unity does), Animator, clips, controllers.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public struct Keyframe
	{
		public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}

		public float time { get; set; }
		public float value { get; set; }
		public float inTangent { get; set; }
		public float outTangent { get; set; }
	}

	public sealed class AnimationCurve
	{
		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys ?? new Keyframe[0];
		}

		/// <summary>Sorted by time.</summary>
		public Keyframe[] keys { get; set; }

		public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
			Linear(timeStart, value, timeEnd, value);

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
			float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
		}

		/// <summary>Cubic Hermite between the keys, clamped outside them.</summary>
		public float Evaluate(float time)
		{
			var k = keys;
			if (k.Length == 0) return 0f;
			if (time <= k[0].time) return k[0].value;
			if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
			int i = 0;
			while (time > k[i + 1].time) i++;
			Keyframe a = k[i], b = k[i + 1];
			float dt = b.time - a.time;
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
			float t = (time - a.time) / dt;
			float t2 = t * t, t3 = t2 * t;
			return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
				+ (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
		}
	}

	public sealed class AnimationClip : Object
	{
		public float length { get; internal set; }

		internal bool Loop;
		// The tag of the state that plays this clip ("" untagged).
		internal string Tag = "";
		// Transform curves: the path below the Animator ("" the Animator's own), the bound property (m_LocalPosition.x .. m_LocalRotation.w), the curve.
		internal readonly List<(string path, string property, AnimationCurve curve)> Curves = new List<(string, string, AnimationCurve)>();

		/// <summary>A transform curve ("localPosition.x" .. "localRotation.w"); the clip lasts to its last key.</summary>
		public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
		{
			Curves.Add((relativePath, "m_L" + propertyName.Substring(1), curve));
			length = Mathf.Max(length, curve.keys[curve.keys.Length - 1].time);
		}
	}

	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];

		// The state machine only as far as a bool parameter's transitions enter a state; the state for
		// false is where the machine rests at first (its clip played out).
		internal readonly Dictionary<(int parameter, bool value), AnimationClip> BoolStates = new Dictionary<(int, bool), AnimationClip>();
		internal AnimationClip Entry;

		/// <summary>Stand-in host API: setting the bool <paramref name="parameter"/> to <paramref name="value"/> plays <paramref name="clip"/>'s state, tagged <paramref name="tag"/>.</summary>
		public void AddBoolState(string parameter, bool value, AnimationClip clip, string tag = "")
		{
			BoolStates[(Animator.StringToHash(parameter), value)] = clip;
			clip.Tag = tag;
			if (!value) Entry ??= clip;
			var clips = new List<AnimationClip>(animationClips) { clip };
			animationClips = clips.ToArray();
		}
	}

	public sealed class Avatar : Object
	{
	}

	public enum AnimatorCullingMode
	{
		AlwaysAnimate = 0,
	}

	public struct AnimatorStateInfo
	{
		internal int _tagHash;

		public int shortNameHash { get; internal set; }
		public int fullPathHash { get; internal set; }
		/// <summary>Whole cycles done plus the fraction of the current one.</summary>
		public float normalizedTime { get; internal set; }
		public float length { get; internal set; }
		public bool loop { get; internal set; }

		public bool IsTag(string tag) => Animator.StringToHash(tag) == _tagHash;
	}

	public class Animator : Behaviour
	{
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public Avatar avatar { get; set; }
		public float speed { get; set; } = 1f;
		public bool applyRootMotion { get; set; }
		public AnimatorCullingMode cullingMode { get; set; }
		public bool writeDefaultValuesOnDisable { get; set; }

		/// <summary>CRC-32 of the UTF-8 name, as Unity hashes state and parameter names.</summary>
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in Encoding.UTF8.GetBytes(name))
			{
				crc ^= b;
				for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
			}
			return (int)~crc;
		}

		// Parameters are kept; a change enters the state the controller gives it, if any.
		readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

		public void SetBool(string name, bool value)
		{
			int hash = StringToHash(name);
			_bools.TryGetValue(hash, out bool was);
			_bools[hash] = value;
			if (was != value && runtimeAnimatorController != null && runtimeAnimatorController.BoolStates.TryGetValue((hash, value), out var clip))
				PlayInFixedTime(StringToHash(clip.name), 0, 0f);
		}

		// One layer. A Play or CrossFade takes effect at the next Update, as in Unity. Kept in one
		// readonly holder so an Instantiate copy starts without the original's playback.
		sealed class Playing
		{
			public AnimationClip Clip;
			public float Time;
		}

		sealed class Playback
		{
			public (int hash, float time, float fade, float progress)? Request;
			public Playing Current, From;
			public float Fade, Faded;
			public RuntimeAnimatorController BoundTo;
			// Every transform a clip of the controller animates, with its pose from before the first evaluation.
			public readonly Dictionary<string, (Transform transform, Vector3 position, Quaternion rotation)> Bound =
				new Dictionary<string, (Transform, Vector3, Quaternion)>();
		}

		readonly Playback _play = new Playback();

		public void PlayInFixedTime(int stateNameHash, int layer, float fixedTime) => _play.Request = (stateNameHash, fixedTime, 0f, 0f);

		public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset, float normalizedTransitionTime) =>
			_play.Request = (stateHashName, fixedTimeOffset, fixedTransitionDuration, normalizedTransitionTime);

		/// <summary>Applies a pending Play or CrossFade, advances by deltaTime times speed and poses the bones.</summary>
		public void Update(float deltaTime)
		{
			var p = _play;
			if (p.Request is var (hash, time, fade, progress))
			{
				p.Request = null;
				var clip = ClipOf(hash);
				if (clip != null)
				{
					p.From = fade > 0f && p.Current != null ? p.Current : null;
					p.Fade = fade;
					p.Faded = progress * fade;
					p.Current = new Playing { Clip = clip, Time = time };
				}
			}
			if (p.Current == null && runtimeAnimatorController.Entry is AnimationClip rest) p.Current = new Playing { Clip = rest, Time = rest.length };
			if (p.Current == null) return;
			float step = deltaTime * speed;
			p.Current.Time += step;
			if (p.From != null)
			{
				p.From.Time += step;
				p.Faded += step;
				if (p.Faded >= p.Fade) p.From = null;
			}
			Pose();
		}

		AnimationClip ClipOf(int hash)
		{
			foreach (var clip in runtimeAnimatorController?.animationClips ?? new AnimationClip[0])
				if (clip != null && (StringToHash(clip.name) == hash || StringToHash("Base Layer." + clip.name) == hash)) return clip;
			return null;
		}

		// Bones the clip leaves alone go back to their bound pose (write defaults); a cross-fade
		// blends the two clips' poses by its progress.
		void Pose()
		{
			var p = _play;
			if (p.BoundTo != runtimeAnimatorController)
			{
				p.BoundTo = runtimeAnimatorController;
				p.Bound.Clear();
				foreach (var clip in runtimeAnimatorController.animationClips)
					foreach (var curve in clip.Curves)
						if (!p.Bound.ContainsKey(curve.path) && (curve.path.Length == 0 ? transform : transform.Find(curve.path)) is Transform t)
							p.Bound[curve.path] = (t, t.localPosition, t.localRotation);
			}
			float weight = p.From != null ? p.Faded / p.Fade : 1f;
			foreach (var pair in p.Bound)
			{
				Sample(p.Current, pair.Key, pair.Value.position, pair.Value.rotation, out var position, out var rotation);
				if (p.From != null)
				{
					Sample(p.From, pair.Key, pair.Value.position, pair.Value.rotation, out var fromPosition, out var fromRotation);
					position = fromPosition + (position - fromPosition) * weight;
					float sign = Quaternion.Dot(fromRotation, rotation) < 0f ? -1f : 1f;
					rotation = new Quaternion(
						fromRotation.x + (sign * rotation.x - fromRotation.x) * weight, fromRotation.y + (sign * rotation.y - fromRotation.y) * weight,
						fromRotation.z + (sign * rotation.z - fromRotation.z) * weight, fromRotation.w + (sign * rotation.w - fromRotation.w) * weight);
				}
				pair.Value.transform.localPosition = position;
				pair.Value.transform.localRotation = rotation;
			}
		}

		static void Sample(Playing playing, string path, Vector3 position, Quaternion rotation, out Vector3 posed, out Quaternion turned)
		{
			float t = ClipTime(playing);
			foreach (var curve in playing.Clip.Curves)
			{
				if (curve.path != path) continue;
				float v = curve.curve.Evaluate(t);
				switch (curve.property)
				{
					case "m_LocalPosition.x": position.x = v; break;
					case "m_LocalPosition.y": position.y = v; break;
					case "m_LocalPosition.z": position.z = v; break;
					case "m_LocalRotation.x": rotation.x = v; break;
					case "m_LocalRotation.y": rotation.y = v; break;
					case "m_LocalRotation.z": rotation.z = v; break;
					case "m_LocalRotation.w": rotation.w = v; break;
				}
			}
			posed = position;
			turned = Quaternion.Normalize(rotation);
		}

		// A looping clip wraps, another holds its last frame.
		static float ClipTime(Playing playing)
		{
			float length = playing.Clip.length;
			if (length <= 0f) return 0f;
			if (!playing.Clip.Loop) return Mathf.Clamp(playing.Time, 0f, length);
			float t = playing.Time % length;
			return t < 0f ? t + length : t;
		}

		/// <summary>The state playing; during a cross-fade the one faded from, as in Unity.</summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			var playing = _play.From ?? _play.Current;
			if (playing == null) return default;
			var clip = playing.Clip;
			return new AnimatorStateInfo
			{
				_tagHash = StringToHash(clip.Tag),
				shortNameHash = StringToHash(clip.name),
				fullPathHash = StringToHash("Base Layer." + clip.name),
				normalizedTime = clip.length > 0f ? playing.Time / clip.length : 0f,
				length = clip.length,
				loop = clip.Loop,
			};
		}

		public bool IsInTransition(int layerIndex) => _play.From != null;
	}
}
