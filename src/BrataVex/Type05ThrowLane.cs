using System;
using UnityEngine;

namespace BrataVex;

/// <summary>The flight a throw along one heading would take, as planned before the launch.</summary>
internal struct Type05ThrowLane
{
    public Vector3 Origin;
    public float Speed;
    public float Lift;
    public bool Planned;
    /// <summary>The predicted horizontal distance of the flight.</summary>
    public float Distance;
    public bool Full;
    public bool Landing;

    internal static Type05ThrowLane Plan(
        Vector3 root,
        Vector3 robot,
        float yaw,
        in Type05PlayerCapsule capsule,
        float distance,
        float speed,
        float lift)
    {
        throw new NotImplementedException();
    }
}
