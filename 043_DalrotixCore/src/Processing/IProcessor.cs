/*
 * Contract for a processor run, with a name, a WebsiteAuditorStatus and a settable callback for
 * each lifecycle event, each receiving the WebsiteAuditCrawl. Start, Stop, Finish, Pause, Cancel
 * and ConnectionInterrupt drive the run.
 */
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Processing
{
    public interface IProcessor : IDisposable
    {
        string Name { get; }
        WebsiteAuditorStatus Status { get; }

        /// <summary>
        /// These callbacks are plain settable delegates, so assigning with = replaces any earlier
        /// handler.
        /// </summary>
        Action<WebsiteAuditCrawl> Initializing { get; set; }
        Action<WebsiteAuditCrawl> Started { get; set; }
        Action<WebsiteAuditCrawl, string> Log { get; set; }
        Action<WebsiteAuditCrawl, WebsiteAuditorProcessStatistics> Update { get; set; }
        Action<WebsiteAuditCrawl> Cancelled { get; set; }
        Action<WebsiteAuditCrawl> Paused { get; set; }
        Action<WebsiteAuditCrawl> Finished { get; set; }
        Action<WebsiteAuditCrawl> Complete { get; set; }
        Action<WebsiteAuditCrawl> Stopped { get; set; }
        /// <summary>
        /// The Error callback receives the crawl together with the exception.
        /// </summary>
        Action<WebsiteAuditCrawl, Exception> Error { get; set; }

        void Start();
        void Stop();
        void Finish();
        void StopProcess();
        void Cancel();
        void Pause();
        void ConnectionInterrupt();
    }
}
