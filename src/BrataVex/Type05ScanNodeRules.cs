using System;

namespace BrataVex
{
    /// <summary>What a scan node shows: its sub text, node type and whether it can be scanned.</summary>
    internal struct Type05ScanNodeStatus
    {
        public string SubText;
        public int NodeType;
        public bool Scannable;
    }

    internal static class Type05ScanNodeRules
    {
        public static Type05ScanNodeStatus ForRobot(Type05Phase phase, Type05SensePhase sense)
        {
            throw new NotImplementedException();
        }

        public static Type05ScanNodeStatus ForBody(Type05BodyMode mode, bool visible)
        {
            throw new NotImplementedException();
        }
    }
}
