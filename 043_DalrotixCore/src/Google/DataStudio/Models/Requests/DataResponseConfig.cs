/*
 * Checks a DataRequest and turns it into typed settings: parsed dates, a list of distinct crawl
 * ids and a report type. The constructor runs the checks in order and does not throw on a bad
 * request. Each problem is logged and sets HasError instead. Callers must check HasError before
 * using the other properties, which may be left at their defaults or only partly filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests
{
    public sealed class DataResponseConfig
    {
        private readonly ILogger _logger;

        public List<int> WebsiteAuditCrawlIds { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public ReportType ReportType { get; set; }

        public DataRequest DataRequest { get; set; }

        /// <summary>
        /// Any failed step sets this flag; nothing clears it again.
        /// </summary>
        public bool HasError { get; set; } = false;

        public DataResponseConfig(ILogger logger, DataRequest request)
        {
            _logger = logger.ForContext(GetType());

            if (request == null)
            {
                HasError = true;
                _logger.Error("DataRequest is null.");
                return;
            }
            DataRequest = request;

            // An empty config stops construction before any Init step runs, so dates, ids and
            // report type stay unset.
            if (request.ConfigParams == null || request.ConfigParams.Count == 0)
            {
                HasError = true;
                _logger.Warning("DataRequest ConfigParams is null or empty {ConfigParamCount}", request.ConfigParams?.Count ?? 0);
                return;
            }

            // The three steps do not depend on each other and each catches its own exceptions, so
            // a failure in one does not skip the rest.
            InitDateRange(request);
            InitProjectIds(request);
            InitReportType(request);
        }

        private void InitDateRange(DataRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(request?.DateRange?.StartDate))
                {
                    HasError = true;
                    _logger.Warning("DataRequest StartDate is missing {RequestStartDate} to {RequestEndDate}", request?.DateRange?.StartDate, request?.DateRange?.EndDate);
                    return;
                }

                if (string.IsNullOrEmpty(request?.DateRange?.EndDate))
                {
                    HasError = true;
                    _logger.Warning("DataRequest EndDate is missing {RequestStartDate} to {RequestEndDate}", request?.DateRange?.StartDate, request?.DateRange?.EndDate);
                    return;
                }

                // Parsing uses the invariant culture, so the text is read the same on any host
                // locale. If the end date fails to parse, StartDate has already been set.
                StartDate = DateTime.Parse(request.DateRange.StartDate, CultureInfo.InvariantCulture);
                EndDate = DateTime.Parse(request.DateRange.EndDate, CultureInfo.InvariantCulture);
                // A future end date is clamped to today at midnight, not to the current time.
                if (EndDate > DateTime.Now)
                {
                    EndDate = DateTime.Today;
                }

            }
            catch (Exception e)
            {
                HasError = true;
                _logger.Warning(e, "Error parsing Data Studio date range {RequestStartDate} to {RequestEndDate}", request?.DateRange?.StartDate, request?.DateRange?.EndDate);
            }
        }

        private void InitReportType(DataRequest request)
        {
            try
            {
                if (request.ConfigParams == null ||
                    (!request.ConfigParams.ContainsKey("ReportType") && !request.ConfigParams.ContainsKey("reportType")))
                {
                    ReportType = ReportType.Audit;
                }
                else
                {
                    // The capitalised key wins when both exist. Unlike DataRequest.GetReportType,
                    // the value is turned into text with ToString and compared ignoring case, and
                    // a null or empty value means Audit.
                    var val = request.ConfigParams.TryGetValue("ReportType", out var reportType) ? reportType : request.ConfigParams["reportType"];
                    var reportTypeString = val?.ToString();
                    if (string.IsNullOrEmpty(reportTypeString))
                    {
                        ReportType = ReportType.Audit;
                        return;
                    }
                    ReportType = reportTypeString.Equals("audit", StringComparison.OrdinalIgnoreCase)
                        ? ReportType.Audit
                        : ReportType.Monitoring;
                }
            }
            catch (Exception e)
            {
                HasError = true;
                _logger.Error(e, "Error getting Report Type from request ConfigParams count {ConfigParamCount}", request.ConfigParams?.Count ?? 0);
            }
        }

        private void InitProjectIds(DataRequest request)
        {
            string valStr = null;

            try
            {
                // The indexer throws when neither spelling is present; the catch below turns that
                // into HasError and logs a null value.
                var val = request.ConfigParams.TryGetValue("projectIds", out var projectIds) ? projectIds : request.ConfigParams["ProjectIds"];
                valStr = val?.ToString();

                if (string.IsNullOrEmpty(valStr))
                {
                    HasError = true;
                    _logger.Warning("No ProjectIds Param Found {ConfigParamCount}", request.ConfigParams?.Count ?? 0);
                    return;
                }

                // Splits on commas, drops blank entries, parses and removes duplicates. For
                // example, "12, 7,,12" gives 12 and 7, since int.Parse accepts surrounding spaces.
                // Any entry that is not a number throws and leaves the list null.
                WebsiteAuditCrawlIds = valStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Distinct().ToList();
            }
            catch (Exception e)
            {
                HasError = true;
                _logger.Warning(e, "Error parsing projectIds {ProjectIdsValue} from request ConfigParams", valStr);
            }
        }
    }
}
