/*
 * Batch helpers that run a per-item deserialization step on every crawl in an immutable list and
 * return that same list, so they chain after a query. Items are changed in place while the list
 * itself stays the same. The list-item overload also empties the serialized fields after
 * deserializing. None of these methods checks for a null list, so a null argument throws when the
 * loop starts.
 */
using System.Collections.Immutable;

namespace Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls
{
    public static class WebsiteAuditCrawlExtensions
    {

        public static IImmutableList<WebsiteAuditCrawl> DeserializeBasicUIData(this IImmutableList<WebsiteAuditCrawl> websiteAudits)
        {
            foreach (var websiteAudit in websiteAudits)
            {
                websiteAudit.DeserializeBasicUIData();
            }

            return websiteAudits;
        }
        
        public static IImmutableList<WebsiteAuditCrawlListItem> DeserializeBasicUIData(this IImmutableList<WebsiteAuditCrawlListItem> websiteAudits)
        {
            foreach (var websiteAudit in websiteAudits)
            {
                websiteAudit.DeserializeBasicUIData();
                // Order matters: the fields are emptied only after DeserializeBasicUIData has run
                // on the same item.
                websiteAudit.EmptySerializedFields();
            }

            return websiteAudits;
        }

        public static IImmutableList<WebsiteAuditCrawl> DeserializeListUIData(this IImmutableList<WebsiteAuditCrawl> websiteAudits)
        {
            foreach (var websiteAudit in websiteAudits)
            {
                // Each item runs its own list-level step; no fields are cleared here.
                websiteAudit.DeserializeListUIData();
            }

            return websiteAudits;
        }

        public static IImmutableList<WebsiteAuditCrawl> DeserializeAll(this IImmutableList<WebsiteAuditCrawl> websiteAudits)
        {
            foreach (var websiteAudit in websiteAudits)
            {
                // Each item runs its full deserialization, and no fields are cleared.
                websiteAudit.DeserializeAll();
            }

            return websiteAudits;
        }
    }
}
