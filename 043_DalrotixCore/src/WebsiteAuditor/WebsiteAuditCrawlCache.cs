/*
 * Declares an empty class in the WebsiteAuditor namespace with no members.
 */
namespace Dalrotix.Core.WebsiteAuditor
{
    using Dalrotix.Common.Uris;
    using Dalrotix.Core.Crawler;
    using Dalrotix.Core.Content;
    using Dalrotix.Core.Data;

    public class WebsiteAuditCrawlCache
    {
    }
}
