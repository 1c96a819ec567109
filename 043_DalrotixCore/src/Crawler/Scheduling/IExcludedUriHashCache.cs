/*
 * Disposable set of excluded URI hashes supporting add, remove, lookup and clearing.
 */
namespace Dalrotix.Core.Crawler.Scheduling
{
	public interface IExcludedUriHashCache : IDisposable
	{
		int Count { get; }

		bool Contains(long uriHash);

		void Add(long uriHash);

		bool Remove(long uriHash);

		void Clear();
	}
}
