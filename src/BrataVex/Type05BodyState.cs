using Unity.Netcode;

namespace BrataVex
{
    /// <summary>
    /// The networked record of one dormant body: mode, pose, plate and blood. X, Y, Z and Yaw
    /// hold the pose only while HasPose is set.
    /// </summary>
    internal struct Type05BodyState
    {
        public static readonly Type05BodyState Initial = new Type05BodyState { Mode = Type05BodyMode.Sleep };

        public Type05BodyMode Mode;
        /// <summary>Server time the mode's clip started.</summary>
        public double ClipStart;
        public int Generation;
        public bool HasPose;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public float Plate;
        public byte BloodLevel;
    }

    /// <summary>Wraps the body record for its NetworkVariable, sent as raw bytes.</summary>
    internal struct Type05BodyNetState : INetworkSerializeByMemcpy
    {
        public Type05BodyState Value;
    }

    /// <summary>The clip a body shows and the sample time within it.</summary>
    internal struct Type05BodyPose
    {
        public Type05Clip Clip;
        public float Time;
        /// <summary>True while the clip still plays; false once the pose holds still.</summary>
        public bool Running;
    }
}
