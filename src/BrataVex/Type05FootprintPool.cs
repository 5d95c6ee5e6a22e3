using UnityEngine;
using UnityEngine.Rendering;

namespace BrataVex;

/// <summary>The bloody footprints, a fixed pool that ages on local time.</summary>
internal sealed class Type05FootprintPool
{
	private static readonly int ColorId = Shader.PropertyToID("_UnlitColor");

	/// <summary>One floor quad per frame of the print sheet, shared by every pool.</summary>
	private static Mesh[] _frames;

	private static MaterialPropertyBlock _scratch;

	private readonly GameObject[] _prints = new GameObject[Type05BloodTuning.PrintPoolSize];
	private readonly float[] _placedAt = new float[Type05BloodTuning.PrintPoolSize];
	private readonly float[] _strength = new float[Type05BloodTuning.PrintPoolSize];
	private readonly bool[] _live = new bool[Type05BloodTuning.PrintPoolSize];
	private float _nextFade;

	public int Active { get; private set; }

	/// <summary>Lays a print; budget is the prints left, this one included.</summary>
	public void Place(Vector3 point, Vector3 normal, Vector3 forward, int frame, int budget, float dimmer, float now)
	{
		// A free slot if there is one, else the oldest print is taken over.
		int slot = 0;
		for (int i = 0; i < _prints.Length; i++)
		{
			if (!_live[i])
			{
				slot = i;
				break;
			}
			if (_placedAt[i] < _placedAt[slot])
			{
				slot = i;
			}
		}
		GameObject print = _prints[slot] ??= NewPrint();
		if (!_live[slot])
		{
			_live[slot] = true;
			print.SetActive(true);
			Active++;
		}
		// The quad lies on the floor, heading the way the robot faces.
		Vector3 heading = forward - normal * Vector3.Dot(forward, normal);
		print.transform.SetPositionAndRotation(point + normal * Type05BloodTuning.PrintLift, Quaternion.LookRotation(heading, normal));
		print.GetComponent<MeshFilter>().sharedMesh = Frames()[frame];
		_placedAt[slot] = now;
		_strength[slot] = Type05BloodRules.PrintStrength(budget, dimmer);
		Paint(slot, 1f);
	}

	public void Tick(float now)
	{
		if (now < _nextFade)
		{
			return;
		}
		_nextFade = now + Type05BloodTuning.PrintFadeInterval;
		for (int i = 0; i < _prints.Length; i++)
		{
			if (!_live[i])
			{
				continue;
			}
			float fade = Type05BloodRules.PrintFade(now - _placedAt[i]);
			if (fade <= 0f)
			{
				_live[i] = false;
				_prints[i].SetActive(false);
				Active--;
			}
			else if (fade < 1f)
			{
				Paint(i, fade);
			}
		}
	}

	public void Release()
	{
		foreach (GameObject print in _prints)
		{
			if (print != null)
			{
				Object.Destroy(print);
			}
		}
		Active = 0;
	}

	private GameObject NewPrint()
	{
		GameObject print = new GameObject("Type05BloodPrint");
		print.transform.localScale = Vector3.one * Type05BloodTuning.PrintWidth;
		print.AddComponent<MeshFilter>();
		MeshRenderer renderer = print.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = Type05BloodAssets.Print;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		return print;
	}

	private void Paint(int slot, float fade)
	{
		Color color = Type05BloodAssets.Print.GetColor(ColorId);
		color.a *= _strength[slot] * fade;
		_scratch ??= new MaterialPropertyBlock();
		_scratch.SetColor(ColorId, color);
		_prints[slot].GetComponent<MeshRenderer>().SetPropertyBlock(_scratch);
	}

	/// <summary>Unit quads in the XZ plane, each mapped to one cell of the 2 by 2 print sheet.</summary>
	private static Mesh[] Frames()
	{
		if (_frames != null)
		{
			return _frames;
		}
		_frames = new Mesh[Type05BloodTuning.PrintFrames];
		for (int f = 0; f < _frames.Length; f++)
		{
			float u = f % 2 * 0.5f, v = f / 2 * 0.5f;
			_frames[f] = new Mesh
			{
				name = "Type05BloodPrint" + f,
				vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) },
				uv = new[] { new Vector2(u, v), new Vector2(u, v + 0.5f), new Vector2(u + 0.5f, v + 0.5f), new Vector2(u + 0.5f, v) },
				triangles = new[] { 0, 1, 2, 0, 2, 3 }
			};
			_frames[f].RecalculateBounds();
		}
		return _frames;
	}
}
