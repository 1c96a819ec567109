/*
 * Carries the same profile fields as GoogleAnalyticsProfile plus a Selected flag, so a list of
 * views can record which entries were picked. Nothing in the class itself uses the imported
 * extensions.
 */
using Dalrotix.Core.Extensions;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public class GoogleAnalyticsPropertyView
    {
        public bool Selected { get; set; }
        public int Id { get; set; }
        public int AccountId { get; set; }
        public int InternalWebPropertyId { get; set; }
        public string WebPropertyId { get; set; }
        public string Name { get; set; }
        public string Currency { get; set; }
        public string DefaultPage { get; set; }
        public string WebSiteUrl { get; set; }
        public string Timezone { get; set; }
        public bool EcommerceTracking { get; set; }
    }
}
