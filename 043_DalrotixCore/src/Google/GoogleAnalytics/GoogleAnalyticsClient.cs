/*
 * Builds Google Analytics Reporting API v4 requests and sends them through Post, which is declared
 * in another part of this partial class. Each fetch method fills one ReportRequest with a fixed
 * segment, filter, metric list and dimension list. It then optionally narrows the request to a
 * device category and wraps it in a single-entry ReportsRequest. Both methods post to the same
 * batchGet endpoint and return the response as Post gives it. Callers page through results by
 * passing back a page token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dalrotix.Configuration;
using Dalrotix.Core.Google.GoogleAnalytics.Data;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Serilog;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient
    {
        /// <summary>
        /// Both fetch methods post their batches to this single endpoint.
        /// </summary>
        private const string DataUrl = "https://analyticsreporting.googleapis.com/v4/reports:batchGet";
        private readonly Settings _settings;
        private readonly GoogleAccount _googleAccount;
        private readonly ILogger _logger;

        public GoogleAnalyticsClient(Settings settings, GoogleAccount googleAccount, ILogger logger)
        {
            // Only the account is checked here; a null logger fails on the ForContext call below,
            // and settings is stored as given.
            if (googleAccount == null)
            {
                throw new ArgumentNullException(nameof(googleAccount));
            }

            _settings = settings;
            _googleAccount = googleAccount;
            // ForContext(GetType()) uses the runtime type, so an instance of a derived class logs
            // under that class's name.
            _logger = logger.ForContext(GetType());
        }

        /// <summary>
        /// Requests organic-search traffic per landing page. pageSize caps the rows in one page.
        /// pageToken, when not null, continues from a page the API returned earlier.
        /// </summary>
        public ReportsResponse FetchData(
            int viewId,
            DateTime startDate,
            DateTime endDate,
            List<GoogleAnalyticsMetric> metrics = null,
            string pageToken = null,
            int pageSize = 50000,
            string device = "all",
            string samplingLevel = "DEFAULT")
        {
            var report = new ReportRequest
            {
                PageSize = pageSize,
                ViewId = viewId.ToString(CultureInfo.InvariantCulture),
                SamplingLevel = samplingLevel,
                IncludeEmptyRows = true,
                PageToken = pageToken,
                DateRanges = new List<DateRange>
                {
                    new DateRange
                    {
                        // Both dates use yyyy-MM-dd with invariant culture, so the time of day is
                        // dropped and the format does not depend on the machine's locale.
                        StartDate = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        EndDate = endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    }
                },
                Segments = new List<Segment>
                {
                    new Segment
                    {
                        // A fixed segment; together with the ga:segment dimension, each row
                        // carries the segment's name.
                        SegmentId = "gaid::-5"
                    }
                },
                FiltersExpression = "ga:organicSearches>0",
                Metrics = new List<Metric>
                {
                    new Metric
                    {
                        // The metric list is fixed, and the metric columns in the response follow
                        // this order.
                        Expression = "ga:pageviews"
                    },
                    new Metric
                    {
                        Expression = "ga:sessions"
                    },
                    new Metric
                    {
                        Expression = "ga:pageviewsPerSession"
                    },
                    new Metric
                    {
                        Expression = "ga:uniquePageviews"
                    },
                    new Metric
                    {
                        Expression = "ga:bounceRate"
                    },
                    new Metric
                    {
                        Expression = "ga:avgTimeOnPage"
                    },
                    new Metric
                    {
                        Expression = "ga:entranceRate"
                    },
                    new Metric
                    {
                        Expression = "ga:users"
                    },
                    new Metric
                    {
                        Expression = "ga:goalCompletionsAll"
                    },
                    new Metric
                    {
                        Expression = "ga:goalConversionRateAll"
                    }
                },
                Dimensions = new List<Dimension>
                {
                    new Dimension
                    {
                        // Rows are keyed by hostname, landing page path and segment, in this
                        // order.
                        Name = "ga:hostname"
                    },
                    new Dimension
                    {
                        Name = "ga:landingPagePath"
                    },
                    new Dimension
                    {
                        Name = "ga:segment"
                    }
                }
            };

            // The comparison is ordinal, so only the exact string "all" skips the device filter;
            // "All" or "ALL" adds a filter for that literal value.
            if (!device.Equals("all", StringComparison.Ordinal))
            {
                // In the API filter syntax ";" means AND, so a device of "mobile" gives
                // "ga:organicSearches>0;ga:deviceCategory==mobile".
                report.FiltersExpression += ";ga:deviceCategory==" + device;
            }

            // The batch holds exactly one report, so the response's report list is expected to
            // have a single entry.
            var requests = new ReportsRequest
            {
                ReportRequests = new List<ReportRequest>
                {
                    report
                }
            };

            // Serialization, authentication and error handling all happen inside Post, and its
            // result is returned unchanged.
            return Post(DataUrl, requests);
        }

        /// <summary>
        /// Same request shape and paging parameters as FetchData, but with page-timing metrics;
        /// profileId fills the same ViewId field.
        /// </summary>
        public ReportsResponse FetchSiteSpeedData(
            int profileId,
            DateTime startDate,
            DateTime endDate,
            List<GoogleAnalyticsMetric> metrics = null,
            string pageToken = null,
            int pageSize = 50000,
            string device = "all",
            string samplingLevel = "DEFAULT")
        {
            var report = new ReportRequest
            {
                PageSize = pageSize,
                ViewId = profileId.ToString(CultureInfo.InvariantCulture),
                SamplingLevel = samplingLevel,
                IncludeEmptyRows = true,
                PageToken = pageToken,
                DateRanges = new List<DateRange>
                {
                    new DateRange
                    {
                        StartDate = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        EndDate = endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    }
                },
                Segments = new List<Segment>
                {
                    new Segment
                    {
                        // This segment id differs from the one FetchData uses.
                        SegmentId = "gaid::-1"
                    }
                },
                FiltersExpression = "ga:pageLoadTime>0;ga:speedMetricsSample>0",
                Metrics = new List<Metric>
                {
                    new Metric
                    {
                        // These eight timing metrics come back in this order. The filter above
                        // keeps only rows where both pageLoadTime and speedMetricsSample are above
                        // zero.
                        Expression = "ga:avgPageLoadTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgDomainLookupTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgPageDownloadTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgServerConnectionTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgServerResponseTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgDomContentLoadedTime"
                    },
                    new Metric
                    {
                        Expression = "ga:avgRedirectionTime"
                    },
                    new Metric
                    {
                        Expression = "ga:speedMetricsSample"
                    },
                },
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        // The dimensions match FetchData's, so rows from both reports share the
                        // same hostname, path and segment keys.
                        Name = "ga:hostname"
                    },
                    new Dimension()
                    {
                        Name = "ga:landingPagePath"
                    },
                    new Dimension()
                    {
                        Name = "ga:segment"
                    }
                }
            };

            // A device filter is appended as a third AND condition, for example
            // "ga:pageLoadTime>0;ga:speedMetricsSample>0;ga:deviceCategory==desktop".
            if (!device.Equals("all", StringComparison.Ordinal))
            {
                report.FiltersExpression += ";ga:deviceCategory==" + device;
            }

            var requests = new ReportsRequest
            {
                ReportRequests = new List<ReportRequest>
                {
                    report
                }
            };

            // This uses the same endpoint and the same Post call as FetchData.
            return Post(DataUrl, requests);
        }
    }
}
