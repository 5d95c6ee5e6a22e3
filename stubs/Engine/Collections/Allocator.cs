// Stand-in for Unity.Collections: only the Allocator kinds, so the namespace the sources import exists.
namespace Unity.Collections
{
	public enum Allocator
	{
		Invalid = 0,
	}
}
