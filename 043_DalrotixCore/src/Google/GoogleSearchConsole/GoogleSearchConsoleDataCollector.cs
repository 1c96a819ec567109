/*
 * Drives a Search Console client page by page over a date window ending yesterday, passing each
 * non-empty page of rows to the RowsReceived callback until a page comes back empty. _pageNumber
 * and _completed are shared state guarded by _sync: GetPageNumber hands out 0, 1, 2, and so on,
 * and an empty page sets _completed, which stops the loop in Fetch. A rate gate is waited on
 * before each request, and cancellation is checked on every iteration.
 */
using System;
using System.Linq;
using System.Threading;
using Serilog;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google.GoogleSearchConsole.Data;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public class GoogleSearchConsoleDataCollector
    {
        private readonly GoogleSearchConsoleClient _googleSearchConsoleClient;
        private readonly GoogleSearchConsoleSettings _settings;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ILogger _logger;
        private readonly System.Threading.Lock _sync = new();
        /// <summary>
        /// Starts at -1 so that the first GetPageNumber call returns page 0.
        /// </summary>
        private int _pageNumber = -1;
        private bool _completed;

        /// <summary>
        /// Receives each non-empty page as it arrives, on the thread running Fetch.
        /// </summary>
        public Action<System.Collections.Generic.List<Row>> RowsReceived;
        public Action<System.Collections.Generic.List<Row>> KeywordRowsReceived;

        public GoogleSearchConsoleDataCollector(
            GoogleSearchConsoleClient googleSearchConsoleClient,
            GoogleSearchConsoleSettings settings,
            CancellationTokenSource cancellationTokenSource,
            ILogger logger
        )
        {
            _googleSearchConsoleClient = googleSearchConsoleClient;
            _settings = settings;
            _cancellationTokenSource = cancellationTokenSource;
            _logger = logger.ForContext("SourceContext", "GoogleSearchConsoleDataCollector");
        }

        public void Fetch()
        {
            // Non-positive Days fall back to 30. The window starts days + 1 days before today and
            // spans days days, so it ends yesterday: with 30 days, it runs from 31 days ago to 1
            // day ago.
            int days = _settings.Days;
            if (days < 1)
            {
                days = 30;
            }

            DateTime startDate = DateTime.Today.AddDays(-(days + 1));
            DateTime endDate = startDate.AddDays(days);

            // Resetting both fields lets the same instance run Fetch again.
            _completed = false;
            _pageNumber = -1;
            var rowsFetched = 0;
            int pageSize = 25000;

            // UrlLimit only caps the size of each page, for example 1000 rows per request. Paging
            // still continues until an empty page arrives.
            if (pageSize > _settings.UrlLimit)
            {
                pageSize = _settings.UrlLimit;
            }

            // Built once and reused for every page, so all pages share the same filters.
            var dimensionFilterGroups = BuildDimensionFilterGroups();

            _logger.Information(
                "Starting GSC data fetch. DateRange: {StartDate} to {EndDate}, Days: {Days}, PageSize: {PageSize}, FetchKeywords: {FetchKeywords}",
                startDate, endDate, days, pageSize, _settings.FetchKeywords);

            // Built with a count of 3 and a one-second span. WaitToProceed is called before every
            // request and observes the cancellation token.
            var rateGate = new RateGate(3, TimeSpan.FromSeconds(1));

            try
            {
                ThrowIfCancellationRequested();

                // The loop ends only when a fetch marks the data as completed (an empty page, or a
                // failed first page) or an exception (cancellation, or a failed later page) throws.
                while (true)
                {
                    ThrowIfCancellationRequested();

                    lock (_sync)
                    {
                        if (_completed)
                        {
                            break;
                        }
                    }

                    rateGate.WaitToProceed(_cancellationTokenSource.Token);

                    // Keyword mode queries page/query pairs instead of pages only; both paths
                    // advance the same page counter.
                    if (_settings.FetchKeywords)
                    {
                        var rows = FetchKeywordDataRow(startDate, endDate, dimensionFilterGroups,
                            pageSize);
                        rowsFetched += rows;
                    }
                    else
                    {
                        var rows = FetchDataRow(startDate, endDate, dimensionFilterGroups,
                            pageSize);
                        rowsFetched += rows;
                    }
                }

                _logger.Information(
                    "GSC data fetch complete. TotalRowsFetched: {TotalRows}",
                    rowsFetched);
            }
            finally
            {
                rateGate?.Dispose();
            }
        }

        protected void ThrowIfCancellationRequested()
        {
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
            }
        }

        private int FetchDataRow(
            DateTime start,
            DateTime end,
            DimensionFilterGroup[] dimensionFilterGroups,
            int pageSize = 25000
        )
        {
            // The page number is taken before the completed check, so every call advances the
            // counter even when it ends up returning 0.
            var pageNumber = GetPageNumber();

            lock (_sync)
            {
                if (_completed)
                {
                    return 0;
                }
            }

            var rowsResponse = _googleSearchConsoleClient.FetchData(
                start,
                end,
                dimensionFilterGroups,
                pageNumber,
                pageSize);

            // A null response or a null or empty Rows list ends paging. A failed first page
            // reaches this point as an empty list from the client, while a failed later page
            // throws inside the client and escapes Fetch.
            if (rowsResponse?.Rows == null || rowsResponse.Rows.Count == 0)
            {
                if (rowsResponse == null)
                {
                    _logger.Warning("Null response from GSC API for page {PageNumber}", pageNumber);
                }
                else
                {
                    _logger.Information(
                        "No more rows from GSC API at page {PageNumber}. RowsNull: {RowsNull}, RowCount: {RowCount}",
                        pageNumber, rowsResponse.Rows == null, rowsResponse.Rows?.Count ?? 0);
                }

                lock (_sync)
                {
                    _completed = true;
                }
                return 0;
            }

            RowsReceived?.Invoke(rowsResponse.Rows);

            // The returned count is only added to the total that Fetch logs at the end.
            return rowsResponse.Rows.Count;
        }

        private int FetchKeywordDataRow(
            DateTime start,
            DateTime end,
            DimensionFilterGroup[] dimensionFilterGroups,
            int pageSize = 25000
        )
        {
            var pageNumber = GetPageNumber();

            lock (_sync)
            {
                if (_completed)
                {
                    return 0;
                }
            }

            var rowsResponse = _googleSearchConsoleClient.FetchKeywordData(
                start,
                end,
                dimensionFilterGroups,
                pageNumber,
                pageSize);

            // Same end-of-data rules as FetchDataRow.
            if (rowsResponse?.Rows == null || rowsResponse.Rows.Count == 0)
            {
                if (rowsResponse == null)
                {
                    _logger.Warning("Null response from GSC API for page {PageNumber}", pageNumber);
                }
                else
                {
                    _logger.Information(
                        "No more rows from GSC API at page {PageNumber}. RowsNull: {RowsNull}, RowCount: {RowCount}",
                        pageNumber, rowsResponse.Rows == null, rowsResponse.Rows?.Count ?? 0);
                }

                lock (_sync)
                {
                    _completed = true;
                }
                return 0;
            }
            
            RowsReceived?.Invoke(rowsResponse.Rows);

            return rowsResponse.Rows.Count;
        }

        /// <summary>
        /// Each filter that has both an Operator and an Expression becomes its own "and" group
        /// holding a single "page" filter; two filters, one of them missing its Expression, give
        /// one group. Returns null when nothing qualifies, which leaves the request unfiltered.
        /// </summary>
        private DimensionFilterGroup[] BuildDimensionFilterGroups()
        {
            if (_settings.Filters?.Count > 0)
            {
                var filtersWithValues = _settings.Filters
                    .Where(f => !string.IsNullOrEmpty(f.Operator) && !string.IsNullOrEmpty(f.Expression))
                    .ToList();

                if (filtersWithValues.Count > 0)
                {
                    return filtersWithValues
                        .Select(f => new DimensionFilterGroup
                        {
                            GroupType = "and",
                            Filters = new[]
                            {
                                new DimensionFilter
                                {
                                    Dimension = "page",
                                    Operator = f.Operator,
                                    Expression = f.Expression
                                }
                            }
                        })
                        .ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// The increment and read happen under _sync, so each call gets a distinct page number.
        /// </summary>
        private int GetPageNumber()
        {
            lock (_sync)
            {
                _pageNumber++;
                int page = _pageNumber;
                return page;
            }
        }
    }
}
