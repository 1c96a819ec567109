/*
 * Holds one analytics profile as flat properties: numeric ids tying it to an account and web
 * property, plus site settings such as currency, default page, timezone and ecommerce tracking.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public class GoogleAnalyticsProfile
    {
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
