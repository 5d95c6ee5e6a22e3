using System;

namespace BrataVex;

/// <summary>The robot waiting at a closed door it walked into for the door to open.</summary>
internal struct Type05DoorWait
{
    internal void Begin(double start)
    {
        throw new NotImplementedException();
    }

    internal Type05DoorWaitStep Step(double now, bool open, bool pictureChanged)
    {
        throw new NotImplementedException();
    }
}
