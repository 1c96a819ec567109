/*
 * Disposable cache of scheduled URI hashes with a recount method.
 */
namespace Dalrotix.Core.Crawler.Scheduling
{
	public interface IScheduledUriHashCache : IDisposable
	{
		int Count { get; }
		bool Contains(long uriHash);
		bool Add(long uriHash);
		int UpdateScheduledUriCount();
	}
}
