/*
 * Lists robots line kinds; Unknown comes last, and Comment is the default.
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    public enum LineType
    {
        Comment,
        UserAgent,
        Sitemap,
        AccessRule,
        CrawlDelayRule,
        Unknown
    }
}
