/*
 * Contract for tracking links: filling from a database session, adding single links or batches
 * only when they are new, and listing stats for new links found.
 */
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
    public interface ILinkScheduler : IDisposable
    {
        IEnumerable<LinkStats> GetNewLinksFound();
        void Fill(IProcessDatabaseSession processDatabaseSession);
        bool AddIfNew(Link link, bool isHrefOnParentUrlMultipleTimes);
        /// <summary>
        /// The two lists pair by index, so each flag belongs to the link at the same position.
        /// </summary>
        int AddIfNewBatch(IReadOnlyList<Link> links, IReadOnlyList<bool> isHrefOnParentUrlMultipleTimes);
        void Dispose();
    }
}
