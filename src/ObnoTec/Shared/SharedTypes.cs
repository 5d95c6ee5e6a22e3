/*
 * Indoor and outdoor scan range constants, 15 and 27, plus a StunEdge enum whose default value is
 * None.
 */
namespace ObnoTec.Shared
{
    internal static class ScanRange
    {
        internal const int Indoor = 15;
        internal const int Outdoor = 27;
    }

    internal enum StunEdge
    {
        None,
        Started,
        Ended
    }
}
