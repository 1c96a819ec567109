/*
 * A host-blocking contract keyed by host hash; in the repository, AddError counts toward a
 * threshold while AddBlock blocks the host at once.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler.Scheduling;

public interface IBlockedExternalHostErrorRepository
{
    bool IsBlocked(long hostHash);

    void AddError(long hostHash, string host, BlockedExternalHostReason reason);

    void AddBlock(long hostHash, string host, BlockedExternalHostReason reason);

    IReadOnlyList<BlockedExternalHostEntry> GetBlockedHosts();
}
