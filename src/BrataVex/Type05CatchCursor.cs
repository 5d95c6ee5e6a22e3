using System;

namespace BrataVex;

/// <summary>Walks a catch timeline, handing out each effect once as its time comes.</summary>
internal struct Type05CatchCursor
{
    internal void Begin(Type05CatchTimeline timeline)
    {
        throw new NotImplementedException();
    }

    internal bool TryNext(float elapsed, out Type05CatchEffect effect)
    {
        throw new NotImplementedException();
    }

    internal void Cancel()
    {
        throw new NotImplementedException();
    }
}
