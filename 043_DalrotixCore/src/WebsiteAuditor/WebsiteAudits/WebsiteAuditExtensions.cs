/*
 * Rebuild the settings objects on lists of website audits in place and return the same list for
 * chaining; a null list gives an empty immutable array instead of throwing. Settings are built
 * only when SerializedSettings holds text, and otherwise keep their previous value. The serialized
 * fields are emptied on every item either way, after any settings were built.
 */
using System.Collections.Immutable;

namespace Dalrotix.Core.WebsiteAuditor.WebsiteAudits
{
    public static class WebsiteAuditExtensions
    {
        public static IImmutableList<WebsiteAudit> DeserializeSettings(this IImmutableList<WebsiteAudit> websiteAudits)
        {
            if (websiteAudits == null) return ImmutableArray<WebsiteAudit>.Empty;

            foreach (var websiteAudit in websiteAudits)
            {
                // Create receives the whole audit rather than the string alone.
                if (string.IsNullOrEmpty(websiteAudit.SerializedSettings) == false)
                    websiteAudit.Settings = WebsiteAuditCrawlSettings.Create(websiteAudit);

                // Runs even when no settings were built, so every returned item has its serialized
                // fields emptied.
                websiteAudit.EmptySerializedFields();
            }

            return websiteAudits;
        }

        public static IImmutableList<WebsiteAuditListItem> DeserializeSettings(
            this IImmutableList<WebsiteAuditListItem> websiteAudits)
        {
            if (websiteAudits == null) return ImmutableArray<WebsiteAuditListItem>.Empty;

            foreach (var websiteAudit in websiteAudits)
            {
                if (string.IsNullOrEmpty(websiteAudit.SerializedSettings) == false)
                    websiteAudit.Settings = WebsiteAuditCrawlListItemSettings.Create(websiteAudit);

                websiteAudit.EmptySerializedFields();
            }

            return websiteAudits;
        }

        public static IImmutableList<WebsiteAudit> DeserializeAll(this IImmutableList<WebsiteAudit> websiteAudits)
        {
            if (websiteAudits == null) return ImmutableArray<WebsiteAudit>.Empty;

            foreach (var websiteAudit in websiteAudits)
            {
                // Delegates entirely to each audit; unlike DeserializeSettings, no fields are
                // emptied here.
                websiteAudit.DeserializeAll();
            }

            return websiteAudits;
        }
    }
}
