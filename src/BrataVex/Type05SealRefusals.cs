using System;

namespace BrataVex;

/// <summary>Seals refused for a door from given observation and robot positions.</summary>
internal sealed class Type05SealRefusals
{
    internal void Refuse(int door, Type05Point observation, Type05Point robot, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
