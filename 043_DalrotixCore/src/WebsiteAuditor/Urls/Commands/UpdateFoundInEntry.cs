/*
 * Carries a crawl id and a URL hash as plain data for an update command.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    public class UpdateFoundInEntry
    {
        public long WebsiteAuditCrawlId { get; set; }
        public long UrlHash { get; set; }
    }
}
