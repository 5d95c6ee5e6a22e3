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

    private const float Gravity = 9.81f;

    /// <summary>The flight is swept in slices of this many seconds.</summary>
    private const float Step = 0.05f;

    /// <summary>How far below the flight's end a floor still counts as a landing.</summary>
    private const float LandingDepth = 3.048f;

    /// <summary>
    /// The flight is planned until the victim is back at the launch height, the horizontal speed
    /// slowed so that happens within <paramref name="distance"/>. It is full when nothing cuts it
    /// short.
    /// </summary>
    internal static Type05ThrowLane Plan(
        Vector3 root,
        Vector3 robot,
        float yaw,
        in Type05PlayerCapsule capsule,
        float distance,
        float speed,
        float lift)
    {
        float air = lift > 0f ? 2f * lift / Gravity : 0f;
        var lane = new Type05ThrowLane
        {
            Origin = root,
            Lift = lift,
            Speed = air > 0f && speed * air > distance ? distance / air : speed,
        };
        // A root in a wall, or held through one, has no lane.
        lane.Planned = !capsule.Blocked(root)
            && !Physics.Linecast(new Vector3(robot.x, root.y, robot.z), root, capsule.Mask, QueryTriggerInteraction.Ignore);
        if (!lane.Planned)
        {
            return lane;
        }
        Vector3 end = root;
        int steps = (int)Math.Ceiling(air / Step);
        lane.Full = true;
        for (int step = 1; step <= steps; step++)
        {
            Vector3 next = PointAt(root, yaw, lane.Speed, lift, Math.Min(step * Step, air));
            if (capsule.Sweep(end, next, out _))
            {
                lane.Full = false;
                break;
            }
            end = next;
        }
        lane.Distance = new Vector2(end.x - root.x, end.z - root.z).magnitude;
        lane.Landing = Physics.Raycast(end, Vector3.down, LandingDepth, capsule.Mask, QueryTriggerInteraction.Ignore);
        return lane;
    }

    /// <summary>Where a victim launched from <paramref name="origin"/> is after <paramref name="time"/> seconds.</summary>
    internal static Vector3 PointAt(Vector3 origin, float yaw, float speed, float lift, float time)
    {
        Vector3 along = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        return origin + along * (speed * time) + Vector3.up * (lift * time - 0.5f * Gravity * time * time);
    }
}
