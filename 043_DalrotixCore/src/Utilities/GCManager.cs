/*
 * Forces a blocking, compacting, aggressive collection of every generation.
 */
namespace Dalrotix.Core.Utilities;

internal static class GCManager
{
	public static void CollectAtStageEnd()
	{
		GC.Collect(generation: GC.MaxGeneration, mode: GCCollectionMode.Aggressive, blocking: true, compacting: true);
	}
}
