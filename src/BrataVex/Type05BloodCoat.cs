using System.Collections.Generic;
using UnityEngine;

namespace BrataVex;

/// <summary>The blood coat painted over a body's renderers, by level.</summary>
internal sealed class Type05BloodCoat
{
	private const string PlateName = "Type05Plate";

	private static readonly int BaseMapId = Shader.PropertyToID("_BaseColorMap");

	private static MaterialPropertyBlock _scratch;

	private readonly Slot[] _slots;

	/// <summary>The strength on screen, 0 to 1, and where the running fade started from.</summary>
	private float _strength, _fadeFrom;

	private double _fadeStart;

	private struct Slot
	{
		public Renderer Renderer;
		public int Index;
		public Texture Base;
		public RenderTexture Composite;
		public bool Plate;
	}

	/// <summary>Takes every material slot with a base map; the others are left bare.</summary>
	public Type05BloodCoat(Renderer[] renderers)
	{
		List<Slot> slots = new List<Slot>();
		foreach (Renderer renderer in renderers)
		{
			Material[] materials = renderer.sharedMaterials;
			for (int i = 0; i < materials.Length; i++)
			{
				Texture baseMap = materials[i] != null ? materials[i].GetTexture(BaseMapId) : null;
				if (baseMap != null)
				{
					slots.Add(new Slot { Renderer = renderer, Index = i, Base = baseMap, Plate = renderer.name == PlateName });
				}
			}
		}
		_slots = slots.ToArray();
	}

	/// <summary>The level shown, or being faded to.</summary>
	public byte Shown { get; private set; }

	public bool Fading { get; private set; }

	/// <summary>Shows a level at once.</summary>
	public void Show(byte level)
	{
		Shown = level;
		Fading = false;
		Paint(Type05BloodRules.LevelStrength(level));
	}

	/// <summary>Fades to a level from the given server time.</summary>
	public void FadeTo(byte level, double now)
	{
		Shown = level;
		_fadeFrom = _strength;
		_fadeStart = now;
		Tick(now);
	}

	public void Tick(double now)
	{
		Fading = now - _fadeStart < Type05BloodTuning.CoatFadeSeconds;
		Paint(Type05BloodRules.CoatStrength(_fadeFrom, Shown, _fadeStart, now));
	}

	/// <summary>The plate's own composite at this level, or null at level 0; release is what its owner frees.</summary>
	public RenderTexture AcquirePlate(byte level, out Texture release)
	{
		RenderTexture composite = null;
		foreach (Slot slot in _slots)
		{
			if (slot.Plate && slot.Index == 0)
			{
				composite = level > 0 ? Type05BloodAssets.Composite(slot.Base, Type05BloodRules.LevelStrength(level), null) : null;
				break;
			}
		}
		release = composite;
		return composite;
	}

	public static void SetBaseMap(Renderer renderer, int material, Texture texture)
	{
		_scratch ??= new MaterialPropertyBlock();
		renderer.GetPropertyBlock(_scratch, material);
		_scratch.SetTexture(BaseMapId, texture);
		renderer.SetPropertyBlock(_scratch, material);
	}

	public void Release()
	{
		for (int i = 0; i < _slots.Length; i++)
		{
			if (_slots[i].Composite is object)
			{
				Type05BloodAssets.Release(_slots[i].Composite);
				_slots[i].Composite = null;
			}
		}
	}

	/// <summary>Repaints every slot at a strength; a bare slot gets its own base map back.</summary>
	private void Paint(float strength)
	{
		if (strength == _strength)
		{
			return;
		}
		_strength = strength;
		for (int i = 0; i < _slots.Length; i++)
		{
			ref Slot slot = ref _slots[i];
			if (strength > 0f)
			{
				slot.Composite = Type05BloodAssets.Composite(slot.Base, strength, slot.Composite);
			}
			else if (slot.Composite is object)
			{
				Type05BloodAssets.Release(slot.Composite);
				slot.Composite = null;
			}
			SetBaseMap(slot.Renderer, slot.Index, slot.Composite != null ? slot.Composite : slot.Base);
		}
	}
}
