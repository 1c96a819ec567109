/*
 * Declares a single call that fetches report data for a view over a date range, with optional
 * paging and other arguments.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Google.GoogleAnalytics.Data;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public interface IGoogleAnalyticsClient
{
    /// <summary>
    /// Callers through this interface get these defaults compiled into the call site: null metrics
    /// and token, page size 50000, device "all" and sampling "DEFAULT".
    /// </summary>
    ReportsResponse FetchData(int viewId,
                                      DateTime startDate,
                                      DateTime endDate,
                                      List<GoogleAnalyticsMetric> metrics = null,
                                      string pageToken = null,
                                      int pageSize = 50000,
                                      string device = "all",
                                      string samplingLevel = "DEFAULT");
}
