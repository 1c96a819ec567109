/*
 * Splits a page's Largest Contentful Paint time into time to first byte, resource load delay, load
 * duration and render delay, all in milliseconds. Bind reads browser timing records and stores raw
 * subparts on a PerformanceInsightsResult. Write later copies the LCP element details and
 * whole-millisecond subparts from that result onto the UrlResource, so it only has what Bind or
 * other code left there.
 */
using System;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights
{
    public static class LcpBreakdownInsight
    {
        /// <summary>
        /// The page's LCP time, as a browser reports it. The render time is the figure the
        /// audit reports, with the load time standing for an image whose render was not
        /// reported and the start time as the candidate's last resort.
        /// </summary>
        public static double? LcpTime(LcpEntryRecord lcp)
        {
            // Falls back field by field: with RenderTime 0 and LoadTime 1200 the result is 1200,
            // and with both 0 it is StartTime.
            return lcp is null
                ? null
                : lcp.RenderTime > 0
                    ? lcp.RenderTime
                    : lcp.LoadTime > 0 ? lcp.LoadTime : lcp.StartTime;
        }

        internal static void Bind(
            PerformanceInsightsResult result,
            LcpEntryRecord lcp,
            NavigationTimingRecord? navigation,
            NetworkRequestRecord? lcpRequest,
            ResourceTimingRecord? lcpResource,
            bool isImage)
        {
            var lcpTime = LcpTime(lcp).Value;
            // Nothing is stored unless navigation has a positive responseStart and the LCP time is
            // positive, so the result keeps its earlier values.
            if (navigation is null || !(navigation.ResponseStart > 0) || lcpTime <= 0)
            {
                return;
            }

            var ttfb = navigation.ResponseStart;
            result.LcpTimeMs = lcpTime;
            result.LcpTtfbMs = ttfb;

            // An image LCP element with a resource timing entry that started before the
            // LCP time splits into load delay, load duration and render delay.
            if (isImage && !string.IsNullOrEmpty(lcp.Url) && lcpResource is { ResponseEnd: > 0 }
                && lcpResource.StartTime < lcpTime)
            {
                var resource = lcpResource!;

                // For example, with TTFB 300, resource start 450, response end 900 and LCP 1000,
                // the parts are 150, 450 and 100, which add back to 1000 with TTFB.
                result.LcpLoadDelayMs = resource.StartTime - ttfb;
                result.LcpLoadDurationMs = resource.ResponseEnd - resource.StartTime;
                result.LcpRenderDelayMs = lcpTime - resource.ResponseEnd;
                return;
            }

            // Without a request for the LCP element, everything after TTFB is render delay.
            if (lcpRequest is null)
            {
                // When a request exists but its timing does not qualify, no subparts are set and
                // only LCP and TTFB remain.
                result.LcpRenderDelayMs = lcpTime - ttfb;
            }
        }

        internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
        {
            urlResource.LcpElementType = insights.LcpElementType;
            urlResource.LcpElementUrl = insights.LcpElementUrl;
            urlResource.LcpElement = insights.LcpElement;
            WriteSubparts(insights, urlResource);
        }

        private static void WriteSubparts(
            PerformanceInsightsResult insights,
            UrlResource urlResource)
        {
            // If either total is missing, each stored part is rounded separately, and nulls pass
            // through.
            if (insights.LcpTimeMs is not { } lcpTime || insights.LcpTtfbMs is not { } ttfb)
            {
                urlResource.LcpTtfbMs = RoundMs(insights.LcpTtfbMs);
                urlResource.LcpLoadDelayMs = RoundMs(insights.LcpLoadDelayMs);
                urlResource.LcpLoadDurationMs = RoundMs(insights.LcpLoadDurationMs);
                urlResource.LcpRenderDelayMs = RoundMs(insights.LcpRenderDelayMs);
                return;
            }

            // Boundaries are rounded as absolute times before subtracting, so the parts sum
            // exactly to the rounded LCP. With TTFB 100.4, delay 50.3, duration 20.4 and LCP
            // 200.6, the boundaries 100, 151, 171 and 201 give 51, 20 and 30.
            var lcpTimeMs = RoundMs(ttfb)!.Value;
            var roundedLcpTimeMs = RoundMs(lcpTime)!.Value;
            urlResource.LcpTtfbMs = lcpTimeMs;
            urlResource.LcpLoadDelayMs = null;
            urlResource.LcpLoadDurationMs = null;
            urlResource.LcpRenderDelayMs = null;

            if (insights.LcpLoadDelayMs is { } loadDelay && insights.LcpLoadDurationMs is { } loadDuration)
            {
                var requestStartMs = RoundMs(ttfb + loadDelay)!.Value;
                var responseEndMs = RoundMs(ttfb + loadDelay + loadDuration)!.Value;
                urlResource.LcpLoadDelayMs = requestStartMs - lcpTimeMs;
                urlResource.LcpLoadDurationMs = responseEndMs - requestStartMs;
                urlResource.LcpRenderDelayMs = roundedLcpTimeMs - responseEndMs;
            }
            else if (insights.LcpRenderDelayMs is not null)
            {
                // With no load parts, render delay runs from rounded TTFB to rounded LCP time.
                urlResource.LcpRenderDelayMs = roundedLcpTimeMs - lcpTimeMs;
            }
        }

        internal static double? RoundMs(double? value)
        {
            // Halves round away from zero, so 12.5 becomes 13 and -12.5 becomes -13.
            return value is not { } ms ? null : Math.Round(ms, 0, MidpointRounding.AwayFromZero);
        }
    }
}
