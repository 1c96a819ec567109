using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Layout shift culprits: the worst shift cluster, the largest shift and the shifts caused by unsized
/// images, iframes and web fonts.
/// </summary>
public static class ClsCulpritsInsight
{
    internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
    {
        urlResource.ClsWorstClusterScore = insights.ClsWorstClusterScore;
        urlResource.ClsWorstShiftElement = insights.ClsWorstShiftElement;
        urlResource.ClsLargestShift = insights.ClsLargestShift;
        urlResource.ClsUnsizedImageShifts = insights.ClsUnsizedImageShifts;
        urlResource.ClsIframeShifts = insights.ClsIframeShifts;
        urlResource.ClsFontShifts = insights.ClsFontShifts;
        urlResource.ClsCulpritShifts = insights.ClsCulpritShifts;
        urlResource.ClsSum = insights.ClsSum;
    }
}
