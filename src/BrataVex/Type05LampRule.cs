/*
 * Decides the head lamp and the eye glow. ShouldLampBeOn uses hysteresis: the lamp turns on at 2.5
 * lux or below and turns off only at 4.5 or above. Loss of power forces it on, and an unreadable
 * reading keeps its current state. EyeMode maps the phase, the catch stage and the lamp to Off,
 * Dim or Bright, and EmissiveScale turns that mode into a brightness.
 */
namespace BrataVex;

internal static class Type05LampRule
{
	public const float LuxOn = 2.5f;

	public const float LuxOff = 4.5f;

	public const double ProbeIntervalSeconds = 0.3;

	public const float LookAheadMetres = 3.5f;

	public const float EmissiveOff = 0f;

	public const float EmissiveDim = 0.2f;

	public const float EmissiveBright = 1f;

	public static bool ShouldLampBeOn(bool currentlyOn, bool powerOff, float ambientLux)
	{
		if (powerOff)
		{
			return true;
		}
		if (!float.IsFinite(ambientLux))
		{
			return currentlyOn;
		}
		if (currentlyOn)
		{
			// At 3.0 lux the lamp keeps whatever state it already has.
			return ambientLux < 4.5f;
		}
		return ambientLux <= 2.5f;
	}

	public static bool IsHoldDimmed(Type05Phase phase, Type05CatchStage catchStage)
	{
		if (phase == Type05Phase.Attacking)
		{
			if (catchStage != Type05CatchStage.Reserved)
			{
				return catchStage == Type05CatchStage.Held;
			}
			return true;
		}
		return false;
	}

	public static Type05EyeVisualMode EyeMode(Type05Phase phase, Type05CatchStage catchStage, bool headLampOn)
	{
		// Dormant and the phases with numeric values 7 to 9 show no glow; the unsigned subtraction
		// tests that range in a single comparison.
		if (phase == Type05Phase.Dormant || (uint)(phase - 7) <= 2u)
		{
			return Type05EyeVisualMode.Off;
		}
		if (IsHoldDimmed(phase, catchStage))
		{
			return Type05EyeVisualMode.Dim;
		}
		if (!headLampOn)
		{
			return Type05EyeVisualMode.Dim;
		}
		return Type05EyeVisualMode.Bright;
	}

	public static float EmissiveScale(Type05EyeVisualMode mode)
	{
		return mode switch
		{
			Type05EyeVisualMode.Dim => 0.2f, 
			Type05EyeVisualMode.Bright => 1f, 
			_ => 0f, 
		};
	}
}
