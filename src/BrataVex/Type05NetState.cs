using Unity.Netcode;

namespace BrataVex
{
    /// <summary>Wraps the robot's Type05State for its NetworkVariable, sent as raw bytes.</summary>
    internal struct Type05NetState : INetworkSerializeByMemcpy
    {
        public Type05State Value;
    }
}
