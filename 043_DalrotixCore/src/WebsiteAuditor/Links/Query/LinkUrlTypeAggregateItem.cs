/*
 * Holds one grouped row: depth bucket, URL count and content-type label.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class LinkUrlTypeAggregateItem
    {
        public int Depth { get; set; }

        public int Urls { get; set; }

        public string UrlType { get; set; }
    }
}
