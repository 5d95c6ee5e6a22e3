namespace BrataVex;

/// <summary>A piece of cover found near a point by <see cref="IType05SearchWorld.Covers"/>.</summary>
internal struct Type05Cover
{
}
