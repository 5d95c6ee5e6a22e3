namespace BrataVex;

/// <summary>A placement spot found by <see cref="IType05SpotSource.TryFindSpot"/>: the floor point, the facing and its room.</summary>
internal struct Type05Spot
{
    public Type05Point Position;
    public float Yaw;
    /// <summary>The level tile holding the spot, -1 for none.</summary>
    public int Room;
}
