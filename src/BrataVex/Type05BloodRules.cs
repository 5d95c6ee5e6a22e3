using System;

namespace BrataVex;

/// <summary>The blood decisions: kill credits, the coat, the drip and where prints may land.</summary>
internal static class Type05BloodRules
{
	/// <summary>
	/// The level after crediting a kill, refused when the serial was already credited.
	/// </summary>
	public static bool TryCredit(byte current, int serial, int creditedSerial, out byte level)
	{
		throw new NotImplementedException();
	}

	public static Type05State WithCredit(Type05State state, byte level, double now)
	{
		throw new NotImplementedException();
	}

	public static bool IsNewCredit(in Type05State previous, in Type05State current, bool spawn)
	{
		throw new NotImplementedException();
	}

	/// <summary>True when the coat should fade up rather than snap.</summary>
	public static bool CoatRose(in Type05State previous, in Type05State current, bool spawn)
	{
		throw new NotImplementedException();
	}

	public static bool IsAwakePhase(Type05Phase phase)
	{
		throw new NotImplementedException();
	}

	public static bool DripLive(double killAt, double now, bool awake)
	{
		throw new NotImplementedException();
	}

	public static bool FloorAccepts(bool hit, float normalY, bool water)
	{
		throw new NotImplementedException();
	}

	public static bool TooClose(bool hasPrint, Type05Point last, float elapsed, Type05Point point)
	{
		throw new NotImplementedException();
	}

	/// <summary>The print frame after the previous one (-1 for none), from a random input of 0 to 2.</summary>
	public static int NextFrame(int previous, int random)
	{
		throw new NotImplementedException();
	}
}
