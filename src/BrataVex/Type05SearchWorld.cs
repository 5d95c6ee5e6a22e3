using System.Collections.Generic;

namespace BrataVex
{
    internal interface IType05SearchWorld
    {
        int NearestArea(Type05Point point, float radius, float maxRise);
        Type05Point AreaPoint(int area);
        /// <summary>
        /// Neighbours and Covers fill a caller-supplied array and return how many entries they
        /// wrote.
        /// </summary>
        int Neighbours(int area, int[] into);
        /// <summary>
        /// Gives the refusal as a Type05LeadReject. The adjusted point comes back through snapped.
        /// </summary>
        Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped);
        bool PathLength(Type05Point from, Type05Point to, out float metres);
        /// <summary>
        /// Bit 0 is set when a ray up from the point is blocked; bits 1 to 8 when the side rays,
        /// 45 degrees apart clockwise from +z, are blocked.
        /// </summary>
        int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength);
        int Covers(Type05Point origin, float radius, Type05Cover[] into);
        bool Clear(Type05Point from, Type05Point to);
    }

    internal interface IType05SpotSource
    {
        bool TryFindSpot(Type05PlacementRule rule, IReadOnlyCollection<int> excludedRooms, out Type05Spot spot);
    }
}
