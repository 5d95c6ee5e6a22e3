namespace BrataVex;

/// <summary>A placement spot found by <see cref="IType05SpotSource.TryFindSpot"/>.</summary>
internal struct Type05Spot
{
}
