using System;

namespace BrataVex;

internal static class Type05Sight
{
	public static bool Visible(in Type05SightSample sample, in Type05SensesSettings settings)
	{
		throw new NotImplementedException();
	}

	public static Type05Point GlimpseClue(Type05Point feet)
	{
		throw new NotImplementedException();
	}

	public static float Lerp(float from, float to, float t)
	{
		throw new NotImplementedException();
	}
}
