using System;

namespace BrataVex;

internal enum Type05VerifyPhase
{
	Wait,
	Grace,
	Locked,
	Hunt
}

internal static class Type05Verify
{
	public static Type05SightReaction Decide(float distance, bool identified, bool recentHunt, bool visible, out bool identify)
	{
		throw new NotImplementedException();
	}

	public static Type05VerifyPhase Phase(double elapsed, bool visible, bool held, out bool identify)
	{
		throw new NotImplementedException();
	}
}
