using System;

namespace BrataVex;

internal static class Type05Sight
{
	/// <summary>Share of SightRange a player is still seen at in no light at all.</summary>
	private const float DarkRangeShare = 0.2f;

	private const float CrouchRangeShare = 0.6f;

	/// <summary>A glimpse only tells the grid cell the player stood in.</summary>
	private static readonly float GlimpseCell = Type05BodyTuning.Metres(80f);

	/// <summary>
	/// Seen clearly enough to tell who it is: a clear line to the eyes or the body centre, within
	/// SightRange shortened by darkness and by crouching.
	/// </summary>
	public static bool Visible(in Type05SightSample sample, in Type05SensesSettings settings)
	{
		if (!sample.EyeLineClear && !sample.CentreLineClear)
		{
			return false;
		}
		float range = settings.SightRange * Lerp(DarkRangeShare, 1f, sample.Lit) * (sample.Crouching ? CrouchRangeShare : 1f);
		return sample.Distance <= range;
	}

	public static Type05Point GlimpseClue(Type05Point feet)
	{
		return new Type05Point(MathF.Round(feet.X / GlimpseCell) * GlimpseCell, feet.Y, MathF.Round(feet.Z / GlimpseCell) * GlimpseCell);
	}

	/// <summary>As Unity's Mathf.Lerp: t is clamped to 0..1.</summary>
	public static float Lerp(float from, float to, float t)
	{
		return from + (to - from) * Math.Clamp(t, 0f, 1f);
	}
}
