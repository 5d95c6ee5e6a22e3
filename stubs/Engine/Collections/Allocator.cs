// Stand-in for Unity.Collections: only the Allocator kinds, so the namespace the sources import exists.
namespace Unity.Collections
{
	public enum Allocator
	{
		Invalid = 0,
		None = 1,
		Temp = 2,
		TempJob = 3,
		Persistent = 4,
	}
}
