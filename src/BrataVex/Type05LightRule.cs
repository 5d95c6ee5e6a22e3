/*
 * Returns how lit a target counts for sight, from 0 to 1. It is fully lit when light-based sight
 * is off or the player's light is on. Otherwise it uses the ambient level (0 without power),
 * raised by an unobstructed head-lamp beam that fades from 1 at the lamp to 0.2 at LampRange.
 */
using System;

namespace BrataVex;

internal static class Type05LightRule
{
	public static float Lit(in Type05SensesSettings settings, bool playerLightOn, float ambient, bool powerOff, float lampDistance, float lampGazeAngle, bool lampLineClear, bool headLampOn = true)
	{
		if (!settings.SightLight || playerLightOn)
		{
			return 1f;
		}
		float num = (powerOff ? 0f : Math.Clamp(ambient, 0f, 1f));
		if ((headLampOn && num < 1f && lampDistance < settings.LampRange && lampGazeAngle <= settings.LampBeamWidth / 2f) && lampLineClear)
		{
			float val = Type05Sight.Lerp(1f, 0.2f, lampDistance / settings.LampRange);
			num = Math.Max(num, val);
		}
		return num;
	}
}
