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
        /// <summary>
        /// The node names what the robot does, as an enemy (node type 1); a wreck is a plain point
        /// of interest (0), and a robot not yet woken reads as the dormant body it stands in.
        /// </summary>
        public static Type05ScanNodeStatus ForRobot(Type05Phase phase, Type05SensePhase sense)
        {
            string text = phase switch
            {
                Type05Phase.Dormant => "Dormant",
                Type05Phase.Dying or Type05Phase.Dead => "Destroyed",
                Type05Phase.Shutdown => "Shut down",
                Type05Phase.Waking => "Waking",
                Type05Phase.Attacking => "Attacking",
                Type05Phase.Welding => "Welding",
                _ => sense switch
                {
                    Type05SensePhase.Investigating => "Investigating",
                    Type05SensePhase.Verifying => "Scanning",
                    Type05SensePhase.Hunting => "Hunting",
                    Type05SensePhase.Searching => "Searching",
                    _ => phase == Type05Phase.Working ? "Working" : "Patrolling",
                },
            };
            bool wreck = phase == Type05Phase.Dying || phase == Type05Phase.Dead;
            return new Type05ScanNodeStatus { SubText = text, NodeType = wreck ? 0 : 1, Scannable = true };
        }

        /// <summary>
        /// A body shows only while visible: asleep or rested it reads as a dormant enemy, a wreck as a
        /// plain point of interest.
        /// </summary>
        public static Type05ScanNodeStatus ForBody(Type05BodyMode mode, bool visible)
        {
            if (!visible)
            {
                return new Type05ScanNodeStatus { SubText = string.Empty, NodeType = 1, Scannable = false };
            }
            string text = mode switch
            {
                Type05BodyMode.Destroyed => "Destroyed",
                Type05BodyMode.Shutdown => "Shut down",
                _ => "Dormant",
            };
            return new Type05ScanNodeStatus { SubText = text, NodeType = mode == Type05BodyMode.Destroyed ? 0 : 1, Scannable = true };
        }
    }
}
