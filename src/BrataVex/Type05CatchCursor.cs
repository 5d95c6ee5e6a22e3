/*
 * Hands out a timeline's effects in Order, one per TryNext call, once elapsed time reaches each;
 * Begin rewinds to the start, and Cancel stops output until the next Begin.
 */
namespace BrataVex;

/// <summary>Walks a catch timeline, handing out each effect once as its time comes.</summary>
internal struct Type05CatchCursor
{
    private Type05CatchTimeline _timeline;
    private int _next;

    internal void Begin(Type05CatchTimeline timeline)
    {
        _timeline = timeline;
        _next = 0;
    }

    internal bool TryNext(float elapsed, out Type05CatchEffect effect)
    {
        effect = Type05CatchEffect.None;
        if (_timeline == null || _next >= _timeline.Order.Length
            || _timeline.TimeOf(_timeline.Order[_next]) > elapsed)
        {
            return false;
        }
        // An effect not yet due holds back every effect after it in Order.
        effect = _timeline.Order[_next++];
        return true;
    }

    internal void Cancel()
    {
        _timeline = null;
    }
}
