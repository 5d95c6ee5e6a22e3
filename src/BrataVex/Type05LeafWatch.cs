using System;

namespace BrataVex;

/// <summary>Tells when a missing door leaf has been gone long enough to end the operation.</summary>
internal struct Type05LeafWatch
{
    internal bool Gone(Type05DoorMode mode, bool leafPresent, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
