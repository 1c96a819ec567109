/*
 * One UrlGroup table row, filled by column-name mapping in FetchUrlGroupQuery; Rules stays raw
 * text.
 */
namespace Dalrotix.Core.UrlGroups
{
    public sealed record UrlGroup
    {
        public long Id { get; set; }
        public long WebsiteAuditId { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        public string Name { get; set; }
        public string Rules { get; set; }
    }
}
