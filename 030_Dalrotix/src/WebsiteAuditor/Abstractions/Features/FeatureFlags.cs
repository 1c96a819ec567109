/*
 * Three independent boolean switches, each false unless it is set.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Features
{
    public sealed class FeatureFlags
    {
        public bool CurrentCrawling { get; set; }

        public bool PerformanceAudits { get; set; }

        public bool StructuredDataAudits { get; set; }
    }
}
