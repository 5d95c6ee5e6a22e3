using System;

namespace BrataVex;

internal static class Type05Sight
{
	/// <summary>A glimpse only tells the grid cell the player stood in.</summary>
	private static readonly float GlimpseCell = Type05BodyTuning.Metres(80f);

	/// <summary>
	/// Seen clearly enough to tell who it is: a clear line to the eyes or the body centre, within
	/// SightRange. Light and crouching act on how fast the gauge rises, where a player is noticed.
	/// </summary>
	public static bool Visible(in Type05SightSample sample, in Type05SensesSettings settings)
	{
		if (!sample.EyeLineClear && !sample.CentreLineClear)
		{
			return false;
		}
		return sample.Distance <= settings.SightRange;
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
