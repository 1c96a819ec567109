/*
 * Turns a reporting DataRequest into a DataResponse of schema fields and string rows, built from
 * historical website audit items fetched per crawl id. FetchData checks the request through
 * DataResponseConfig, then sends audit reports to AuditData and every other report type to
 * ScheduledData; both filter the fetched items by the requested date range and hand them to
 * BuildDataResponse. BuildDataResponse picks a builder from the requested field names, and the
 * builders read item properties by name through reflection over one static property array shared
 * by all instances. Most failures and empty results fall back to ReturnDefaultResponse, which
 * returns the requested schema with zero-valued placeholder rows instead of an error.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Google.DataStudio.Models.Requests;
using Dalrotix.Core.Google.DataStudio.Models.Responses;
using Dalrotix.Core.Google.DataStudio.Schemas;
using Dalrotix.Core.Hints;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Core.Google.DataStudio.Data;

/// <summary>
/// The only instance state is the logger and the database session set in the constructor; all
/// per-request data travels through method parameters, and nothing per request is stored in fields.
/// </summary>
public sealed class LookerStudioDataFetcher
{
    /// <summary>
    /// Read once when the type initializes. Builders look a field name up against these property
    /// names, some case-sensitively (Ordinal) and some ignoring case, so a field's casing matters
    /// depending on which builder handles it.
    /// </summary>
    private static readonly PropertyInfo[] Properties = InitProperties();
    private readonly IMainDatabaseSession _mainDatabaseSession;
    private readonly ILogger _logger;
    /// <summary>
    /// The same template string is passed both to RepeatedEventLog.ShouldLog and to logger.Error in
    /// GetHintValueByImportance.
    /// </summary>
    internal const string HintValueFailedTemplate = "Error resolving hint value for {FieldName}";
    
    public LookerStudioDataFetcher(ILogger logger, IMainDatabaseSession mainDatabaseSession)
    {
        // ForContext(GetType()) tags every event from this instance with this class as its source
        // context.
        _logger = logger.ForContext(GetType());
        _mainDatabaseSession = mainDatabaseSession;
    }

	/// <summary>
	/// Entry point; it never throws, because any exception is logged and turned into a DataResponse
	/// carrying only an Error message. A null request and a config error without a usable
	/// DataRequest also return Error responses rather than default data.
	/// </summary>
	public DataResponse FetchData(DataRequest request)
    {
        try
        {
            if (request == null)
            {
                _logger.Warning("DataRequest was null");
                return new DataResponse
                {
                    Error = "Data Request was null",
                };
            }

            // Fields may be null here, in which case the field count is logged as 0.
            var logger = _logger
                .ForContext("ReportType", request.GetReportType())
                .ForContext("FieldCount", request.Fields?.Count ?? 0);

            // When the config reports an error but still holds the DataRequest, a default response
            // is returned so the schema still matches the requested fields.
            var dataResponseConfig = new DataResponseConfig(logger, request);
            if (dataResponseConfig.HasError)
            {
                if (dataResponseConfig.DataRequest != null)
                {
                    //we need to return a default
                    return ReturnDefaultResponse(logger, dataResponseConfig);
                }
                
                return new DataResponse
                {
                    Error = "Data Request Error",
                };
            }

            // Only ReportType.Audit takes the audit path; any other report type is treated as
            // scheduled.
            return dataResponseConfig.ReportType is ReportType.Audit
                //audit report
                ? AuditData(logger, dataResponseConfig)
                //scheduled report
                : ScheduledData(logger, dataResponseConfig);
        }
        catch (Exception ex)
        {
            // Uses the class-level logger because the enriched logger is scoped to the try block.
            _logger.Error(ex, "Error occurred when fetching Data Studio data for {ReportType} with {FieldCount} fields",
                request?.GetReportType(), request?.Fields?.Count ?? 0);
        }

        return new DataResponse
        {
            Error = "Error fetching Data Studio data"
        };
    }

	/// <summary>
	/// Uses only the first crawl id; an empty id list throws on index 0, which is caught and ends
	/// in the default response. The range limit decides whether one item or every in-range item is
	/// sent on.
	/// </summary>
	private DataResponse AuditData(ILogger logger, DataResponseConfig dataResponseConfig)
    {
        try
        {
            var websiteAuditCrawlId = dataResponseConfig.WebsiteAuditCrawlIds[0];
            logger = logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId);

            var results = HistoricalDataFetcher.FetchData(websiteAuditCrawlId);
            if (results is null || results.Count == 0)
            {
                logger.Information("No cached data found");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Only the last element of the fetched list is consulted, and only for its
            // ScheduledInterval.
            var latest = results[^1];

            var startDate = dataResponseConfig.StartDate;
            var endDate = dataResponseConfig.EndDate;
            // The difference of the two dates, whose TotalDays is compared with the range limit
            // below.
            var duration = endDate - startDate;

            // Keep pointing with LastOrDefault for daily reports (prevent breaking change)
            var maxDaysForRange = 31;
            // Weekly schedules use a 7-day limit and all others 31. Example: a 14-day range on a
            // weekly schedule exceeds 7, so every in-range item is returned; the same range on a
            // daily schedule is within 31, so only the last in-range item is returned.
            if (latest.ScheduledInterval is RecurrentAuditInterval.Weekly)
            {
                maxDaysForRange = 7;
            }

            //If the duration is longer than the range limit then we need to return all the data in the range otherwise the charts will be empty.
            if (duration.TotalDays > maxDaysForRange)
            {
                // Both ends of the range are inclusive and fetched order is kept; the sequence is
                // lazy and is materialized in BuildDataResponse.
                var itemsForRange = results.Where(d => d.StartDate >= startDate && d.StartDate <= endDate);
                return BuildDataResponse(logger, dataResponseConfig, itemsForRange);
            }

            // LastOrDefault takes the last in-range item in list order, not the item with the
            // latest date.
            var websiteAuditHistoricalDataItem = results.LastOrDefault(d => d.StartDate >= startDate && d.StartDate <= endDate);
            if (websiteAuditHistoricalDataItem is null)
            {
                logger.Information("No result found for data range between {StartDate} and {EndDate}",
                        startDate, endDate);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Wraps the single item so BuildDataResponse gets the same sequence type as in the
            // range case.
            return BuildDataResponse(logger, dataResponseConfig, [websiteAuditHistoricalDataItem]);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error occurred when fetching Data Studio audit data");
        }
        
        // Reached only after an exception was caught above.
        return ReturnDefaultResponse(logger, dataResponseConfig);
    }
    
    

	/// <summary>
	/// Collects the in-range items from every crawl id in turn into one list, so
	/// BuildDataByFieldName later emits one row per item across all crawls. Crawl ids whose fetch
	/// returns null are skipped rather than treated as errors.
	/// </summary>
	private DataResponse ScheduledData(ILogger logger, DataResponseConfig dataResponseConfig)
    {
        try
        {
            logger = logger
                .ForContext("WebsiteAuditCrawlIds", dataResponseConfig.WebsiteAuditCrawlIds)
                .ForContext("WebsiteAuditCrawlCount", dataResponseConfig.WebsiteAuditCrawlIds.Count);

            var startDate = dataResponseConfig.StartDate;
            var endDate = dataResponseConfig.EndDate;

            var websiteAuditHistoricalDataItems = new List<WebsiteAuditHistoricalDataItem>();
            foreach (var websiteAuditCrawlId in dataResponseConfig.WebsiteAuditCrawlIds)
            {
                // Same inclusive date filter as the audit path, applied to each crawl's results
                // separately.
                var results = HistoricalDataFetcher.FetchData(websiteAuditCrawlId);
                if (results != null)
                {
                    websiteAuditHistoricalDataItems.AddRange(results.Where(d => d.StartDate >= startDate && d.StartDate <= endDate));
                }
            }

            // The default response is returned only when no crawl contributed any in-range item.
            if (websiteAuditHistoricalDataItems.Count == 0)
            {
                logger.Information("No Historical Data Found");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }
            
            return BuildDataResponse(logger, dataResponseConfig, websiteAuditHistoricalDataItems);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error occurred when fetching Data Studio monitoring data");
        }
        
        return ReturnDefaultResponse(logger, dataResponseConfig);
    }

	/// <summary>
	/// Builder precedence: any HintsBy field wins, even when URLs is also requested; then a URLs
	/// field with a HintsList field; then a URLs field alone; otherwise one row per item. The first
	/// three builders use only the first item, and only BuildDataByFieldName uses them all.
	/// </summary>
	private DataResponse BuildDataResponse(ILogger logger, DataResponseConfig dataResponseConfig,
        IEnumerable<WebsiteAuditHistoricalDataItem> items)
    {
        try
        {
            if (items is null)
            {
                logger.Error("No WebsiteAuditHistoricalDataItems found.");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }
            
            // ToArray runs the lazy date filter once, so the checks and the builder do not
            // enumerate it again.
            var results = items.ToArray();
            var dataItem = results.FirstOrDefault();
            if (dataItem is null)
            {
                logger.Information("WebsiteAuditHistoricalDataItems items was empty.");
                return ReturnDefaultResponse(logger, dataResponseConfig); 
            }

            var fields = dataResponseConfig.DataRequest.Fields;
            // This URLs test is exact and case-sensitive, while BuildList skips URLs ignoring
            // case.
            var includesUrls = fields.Exists(f => f.Name.Equals("URLs", StringComparison.Ordinal));

            // HintsBy may appear anywhere in the field name, not just as a prefix.
            var hasHintsBy = fields.Exists(f => f.Name.IndexOf("HintsBy", StringComparison.Ordinal) > -1);
            if (hasHintsBy)
            {
                return BuildHintsByData(logger, dataItem, dataResponseConfig, includesUrls);
			}

            if (includesUrls)
            {
                // A field containing HintsList anywhere routes here, but BuildHintsList then needs
                // a name ending in HintsList and falls back to the default response otherwise.
                if (fields.Exists(f => f.Name.IndexOf("HintsList", StringComparison.Ordinal) > -1))
                {
                    return BuildHintsList(logger, dataResponseConfig, dataItem);
                }

                return BuildList(logger, dataResponseConfig, dataItem);   
            }

            // Gets the whole array, unlike the other builders, which get only the first item.
            return BuildDataByFieldName(logger, dataResponseConfig, results);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building data response");
        }
        
        return ReturnDefaultResponse(logger, dataResponseConfig);
    }

	/// <summary>
	/// Emits one row per item with one cell per requested field in request order, and
	/// AddDataResponseFields builds the schema from the same field list, so columns line up.
	/// Example: fields URL, Date and a plain numeric property give each item a row of its URL, its
	/// formatted start date and that property's value.
	/// </summary>
	private DataResponse BuildDataByFieldName(ILogger logger, DataResponseConfig dataResponseConfig, WebsiteAuditHistoricalDataItem[] results)
    {
        // Collects hint-value failures across all items and fields; the finally block reports
        // suppressed counts even when building fails.
        var repeatedEvents = new RepeatedEventLog();
        try
        {
            var fields = dataResponseConfig.DataRequest.Fields;
            var response = new DataResponse() { FiltersApplied = false };
            AddDataResponseFields(logger, response, dataResponseConfig);
            // Ends up holding the last field that reached the default branch and is passed to
            // LogResponse; it stays "Unknown" when none did.
            var fieldName = "Unknown";
            foreach (var dataItem in results)
			{
                var dataRow = new DataRow();
                var row = new List<string>();
                foreach (var field in fields)
                {
                    // ToUpper makes these names match regardless of request casing.
                    switch (field.Name.ToUpper())
                    {
                        case "URL":
                            row.Add(dataItem.Url);
                            break;
                        case "DATE" or "STARTDATE":
                            // Dates are written as year, month, day, hour and minute with no
                            // separators, using the invariant culture so the text does not vary
                            // with server locale.
                            row.Add(dataItem.StartDate.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture));
                            break;
                        case "PROJECT":
                            row.Add(dataItem.Project);
                            break;
                        default:
                            {
                                fieldName = field.Name; 
                                // The suffix test ignores case, but GetHintValueByImportance
                                // strips the suffix case-sensitively, so a lowercase suffix
                                // reaches it unstripped and yields "0".
                                if (field.Name.EndsWith("Critical", StringComparison.CurrentCultureIgnoreCase) ||
                                    field.Name.EndsWith("High", StringComparison.CurrentCultureIgnoreCase) ||
                                    field.Name.EndsWith("Medium", StringComparison.CurrentCultureIgnoreCase) ||
                                    field.Name.EndsWith("Low", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    var value = GetHintValueByImportance(logger, dataItem, field.Name, repeatedEvents);
                                    row.Add(value);
                                }
                                else
                                {
                                    // Matched ignoring case, so any casing of a property name
                                    // resolves.
                                    var propertyInfo =
                                        Properties.FirstOrDefault(p => p.Name.Equals(field.Name,
                                            StringComparison.OrdinalIgnoreCase));
                                    // A field with no matching property produces "0". A property
                                    // whose value is null adds an empty cell for that field.
                                    var valueObj = propertyInfo == null ? 0 : propertyInfo.GetValue(dataItem);
                                    // Non-null values use ToString with the current culture,
                                    // unlike the invariant-culture date cells.
                                    row.Add(valueObj?.ToString() ?? string.Empty);
                                }; break;
                            }
                    }
                }

                // The row always has exactly one cell per requested field, matching the schema
                // width.
                dataRow.Values = row.ToArray();
                response.Rows.Add(dataRow);
            }

            // LogResponse has an empty body, so this call has no effect.
            LogResponse(logger, response, dataResponseConfig, fieldName);
            return response;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building Hints List response in {Operation}", nameof(BuildDataByFieldName));
        }
        finally
        {
            repeatedEvents.LogSuppressedCounts();
        }
        
        // Reached only after an exception; the finally block has already logged suppressed counts
        // by then.
        return ReturnDefaultResponse(logger, dataResponseConfig);
	}

    /// <summary>
    /// Builds a list of the hints held in the requested HintsList property.
    /// Each row holds the hint title, optionally its importance and type, and the number of URLs with the hint.
    /// </summary>
    private DataResponse BuildHintsList(ILogger logger, DataResponseConfig dataResponseConfig, WebsiteAuditHistoricalDataItem dataItem)
    {
        try
        {
            var fields = dataResponseConfig.DataRequest.Fields;
            // The first field whose name ends with HintsList, compared case-sensitively.
            var field = fields.FirstOrDefault(f => f.Name.EndsWith("HintsList", StringComparison.Ordinal));
            if (field == null)
            {
                logger.Error("HintsList field was missing.");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Removes every occurrence of "List"; for example, a field "XHintsList" looks up the
            // property "XHints", and that lookup is case-sensitive.
            string propertyName = field.Name.Replace("List", string.Empty);
            PropertyInfo propertyInfo = Properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.Ordinal));
            if (propertyInfo == null)
            {
                logger.Error("HintsList property {PropertyName} was missing.", propertyName);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            var propertyValue = propertyInfo.GetValue(dataItem);
            if (propertyValue == null)
            {
                logger.Error("HintsList property {PropertyName} was null.", propertyName);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Set to true here, whereas BuildDataByFieldName sets it to false.
            var response = new DataResponse { FiltersApplied = true };

            // Title name
            response.Schema.Add(new SchemaField
            {
                Name = field.Name,
                DataType = DataType.STRING
            });

            // Optional columns matched ignoring case; the schema order of title, importance, type
            // and URLs must equal the order in which cells are added to each row below.
            var includesHintImportance = fields.Exists(f => string.Equals(f.Name, "HintImportance", StringComparison.OrdinalIgnoreCase));
            var includesHintType = fields.Exists(f => string.Equals(f.Name, "HintType", StringComparison.OrdinalIgnoreCase));
            if (includesHintImportance)
            {
                response.Schema.Add(new SchemaField
                {
                    Name = "HintImportance",
                    DataType = DataType.STRING
                });
            }
            if (includesHintType)
            {
                response.Schema.Add(new SchemaField
                {
                    Name = "HintType",
                    DataType = DataType.STRING
                });
            }

            // URLs
            response.Schema.Add(new SchemaField
            {
                Name = "URLs",
                DataType = DataType.NUMBER
            });

            // The property value is enumerated dynamically as key/value entries; only an entry
            // whose key is "Hints", ignoring case, is used, and its value is itself enumerated as
            // the hint items.
            foreach (var hint in (dynamic)propertyValue)
            {
                if (hint.Key.Equals("Hints", StringComparison.CurrentCultureIgnoreCase))
                {
                    foreach (var hintItem in hint.Value)
                    {
                        var dataRow = new DataRow();
                        var row = new List<string>();
                        // Items that are not string-keyed dictionaries, have no title, or have a
                        // null title are skipped, so there can be fewer rows than items.
                        if (hintItem is not IDictionary<string, object> dictionary)
                        {
                            continue;
                        }

                        if (!dictionary.TryGetValue("title", out object titleItem))
                        {
                            continue;
                        }

                        if (titleItem == null)
                        {
                            continue;
                        }

                        // HtmlDecode turns entities back into characters, e.g. "&amp;" becomes
                        // "&".
                        row.Add(WebUtility.HtmlDecode(titleItem.ToString()));
                        if (includesHintImportance == true)
                        {
                            // A missing importance or type gives an empty cell rather than
                            // dropping the cell, which keeps the row aligned with the schema.
                            dictionary.TryGetValue("importance", out var importance);
                            row.Add(importance?.ToString() ?? string.Empty);
                        }
                        if (includesHintType == true)
                        {
                            dictionary.TryGetValue("type", out var type);
                            row.Add(type?.ToString() ?? string.Empty);
                        }

                        dictionary.TryGetValue("urls", out var urls);
                        // A missing URL count is sent as "0".
                        row.Add(urls?.ToString() ?? "0");
                        dataRow.Values = row.ToArray();
                        response.Rows.Add(dataRow);
                    }
                }
            }

            LogResponse(logger, response, dataResponseConfig, "HintList");
            return response;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building Hints List response in {Operation}", nameof(BuildHintsList));
        }
        
        return ReturnDefaultResponse(logger, dataResponseConfig);
    }
    
	/// <summary>
	/// Builds one column set for the first HintsBy field, either a label plus URL-count column or a
	/// single number column, from the Importance or Types group of the matching hints property,
	/// filtered by the request's HintImportance or HintType dimension filter.
	/// </summary>
	private DataResponse BuildHintsByData(ILogger logger, WebsiteAuditHistoricalDataItem dataItem, DataResponseConfig dataResponseConfig, bool hasUrls)
	{
        try
        {
            // Guards the field list before the lookups below.
            if (dataResponseConfig.DataRequest?.Fields == null || dataResponseConfig.DataRequest.Fields.Count == 0)
            {
                logger.Error("HintsBy DataResponseConfig.DataRequest.Fields is null or empty");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Only the first field containing HintsBy is served; any other HintsBy fields are
            // ignored.
            var field = dataResponseConfig.DataRequest.Fields
                .FirstOrDefault(f => f.Name.IndexOf("HintsBy", StringComparison.Ordinal) > -1);

            if (field == null)
            {
                logger.Error("HintsBy field was missing");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // GA4 chart (via the Google Sheets connector) chokes on URLs where query parameters are used
            // It's a known issue which Google have confirmed there is no fix for:
            // https://issuetracker.google.com/issues/124498426
            // We're normalising the text value with snake case to work around it.

            string propertyName = field.Name.Replace("ByImportance", string.Empty).Replace("ByType", string.Empty);
            // Example: "XHintsByImportance" and "XHintsByType" both resolve to the property
            // "XHints", matched case-sensitively.
            var propertyInfo = Properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.Ordinal));

            if (propertyInfo == null)
            {
                logger.Error("HintsBy field {PropertyName} was missing.", propertyName);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // A null property value ends in the default response.
            var hints = propertyInfo.GetValue(dataItem);
            if (hints == null)
            {
                logger.Error("HintsBy field {PropertyName} data was null.", propertyName);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            var response = new DataResponse() { FiltersApplied = true };

            // Check filters: only when we request these summary hint fields do we need to return HintImportance / HintType filter values
            var isImportanceRequest = field.Name.EndsWith("Importance", StringComparison.Ordinal);
            // The field's suffix chooses the group: names ending in Importance read the Importance
            // group and names ending in Type read the Types group. A field with neither suffix
            // skips every group and returns the schema with no rows.
            var isTypeRequest = field.Name.EndsWith("Type", StringComparison.Ordinal);
            var hintImportanceFilterValue = string.Empty;
            var hintTypeFilterValue = string.Empty;
            // Only the first filter group is read, and in it the first filter for each field name
            // and that filter's first value, with spaces removed; for example, "A B" becomes "AB".
            // When no such filter exists, the value is null and no filtering happens below.
            if (dataResponseConfig.DataRequest.DimensionsFilters.HasItems())
            {
                hintImportanceFilterValue = dataResponseConfig.DataRequest.DimensionsFilters[0]
                 ?.FirstOrDefault(d => string.Equals(d.FieldName, "HintImportance", StringComparison.Ordinal))
                 ?.Values[0]
                 ?.Replace(" ", string.Empty)
                 ?.Trim();

                hintTypeFilterValue = dataResponseConfig.DataRequest.DimensionsFilters[0]
                    ?.FirstOrDefault(d => string.Equals(d.FieldName, "HintType", StringComparison.Ordinal))
                    ?.Values[0]
                    ?.Replace(" ", string.Empty)
                    ?.Trim();
            }

            // Title name
            if (hasUrls)
            {
                response.Schema.Add(new SchemaField
                {
                    Name = field.Name,
                    DataType = DataType.STRING
                });
                response.Schema.Add(new SchemaField
                {
                    Name = "URLs",
                    DataType = DataType.NUMBER
                });
            }
            else
            {
                response.Schema.Add(new SchemaField
                {
                    Name = field.Name,
                    DataType = DataType.NUMBER
                });
            }

            // Each entry is skipped unless its key matches the group chosen by the suffix,
            // compared ignoring case.
            foreach (dynamic kvp in (dynamic)hints)
            {
                if (!(isImportanceRequest && string.Equals(kvp.Key, "Importance", StringComparison.OrdinalIgnoreCase) ||
                      isTypeRequest && string.Equals(kvp.Key, "Types", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                foreach (var hint in kvp.Value)
                {
                    string value;
                    // Value-type entries, such as key/value pair structs, supply their label from
                    // Key, and other entries from Name.
                    if (hint is ValueType)
                    {
                        value = hint.Key.ToString();
                    }
                    else
                    {
                        value = hint.Name.ToString();
                    }

                    // Each filter is compared only against labels of its own group, so whenever
                    // that filter value is set, it must equal the label for the row to be kept.
                    if (isImportanceRequest && hintImportanceFilterValue.IsNotNullOrEmpty() && !string.Equals(value, hintImportanceFilterValue, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (isTypeRequest && hintTypeFilterValue.IsNotNullOrEmpty() && !string.Equals(value, hintTypeFilterValue, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var urlData = new DataRow();
                    var rows = new List<string>();
                    if (hasUrls)
                    {
                        // Filtering compared the raw label; only the emitted text is normalized.
                        rows.Add(NormalizeSnakeCaseLabel(value));
                        rows.Add(hint.Value.ToString());
                        urlData.Values = rows.ToArray();
                        response.Rows.Add(urlData);
                    }
                    else
                    {
                        // Without URLs only the first entry that passes the filter is sent, as a
                        // single one-cell row.
                        rows.Add(hint.Value.ToString());
                        urlData.Values = rows.ToArray();
                        response.Rows.Add(urlData);
                        break; // no urls so just send result
                    }
                }
            }

            LogResponse(logger, response, dataResponseConfig, "HintsBy");
            return response;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building HintsBy data response");
        }

        return ReturnDefaultResponse(logger, dataResponseConfig);
    }

    /// <summary>
    /// Receives each builder's finished response and a label naming the builder; its body is empty.
    /// </summary>
    private static void LogResponse(ILogger logger, DataResponse response,
        DataResponseConfig dataResponseConfig, string requestType)
    {
        // Intentionally left blank
    }

    /// <summary>
    /// Sends a two-column list of label and count from the dictionary property named by the first
    /// field that is not URLs. Both the URLs test and the property lookup ignore case.
    /// </summary>
    private DataResponse BuildList(ILogger logger, DataResponseConfig dataResponseConfig,
        WebsiteAuditHistoricalDataItem dataItem)
    {
        try
        {
            var fields = dataResponseConfig.DataRequest.Fields;
            var field = fields.FirstOrDefault(f => !f.Name.Equals("URLs", StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                logger.Warning("Build List no non-URLs field present.");
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            var propertyInfo = Properties.FirstOrDefault(p => p.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (propertyInfo == null)
            {
                logger.Error("Build List field {PropertyName} was missing.", field.Name);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            var dictionaryObj = propertyInfo.GetValue(dataItem);
            if (dictionaryObj == null)
            {
                logger.Error("Build List field {PropertyName} data was null.", field.Name);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Only string-keyed int or decimal dictionaries pass, so the dynamic call below always
            // has a matching overload; any other type, such as a dictionary of longs, is logged
            // and answered with the default response.
            if (dictionaryObj is not Dictionary<string, int> and not Dictionary<string, decimal>)
            {
                logger.Error("Build List field {PropertyName} was unsupported type {Type}.", field.Name, dictionaryObj.GetType().Name);
                return ReturnDefaultResponse(logger, dataResponseConfig);
            }

            // Going through dynamic makes overload resolution happen at run time, so
            // AddDictionaryRows binds to the int or decimal version according to the actual
            // dictionary type.
            var dictionary = (dynamic)dictionaryObj;

            var response = new DataResponse
            {
                FiltersApplied = true
            };

            // Hints
            response.Schema.Add(new SchemaField
            {
                Name = field.Name,
                DataType = DataType.STRING
            });

            // URLs
            response.Schema.Add(new SchemaField
            {
                Name = "URLs",
                DataType = DataType.NUMBER
            });

            AddDictionaryRows(response, dictionary);
            return response;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building list data response");
        }

        return ReturnDefaultResponse(logger, dataResponseConfig);
    }

    /// <summary>
    /// Add the Data Response fields 
    /// </summary>
    private static void AddDataResponseFields(ILogger logger, DataResponse response, DataResponseConfig dataResponseConfig)
    {
        // With no fields nothing is added and the response keeps an empty schema.
        if (dataResponseConfig?.DataRequest?.Fields == null)
        {
            logger.Warning("DataRequest fields were null.");
            return;
        }

        try
        {
            foreach (var field in dataResponseConfig.DataRequest.Fields)
            {
                // URL, PROJECT, DATE, STARTDATE and PREVIOUSSTARTDATE are text columns; every
                // other field, including URLs and importance fields, is numeric.
                switch (field.Name.ToUpper())
                {
                    case "URL":
                    case "PROJECT":
                    case "DATE" or "STARTDATE" or "PREVIOUSSTARTDATE":
                        response.Schema.Add(new SchemaField
                        {
                            Name = field.Name,
                            DataType = DataType.STRING
                        });
                        break;
                    default:
                        response.Schema.Add(new SchemaField
                        {
                            Name = field.Name,
                            DataType = DataType.NUMBER
                        });
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so any columns added before it stay in the schema.
            logger.Error(ex, "Error occurred adding data response fields in {Operation}", nameof(AddDataResponseFields));
        }
    }

    /// <summary>
    /// Get the value or count of each hint based on the importance i.e. the Critical or High etc..
    /// </summary>
    internal static string GetHintValueByImportance(ILogger logger, WebsiteAuditHistoricalDataItem dataItem, string fieldName, RepeatedEventLog repeatedEvents)
    {
        try
        {
            // Strips every case-sensitive occurrence of the four importance words to get the
            // property name, and removing that name from the field leaves the importance. Example:
            // "XHigh" gives the property "X" and the importance "High". A lowercase "Xhigh" is not
            // stripped, so the whole name is taken as the property and the importance becomes
            // empty.
            string propertyName = fieldName
                .Replace("Critical", string.Empty)
                .Replace("High", string.Empty)
                .Replace("Medium", string.Empty)
                .Replace("Low", string.Empty);
            string importance = fieldName.Replace(propertyName, string.Empty);

            // Case-sensitive lookup; an unknown property yields "0" rather than an error.
            var propertyInfo = Properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.Ordinal));
            if (propertyInfo == null)
            {
                return "0";
            }

            dynamic hints = propertyInfo.GetValue(dataItem);
            if (hints is null)
            {
                return "0";
            }

            // Only the Importance group is searched; the first entry whose label equals the
            // importance, ignoring case, supplies the value, and no match falls through to "0".
            foreach (dynamic kvp in hints)
            {
                if (kvp.Key.Equals("Importance", StringComparison.OrdinalIgnoreCase) == false)
                {
                    continue;
                }

                foreach (var hint in kvp.Value)
                {
                    string key;
                    // Same label rule as in BuildHintsByData: Name for non-value-type entries, Key
                    // for value types.
                    if (hint is not ValueType)
                    {
                        key = hint.Name.ToString();
                    }
                    else
                    {
                        key = hint.Key.ToString();
                    }

                    if (key.Equals(importance, StringComparison.OrdinalIgnoreCase))
                    {
                        return hint.Value.ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // RepeatedEventLog decides whether this failure is logged, which limits how often the
            // same field's failure is written across many items. The method still returns "0", so
            // one bad field gives a zero cell instead of failing the row.
            if (repeatedEvents.ShouldLog(logger, HintValueFailedTemplate, ex, fieldName))
            {
                logger.Error(ex, HintValueFailedTemplate, fieldName);
            }
        }

        return "0";
    }

    /// <summary>
    /// Turns a label into spaced words with a capital first letter. Example: "not_found" splits
    /// into "not" and "found" and becomes "Not Found". Null or whitespace input gives an empty
    /// string.
    /// </summary>
    private static string NormalizeSnakeCaseLabel(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // Snake case conversion
        if (key.Contains('_'))
        {
            // RemoveEmptyEntries with TrimEntries leaves only non-empty pieces, so w[0] cannot
            // fail; "a__b" becomes "A B".
            var worlds = key.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..]);
            
            
            return string.Join(" ", worlds);
        }

        // If not snake case, try camel case conversion
        var converted = key.SplitCamelCase();
        // Keys without underscores go through SplitCamelCase, and only the first character of its
        // result is upper-cased; an empty result gives an empty string.
        if (!string.IsNullOrEmpty(converted))
        {
            return char.ToUpperInvariant(converted[0]) + converted[1..];
        }
        return string.Empty;
    }

    /// <summary>
    /// Adds one two-cell row per entry in enumeration order: the key passed through SplitCamelCase
    /// and the count in invariant culture.
    /// </summary>
    private static void AddDictionaryRows(DataResponse response, Dictionary<string, int> dictionary)
    {
        foreach (var kvp in dictionary)
        {
            var dataKey = kvp.Key;
            var dataRow = new DataRow();
            var row = new List<string>
            {
                dataKey.SplitCamelCase(),
                kvp.Value.ToString(CultureInfo.InvariantCulture)
            };

            dataRow.Values = row.ToArray();
            response.Rows.Add(dataRow);
        }
    }

    /// <summary>
    /// Decimal counterpart of the overload above; the invariant culture keeps a dot as the decimal
    /// separator whatever the server locale.
    /// </summary>
    private static void AddDictionaryRows(DataResponse response, Dictionary<string, decimal> dictionary)
    {
        foreach (var kvp in dictionary)
        {
            var dataKey = kvp.Key;
            var dataRow = new DataRow();
            var row = new List<string>
            {
                dataKey.SplitCamelCase(),
                kvp.Value.ToString(CultureInfo.InvariantCulture)
            };

            dataRow.Values = row.ToArray();
            response.Rows.Add(dataRow);
        }
    }

    /// <summary>
    /// Sends a one-cell row of the value's ToString; the value must not be null.
    /// </summary>
    private static void AddDataRowWithValue(DataResponse response, object value)
    {
	    var dataRow = new DataRow { Values = [value.ToString()] };
	    response.Rows.Add(dataRow);
    }

    /// <summary>
    /// Sends a one-cell row holding the string as given.
    /// </summary>
    private static void AddDataRowWithValue(DataResponse response, string value)
    {
        var dataRow = new DataRow
        {
            Values = [value]
        };

        response.Rows.Add(dataRow);
    }
    
    /// <summary>
    /// Builds the fallback response: the schema of the requested fields, then placeholder rows. A
    /// new HintStatistics and a new item are passed to FillAllHints with HintsClient.Hints, and
    /// that HintStatistics later feeds the DuplicateContentByType defaults. An Error response is
    /// returned only if this itself throws.
    /// </summary>
    private static DataResponse ReturnDefaultResponse(ILogger logger, DataResponseConfig dataResponseConfig)
    {
        try
        {
            // Logged as a warning on every fallback, so frequent default responses show up in the
            // logs.
            logger.Warning("{ReportType} Returning Default Data", dataResponseConfig.ReportType);
            var response = new DataResponse();
            AddDataResponseFields(logger, response, dataResponseConfig);
            var hintStatistics = new HintStatistics();
            var items = new WebsiteAuditHistoricalDataItem();
            WebsiteAuditHistoricalDataItem.FillAllHints(HintsClient.Hints, hintStatistics, items);
            AddDefaultResponseValues(logger, hintStatistics, response, dataResponseConfig);
            return response;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error occurred adding data response fields in {Operation}", nameof(ReturnDefaultResponse));
        }

        return new DataResponse() { Error = "Error build missing data response" };
    }

    /// <summary>
    /// Unlike BuildDataByFieldName, each field adds its own rows instead of a cell in a shared row.
    /// Example: fields URL and a plain numeric property give two one-cell rows, the host value and
    /// that property's zero default. Any exception stops the remaining fields, but the partly
    /// filled response is still returned.
    /// </summary>
    private static void AddDefaultResponseValues(ILogger logger, HintStatistics hintStatistics, DataResponse response, DataResponseConfig dataResponseConfig)
    {
        if (dataResponseConfig?.DataRequest?.Fields == null)
        {
            return;
        }

        try
        {
            // The URLs placeholder is added only when URLs is requested and more than two fields
            // exist. Example: [X, URLs] has two fields, so no URLs row; [X, Y, URLs] gets one "0"
            // row.
            var addUrlResponse = dataResponseConfig.DataRequest.Fields.Any(f => f.Name.Equals("URLs", StringComparison.OrdinalIgnoreCase)) && 
                                 dataResponseConfig.DataRequest.Fields.Count > 2;
            
            foreach (var field in dataResponseConfig.DataRequest.Fields)
            {
                switch (field.Name.ToUpper())
                {
                    case "URLS":
                        if (addUrlResponse)
                        {
                            AddDataRowWithValue(response, "0");
                        }
                        break;
                    case "URL":
                        // The URL placeholder comes from the request's "host" config parameter.
                        AddDataRowWithValue(response, dataResponseConfig.DataRequest.ConfigParams["host"]);
                        break;
                    case "DATE" or "STARTDATE":
                        // Uses the configured start date in the same format as real date cells.
                        AddDataRowWithValue(response, dataResponseConfig.StartDate.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture));
                        break;
                    case "PROJECT":
                        AddDataRowWithValue(response, dataResponseConfig.DataRequest.ConfigParams["projectIds"]);
                        break;
                    default:
                    {
                        if (field.Name.EndsWith("Critical", StringComparison.CurrentCultureIgnoreCase) ||
                            field.Name.EndsWith("High", StringComparison.CurrentCultureIgnoreCase) ||
                            field.Name.EndsWith("Medium", StringComparison.CurrentCultureIgnoreCase) ||
                            field.Name.EndsWith("Low", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Importance fields give a two-cell row of field name and "0";
                            // continue moves on to the next field.
                            var dataRow = new DataRow { Values = [field.Name, "0"] };
                            response.Rows.Add(dataRow);
                            continue;
                        }
                        
                        // Matched ignoring case, as in BuildDataByFieldName.
                        var property = Properties.FirstOrDefault(p => p.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));

                        if (property == null)
                        {
                            AddDataRowWithValue(response, "0");
                        }
                        else if (property.PropertyType == typeof(Dictionary<string, int>))
                        {
                            AddDictionaryDefaults(hintStatistics, response, field.Name);
                        }
                        else
                        {
                            // Value-type properties give their zero default. Reference types give
                            // null, which is sent as "0".
                            var valueObj = Default(property.PropertyType);
                            AddDataRowWithValue(response, valueObj ?? "0");
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error occurred adding data response fields in {Operation}", nameof(AddDefaultResponseValues));
        }
    }

    /// <summary>
    /// Adds zero-count rows of known category labels for a dictionary field, matched
    /// case-sensitively by exact name. A name not listed adds no rows, and each label passes
    /// through SplitCamelCase in AddDictionaryRows.
    /// </summary>
    private static void AddDictionaryDefaults(HintStatistics hintStatistics, DataResponse response, string fieldName)
    {       
		switch (fieldName)
        {
            case "AllHttpStatusCodes":
            case "InternalHttpStatusCodes":
            case "ResourceHttpStatusCodes":
            case "ExternalHttpStatusCodes":
                // The numeric constructor argument only sets the starting capacity and has no
                // effect on the rows produced.
                var httpStatusDictionary = new Dictionary<string, int>(1, StringComparer.Ordinal) { { "200", 0 } };
                AddDictionaryRows(response, httpStatusDictionary);
                break;
            case "CrawlDepth":
                var crawlDepthDictionary = new Dictionary<string, int>(11, StringComparer.Ordinal)
                {
                    { "0", 0 }, { "1", 0 }, { "2", 0 }, { "3", 0 }, { "4", 0 }, { "5", 0 }, { "6", 0 },
                    { "7", 0 },
                    { "8", 0 },
                    { "9", 0 },
                    { "10+", 0 }
                };
                AddDictionaryRows(response, crawlDepthDictionary);
                break;
            case "CanonicalStatus":
                var canonicalStatus = new Dictionary<string, int>(8, StringComparer.Ordinal)
                {
                    { "Missing", 0 },
                    { "To Self", 0 },
                    { "ToInternal URL", 0 },
                    { "ToExternal URL", 0 },
                    { "Malformed URL", 0 },
                    { "To HTTP", 0 },
                    { "To HTTPS", 0 },
                    { "Invalid Attributes", 0 }
                };
                AddDictionaryRows(response, canonicalStatus);
                break;
            case "IndexabilityStatus":
                var indexabilityStatus = new Dictionary<string, int>(15, StringComparer.Ordinal)
                {
                    { "Indexable", 0 }, { "Disallowed", 0 }, { "Noindex", 0 }, { "Noindex Nofollow", 0 },
                    { "Nofollow", 0 }, { "Canonicalized", 0 }, { "Canonicalized Noindex", 0 },
                    { "Canonicalized Nofollow", 0 }, { "Canonicalized Noindex Nofollow", 0 }, { "Redirects", 0 },
                    { "External", 0 }, { "External Hreflang", 0 }, { "External Amp", 0 }, { "Not Found", 0 },
                    { "Error", 0 }
                };
                AddDictionaryRows(response, indexabilityStatus);
                break;
			case "Pagination":
				var pagination = new Dictionary<string, int>(2, StringComparer.Ordinal)
				{
					{ "Paginated", 0 },
					{ "Not Paginated", 0 }
				};
                AddDictionaryRows(response, pagination);
                break;
            case "RenderedCanonicalStatus":
            case "RenderedTitleStatus":
            case "RenderedMetaDescriptionStatus":
            case "RenderedMetaRobotsStatus":
            case "RenderedInternalLinksStatus":
            case "RenderedExternalLinksStatus":
                var renderingStatus = new Dictionary<string, int>(5, StringComparer.Ordinal)
                {
                    { "NoChange", 0},
                    { "Created", 0},
                    { "Modified", 0},
                    { "Duplicated", 0},
                    { "Deleted", 0}
                };
                AddDictionaryRows(response, renderingStatus);
                break;
            case "TitleIndentifcation":
            case "MetaDescriptionIndentifcation":
            case "Header1Indentifcation":
                var firstsection = new Dictionary<string, int>(3, StringComparer.Ordinal)
                {
                    { "Missing", 0}, { "More than one", 0}, { "Found", 0},
                };
                AddDictionaryRows(response, firstsection);
                break;
            case "MetaDescriptionLength":
            case "Header1Length":
            case "TitleLength":
                var secondSection = new Dictionary<string, int>(4, StringComparer.Ordinal)
                {
                    { "Empty", 0}, { "Good", 0}, { "Short", 0}, { "Long", 0}
                };
                AddDictionaryRows(response, secondSection);
                break;
            case "DuplicateContentByType":
                var fillDuplicateContentByType = new Dictionary<string, int>(StringComparer.Ordinal);
                // Fills the labels from the HintStatistics created in ReturnDefaultResponse, so
                // the rows depend on what FillAllHints placed there.
                WebsiteAuditHistoricalDataItem.FillDuplicateContentByType(hintStatistics, fillDuplicateContentByType);
                AddDictionaryRows(response, fillDuplicateContentByType);
                break;
            case "StructuredDataFormats":
			case "TopLinkedUrls":
			case "StructuredDataErrors":
			case "Hreflang":
			case "HtmlLang":
				// An empty dictionary adds no rows, so these fields get a schema column with no
				// placeholder data.
				var top = new Dictionary<string, int>(StringComparer.Ordinal);
				AddDictionaryRows(response, top);
				break;
            // Page Speed CoreWebVitals
            case "CLS":
            case "FCP":
            case "LCP":
            case "TBT":
            case "TTI":
            case "PerformanceScores":
                // Every page-speed field gets the same three zero-count categories.
                var pageSpeedSections = new Dictionary<string, int>(4, StringComparer.Ordinal)
                {
                    { "Good", 0}, { "NeedsImprovement", 0}, { "Poor", 0}
                };
                AddDictionaryRows(response, pageSpeedSections);
                break;
        }
    }

    /// <summary>
    /// Value types yield their zero value from Activator.CreateInstance, e.g. 0 for int and false
    /// for bool, while Nullable types and reference types yield null, which the caller sends as
    /// "0". If CreateInstance throws, a boxed 0 is returned.
    /// </summary>
    private static object Default(Type type)
    {
        try
        {
            object defaultValue = null;
            if (type.IsValueType)
            {
                defaultValue = Activator.CreateInstance(type);
            }
            return defaultValue;
        }
        catch
        {
        }

        return 0;
    }
    
	/// <summary>
	/// GetProperties with no flags returns the public instance and static properties of
	/// WebsiteAuditHistoricalDataItem.
	/// </summary>
	private static PropertyInfo[] InitProperties()
	{
		return typeof(WebsiteAuditHistoricalDataItem).GetProperties();
	}
}
