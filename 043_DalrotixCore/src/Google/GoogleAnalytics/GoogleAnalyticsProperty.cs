/*
 * Holds one web property entry with its string Id, owning account, default profile and profile
 * count, and a Selected flag for the caller to set.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public class GoogleAnalyticsProperty
    {
        public bool Selected { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public int AccountId { get; set; }
        public int DefaultProfileId { get; set; }
        public int ProfileCount { get; set; }
        public int InternalWebPropertyId { get; set; }
        public string SelfLink { get; set; }
        public string WebSiteUrl { get; set; }
    }
}
