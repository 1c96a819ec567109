/*
 * Pages through a Google Analytics report for a site and turns each row whose host fits the
 * configured site URL into a URL hash and path. Fetch requests pages of up to 50000 rows, passes
 * each page's list to UrlsFetched, follows NextPageToken until there is none or the limit is
 * reached, and then sets IsFinished.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleAnalytics.Data;
using Dalrotix.Core.Google.GoogleAnalytics.Queries;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public  class GoogleAnalyticsData
    {
        private readonly GoogleAnalyticsClient _googleAnalyticsClient;
        private readonly ProcessDatabaseSession _processDatabaseSession;

        public Action Error;
        public Action<IList<GaUrlData>> UrlsFetched;
        public Action<int, int, int> UpdateProgress;

        [JsonConverter(typeof(BooleanConverter))]
        public bool IsFinished { get; set; }

        public GoogleAnalyticsData(GoogleAnalyticsClient googleAnalyticsClient, ProcessDatabaseSession processDatabaseSession)
        {
            _googleAnalyticsClient = googleAnalyticsClient;
            _processDatabaseSession = processDatabaseSession;
        }

        public void Fetch(PageSchedulerInMemory pageSchedulerInMemory, GoogleAnalyticsSettings googleAnalyticsSettings)
        {
            string pageToken = null;

            // The window ends yesterday: with Days = 30, startDate is 31 days before today and
            // endDate 30 days after that.
            var startDate = DateTime.Today.AddDays(-(googleAnalyticsSettings.Days + 1));
            var endDate = startDate.AddDays(googleAnalyticsSettings.Days);

            // total comes from the first page's RowCount and is never increased afterwards.
            var total = 0;

            // Removing the trailing slash keeps the joined URL from doubling it when the path
            // starts with one.
            var baseUrl = googleAnalyticsSettings.WebSiteUrl.Trim().TrimEnd('/');

            while (true)
            {
                var reportsResponse = _googleAnalyticsClient.FetchData(googleAnalyticsSettings.ProfileId, startDate, endDate, null, pageToken, 50000, googleAnalyticsSettings.Device, googleAnalyticsSettings.SamplingLevel);

                if (reportsResponse == null || reportsResponse.Reports.Count == 0)
                {
                    break;
                }

                var report = reportsResponse.Reports[0];

                if (total == 0) total = report.Data.RowCount.GetValueOrDefault();

                var gaUrlDataList = new List<GaUrlData>();

                for (var i = 0; i < report.Data.Rows.Count; i++)
                {
                    var reportRow = report.Data.Rows[i];

                    // A row with fewer than two dimensions throws on the path lookup, and the
                    // empty catch below skips only that row.
                    try
                    {
                        if (reportRow.Dimensions == null || reportRow.Dimensions.Count == 0) return;

                        var hostName = reportRow.Dimensions[0];
                        // A row is kept when the base URL ends with the reported host name,
                        // ignoring case.
                        if (!baseUrl.EndsWith(hostName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var path = reportRow.Dimensions[1];
                        var url = $"{baseUrl}{path}";

                        var gaUrlData = new GaUrlData
                        {
                            UrlHash = UriHelper.UriHash(url),
                            Path = path,
                        };

                        gaUrlDataList.Add(gaUrlData);
                    }
                    catch
                    {
                        // don't break
                    }
                }

                // Called once per page, even when no row on it was kept.
                UrlsFetched?.Invoke(gaUrlDataList);

                // The limit is compared with the report's total row count, not rows fetched: a
                // RowCount of 120000 against a UrlLimit of 100000 stops after the first page.
                if (report.NextPageToken.IsNullOrEmpty() || total >= googleAnalyticsSettings.UrlLimit)
                {
                    break;
                }

                pageToken = report.NextPageToken;
            }
            IsFinished = true;
        }
    }
}
