namespace BrataVex;

/// <summary>A piece of cover found near a point by <see cref="IType05SearchWorld.Covers"/>.</summary>
internal struct Type05Cover
{
    /// <summary>Where the robot stands to look behind the cover, on the NavMesh.</summary>
    public Type05Point Point;

    /// <summary>The cover itself, for the robot to turn to and scan.</summary>
    public Type05Point Focus;
}
