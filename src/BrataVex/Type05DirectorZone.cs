namespace BrataVex;

/// <summary>Where a hint is looked for: a circle around an anchor.</summary>
internal struct Type05DirectorZone
{
	public Type05Point Anchor;
	public float Radius;

	/// <summary>True when the anchor came from a heard noise rather than the grid.</summary>
	public bool FromNoise;
}
