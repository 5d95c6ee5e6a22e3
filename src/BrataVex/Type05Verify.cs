namespace BrataVex;

/// <summary>
/// Wait while the scan movie runs, Grace for a moment after it, then the verdict: Hunt for a
/// target still held and visible, else Locked (the verify ends in a search).
/// </summary>
internal enum Type05VerifyPhase
{
	Wait,
	Grace,
	Locked,
	Hunt
}

internal static class Type05Verify
{
	/// <summary>Nearer than this, a player is hunted without a scan.</summary>
	public const float CloseMetres = 2.5f;

	public const double GraceSeconds = 0.5;

	/// <summary>
	/// Search when not visible. A known player, one seen just after a hunt, or one too close to
	/// scan is hunted; the close one also counts as identified. Anyone else is verified first.
	/// </summary>
	public static Type05SightReaction Decide(float distance, bool identified, bool recentHunt, bool visible, out bool identify)
	{
		identify = false;
		if (!visible)
		{
			return Type05SightReaction.Search;
		}
		if (identified || recentHunt)
		{
			return Type05SightReaction.Hunt;
		}
		if (distance <= CloseMetres)
		{
			identify = true;
			return Type05SightReaction.Hunt;
		}
		return Type05SightReaction.Verify;
	}

	public static Type05VerifyPhase Phase(double elapsed, bool visible, bool held, out bool identify)
	{
		identify = false;
		if (elapsed < Type05ScanPlan.Seconds(Type05ScanMode.Verify))
		{
			return Type05VerifyPhase.Wait;
		}
		if (elapsed < Type05ScanPlan.Seconds(Type05ScanMode.Verify) + GraceSeconds)
		{
			return Type05VerifyPhase.Grace;
		}
		if (!held || !visible)
		{
			return Type05VerifyPhase.Locked;
		}
		identify = true;
		return Type05VerifyPhase.Hunt;
	}
}
