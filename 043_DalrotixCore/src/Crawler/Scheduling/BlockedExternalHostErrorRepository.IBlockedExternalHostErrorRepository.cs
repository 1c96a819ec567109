/*
 * Declares the causes an external host can be recorded under, and a contract that tracks per-host
 * errors and blocks keyed by a numeric host hash.
 */
using System.Collections.Concurrent;

namespace Dalrotix.Core.Crawler.Scheduling
{
	public enum BlockedExternalHostReason
	{
		NullStatusCode,
		TooManyRequests,
		BlockedOrForbidden,
		ServerError,
		DroppedConnection
	}

	public interface IBlockedExternalHostErrorRepository
	{
		bool IsBlocked(long hostHash);

		/// <summary>
		/// Both the error and block calls take the hash together with the host string.
		/// </summary>
		void AddError(long hostHash, string host, BlockedExternalHostReason reason);

		void AddBlock(long hostHash, string host, BlockedExternalHostReason reason);

		IReadOnlyList<BlockedExternalHostEntry> GetBlockedHosts();

		void Clear();
	}
}
