using System;
using UnityEngine;

namespace BrataVex;

/// <summary>The blood coat painted over a body's renderers, by level.</summary>
internal sealed class Type05BloodCoat
{
	public Type05BloodCoat(Renderer[] renderers)
	{
		throw new NotImplementedException();
	}

	/// <summary>The level shown, or being faded to.</summary>
	public byte Shown { get; private set; }

	public bool Fading { get; private set; }

	/// <summary>Shows a level at once.</summary>
	public void Show(byte level)
	{
		throw new NotImplementedException();
	}

	/// <summary>Fades to a level from the given server time.</summary>
	public void FadeTo(byte level, double now)
	{
		throw new NotImplementedException();
	}

	public void Tick(double now)
	{
		throw new NotImplementedException();
	}

	/// <summary>A plate texture at the level; the caller frees it with Type05BloodAssets.Release.</summary>
	public RenderTexture AcquirePlate(byte level, out Texture release)
	{
		throw new NotImplementedException();
	}

	public static void SetBaseMap(Renderer renderer, int material, Texture texture)
	{
		throw new NotImplementedException();
	}

	public void Release()
	{
		throw new NotImplementedException();
	}
}
