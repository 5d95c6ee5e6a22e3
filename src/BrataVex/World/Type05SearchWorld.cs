using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace BrataVex.World;

/// <summary>
/// The facility as the search rules see it, answered from the NavMesh and physics around one
/// robot.
/// </summary>
internal sealed class Type05SearchWorld : IType05SearchWorld, IType05SpotSource
{
    private readonly NavMeshAgent _agent;
    private readonly ulong _robotId;

    internal Type05SearchWorld(NavMeshAgent agent, ulong robotId)
    {
        _agent = agent;
        _robotId = robotId;
    }

    public int NearestArea(Type05Point point, float radius, float maxRise)
    {
        throw new NotImplementedException();
    }

    public Type05Point AreaPoint(int area)
    {
        throw new NotImplementedException();
    }

    public int Neighbours(int area, int[] into)
    {
        throw new NotImplementedException();
    }

    public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped)
    {
        throw new NotImplementedException();
    }

    public bool PathLength(Type05Point from, Type05Point to, out float metres)
    {
        throw new NotImplementedException();
    }

    public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength)
    {
        throw new NotImplementedException();
    }

    public int Covers(Type05Point origin, float radius, Type05Cover[] into)
    {
        throw new NotImplementedException();
    }

    public bool Clear(Type05Point from, Type05Point to)
    {
        throw new NotImplementedException();
    }

    public bool TryFindSpot(Type05PlacementRule rule, IReadOnlyCollection<int> excludedRooms, out Type05Spot spot)
    {
        throw new NotImplementedException();
    }
}
