/*
 * Combines page scheduling and process scheduling for an audit. It exposes its link scheduler and
 * blocked external host error store, progress callbacks for loading scheduled URLs, and methods to
 * delete excluded URLs, reschedule failed ones, rebuild from the data source and clear.
 */
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.WebsiteAuditor;

public interface IWebsiteAuditPageScheduler : IPageScheduler, IProcessScheduler, IDisposable
{
    ILinkScheduler LinkScheduler { get; }
	IBlockedExternalHostErrorRepository BlockedExternalHostErrorRepository {  get; }
    Action<int, int> LoadingScheduledUrls { get; set; }
    Action<int> ScheduledUrlsLoaded { get; set; }
    Action LoadedScheduledUrls { get; set; }


    void DeleteExcludedUrls();
    void ReScheduleFailedUrls(bool includeNotFounds);
    void BuildFromDataSource(int currentCrawlDepth = -1);
    void Clear();
}
