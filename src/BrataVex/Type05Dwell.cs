namespace BrataVex
{
    internal struct Type05Dwell
    {
    }
}
