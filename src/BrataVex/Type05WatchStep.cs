namespace BrataVex;

/// <summary>
/// What the search watch asks for next. None is 0, so a default step reads as no step.
/// </summary>
internal enum Type05WatchStep : byte
{
    None,
    Walk,
    Turn,
    Hold
}
