// Stand-in for UnityEngine's animation types: Keyframe and AnimationCurve (evaluated as Unity does), Animator, clips, controllers.
using System;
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
	}

	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
	}

	public sealed class Avatar : Object
	{
	}

	public enum AnimatorCullingMode
	{
		AlwaysAnimate = 0,
		CullUpdateTransforms = 1,
		CullCompletely = 2,
	}

	public struct AnimatorStateInfo
	{
		internal int _tagHash;

		public float normalizedTime { get; internal set; }
		public float length { get; internal set; }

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

		public void SetBool(string name, bool value) => throw new NotImplementedException();
		public void PlayInFixedTime(int stateNameHash, int layer, float fixedTime) => throw new NotImplementedException();
		public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset, float normalizedTransitionTime) =>
			throw new NotImplementedException();
		public void Update(float deltaTime) => throw new NotImplementedException();
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => throw new NotImplementedException();
		public bool IsInTransition(int layerIndex) => throw new NotImplementedException();
	}
}
