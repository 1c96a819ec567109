using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// DOM size: element count, deepest nesting and the parent with the most children.
/// </summary>
public static class DomSizeInsight
{
    internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
    {
        urlResource.DomTotalElements = insights.DomTotalElements;
        urlResource.DomMaxDepth = insights.DomMaxDepth;
        urlResource.DomMaxChildren = insights.DomMaxChildren;
        urlResource.DomDeepestElement = insights.DomDeepestElement;
        urlResource.DomWidestParent = insights.DomWidestParent;
    }
}
