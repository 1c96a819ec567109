/*
 * Builds a CSV of hint counts across a website audit's crawl history. The constructor opens a
 * writeable main-database session and loads the audit. All three export entry points pass
 * WriteData as the writer callback. WriteData refreshes the historical data and writes a header:
 * the audit date, project and URL, then hint titles chosen and ordered by HeaderHints. It then
 * writes one row per historical item, where WriteHintStatisticsColumns gets the same hint list so
 * the counts line up under their titles.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Reflection;
using System.Web;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class HistoricalHintDataExport : CsvExportBase
{
    /// <summary>
    /// Loaded and fully deserialized in the constructor; Export uses it for the file path and
    /// WriteData passes it to BuildData.
    /// </summary>
    private readonly WebsiteAudit _websiteAudit;
    /// <summary>
    /// Kept so WriteData can run the performance-insights count against the same session that
    /// loaded the audit.
    /// </summary>
    private readonly IMainDatabaseSession _mainDatabaseSession;

    public static readonly string SheetName = "Historical Hint Data";
    public static readonly string ReportFileName = "historic_hint_data";

    /// <summary>
    /// Has to match the embedded resource's manifest name exactly, or ReadColumnOrder throws
    /// InvalidOperationException.
    /// </summary>
    private const string ColumnOrderResourceName =
        "Dalrotix.Core.WebsiteAuditor.Exports.Csv.historical-hint-column-order.txt";

    /// <summary>
    /// The resource is read only on the first use of the two-argument HeaderHints path. With Lazy's
    /// default thread-safety mode, an exception from ReadColumnOrder is cached and rethrown on
    /// later accesses.
    /// </summary>
    internal static readonly Lazy<IReadOnlyList<string>> ColumnOrder =
        new(ReadColumnOrder);

    public HistoricalHintDataExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) :
        base(websiteAuditCrawl, databaseSession)
    {
        // The constructor itself queries the database, so building this export does I/O before any
        // Export call.
        var session = MainDatabaseSessionFactory.CreateWriteableSession();
        _mainDatabaseSession = session;
        _websiteAudit = session.Query(new GetWebsiteAuditQuery(WebsiteAuditCrawl.WebsiteAuditId));
        _websiteAudit.DeserializeAll();
    }

    public override string Export()
    {
        var path = GenerateProjectFilePath(_websiteAudit, ReportFileName);

        // An earlier export at the same path is deleted, and the thread then blocks for one second
        // before the new file is written.
        if (File.Exists(path))
        {
            File.Delete(path);
            Task.Delay(1000).Wait();
        }

        WriteFile(path, WriteData);
        return path;
    }

    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    private void WriteData(TextWriter writer)
    {
        try
        {
            SendMessage("Building Historical Hint Data");
            // BuildData must run before FetchData so that the rows read back include the current
            // crawl, whose id is passed here.
            HistoricalDataFetcher.BuildData(_websiteAudit, true, WebsiteAuditCrawl.Id, null);
            var historicalData = HistoricalDataFetcher.FetchData(WebsiteAuditCrawl.WebsiteAuditId);

            // This one array drives both the header pass and every row pass, so base values come
            // out in the same order as their headers.
            var historicalHintDataProperties = typeof(WebsiteAuditHistoricalDataItem)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Collects every property that gets no header cell, so the row pass skips the same
            // properties.
            var excludeFieldNames = new HashSet<string>(StringComparer.Ordinal);
            var hintStatisticsProperties = typeof(HintStatistics)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in historicalHintDataProperties)
            {
                var isDictionaryProperty = property.PropertyType.IsGenericType &&
                                           (property.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>));

                // Ordinal suffix test: for example, WebsiteAuditId is excluded. Closed
                // Dictionary<,> properties are excluded too.
                if (property.Name.EndsWith("Id", StringComparison.Ordinal) || isDictionaryProperty)
                {
                    excludeFieldNames.Add(property.Name);
                    continue;
                }

                switch (property.Name)
                {
                    // These two are neither headed nor added to the exclusion set; the row pass
                    // picks them up by name before it checks exclusions.
                    case "SerializedHintStatistics":
                        continue;
                    case "SerializedSettings":
                        continue;
                    case "StartDate":
                        WriteString(writer, "Audit Date", true);
                        break;
                    case "Project":
                        WriteString(writer, property.Name.SplitCamelCase(), true);
                        break;
                    case "Url":
                        WriteString(writer, "URL", true);
                        break;
                    // Any property not named above is excluded, so only StartDate, Project and Url
                    // become base columns.
                    default:
                        excludeFieldNames.Add(property.Name);
                        break;
                }
            }

            // Hints that need performance insights are shown only if some crawl of this audit
            // enabled them; a query failure counts as none.
            var includeLighthouse13Hints =
                AnyCrawlCollectedPerformanceInsights(_mainDatabaseSession, WebsiteAuditCrawl.WebsiteAuditId, Logger);

            var headerHints = HeaderHints(HintsClient.Hints, hintStatisticsProperties, includeLighthouse13Hints);

            // Titles are HTML-decoded, so a stored "&amp;" appears in the CSV as "&".
            foreach (var hint in headerHints)
                WriteStringHeader(writer, HttpUtility.HtmlDecode(hint.Title), true);

            StartNewRow(writer);

            // The flag decides whether the placeholder row is written when FetchData yields
            // nothing.
            var hasAtLeastOneHistoricalHint = false;
            var rowSettings = string.Empty;
            var serializedSettingsValue = string.Empty;

            foreach (var historicalDataItem in historicalData)
            {
                foreach (var property in historicalHintDataProperties)
                {
                    if (string.Equals(property.Name, "SerializedHintStatistics", StringComparison.Ordinal))
                    {
                        // Both serialized strings are reassigned for each item while its
                        // properties are walked, before the statistics step below reads them.
                        rowSettings = property.GetValue(historicalDataItem)?.ToString();
                    }
                    else if (string.Equals(property.Name, "SerializedSettings", StringComparison.Ordinal))
                    {
                        serializedSettingsValue = property.GetValue(historicalDataItem)?.ToString();
                    }
                    else if (!excludeFieldNames.Contains(property.Name))
                    {
                        var valueObj = property.GetValue(historicalDataItem);
                        var type = valueObj?.GetType();
                        // DateTime values go through the Looker date format; everything else,
                        // including null, goes through WriteValue.
                        if (type != null && type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                            type = type.GetGenericArguments()[0];

                        if (valueObj != null && type == typeof(DateTime))
                            WriteDateLookerFormat(writer, (DateTime?)valueObj);
                        else
                            WriteValue(writer, valueObj, null);
                    }
                }

                // When the item has no parsed statistics, they come from its snake_case JSON. An
                // empty string gives an empty HintStatistics instance, whose own property values
                // are then written.
                if (historicalDataItem.HintStatistics == null)
                {
                    if (rowSettings.IsNotNullOrEmpty())
                        historicalDataItem.HintStatistics =
                            JsonHelper.Deserialize<HintStatistics>(rowSettings.AsMemory(),
                                HistoricalDataFetcher.SnakeCaseJsonSerializerSnakeCaseSettings);
                    else
                        historicalDataItem.HintStatistics = new HintStatistics();
                }

                // Writes the hint cells for this item under the columns chosen by HeaderHints.
                WriteHintStatisticsColumns(writer, historicalDataItem.HintStatistics, serializedSettingsValue,
                    hintStatisticsProperties, headerHints);

                StartNewRow(writer);
                hasAtLeastOneHistoricalHint = true;
            }

            if (!hasAtLeastOneHistoricalHint)
            {
                WriteString(writer, "There is no historical hint for this project.", true);
                StartNewRow(writer);
            }

            SendMessage("Finished Building Historical Hint Data Export");
        }
        catch (Exception ex)
        {
            // The failure is logged with the audit id and then rethrown, so the caller still sees
            // the exception.
            Logger.Error(ex, "Failed to build historical hint data export for {WebsiteAuditId}",
                WebsiteAuditCrawl.WebsiteAuditId);
            throw;
        }
    }

    /// <summary>
    /// Walks the header hints in order. Each listed section writes 0 when that crawl's settings had
    /// the feature off; otherwise it writes the HintStatistics property named by the hint id. Page
    /// Speed, Crawl Report and any unlisted section write no cell.
    /// </summary>
    internal static void WriteHintStatisticsColumns(TextWriter writer, HintStatistics hintStatistics,
        string? serializedSetttingsValue, PropertyInfo[] hintStatisticsProperties,
        IReadOnlyList<Hint> headerHints)
    {
        // The settings are read from the item's snake_case JSON, so each row is judged by the
        // options of its own crawl.
        var auditSettings = JsonHelper.Deserialize<WebsiteAuditCrawlSettings>(serializedSetttingsValue.AsMemory(),
            HistoricalDataFetcher.SnakeCaseJsonSerializerSnakeCaseSettings);

        foreach (var hint in headerHints)
        {
            var hintId = hint.Id;

            switch (hint.Section)
            {
                // Template hints always write 0, whatever the settings.
                case "Template":
                    WriteNumber(writer, 0);
                    continue;
                case "Schema":
                    if (!auditSettings.DoSchema)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Accessibility":
                    if (!auditSettings.DoAccessibility)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Indexability":
                case "Redirects":
                case "Rendered":
                case "Internal URLs":
                case "On Page":
                    if (!auditSettings.DoSeoAudit)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Links":
                    // Either option keeps these counts: with DoSeoAudit false and DoLinkAnalysis
                    // true, the real value is written.
                    if (!auditSettings.DoSeoAudit && !auditSettings.DoLinkAnalysis)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "External URLs":
                    if (!auditSettings.DoSeoAudit && !auditSettings.DoExternalUrls)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Duplicate Content":
                    if (!auditSettings.DoSeoAudit && !auditSettings.DoDuplicateContent)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Social":
                    // Unlike the sections above, both options are needed: with DoSeoAudit true and
                    // DoSocial false, 0 is written.
                    if (!auditSettings.DoSeoAudit || !auditSettings.DoSocial)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Resources":
                    if (!auditSettings.DoResourceAnalysis)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Security":
                    if (!auditSettings.DoSecurity)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Performance":
                    if (!auditSettings.DoFrontend)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Mobile Friendly":
                    if (!auditSettings.DoFrontend)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "AMP":
                    if (!auditSettings.DoAmpAnalysis)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "International":
                    if (!auditSettings.DoInternationalAnalysis)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "XML Sitemaps":
                    if (!auditSettings.CrawlSitemaps)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                case "Organic Search Traffic":
                    // Either Google Analytics or Search Console crawling is enough to report
                    // organic traffic counts.
                    if (!auditSettings.CrawlGoogleAnalytics && !auditSettings.CrawlGoogleSearchConsole)
                    {
                        WriteNumber(writer, 0);
                        continue;
                    }

                    break;
                // These sections skip the cell entirely; HeaderHints already drops them from the
                // header.
                case "Page Speed":
                case "Crawl Report":
                    continue;
                default:
                    continue;
            }

            // Matches the property name to the hint id ordinally. A null value writes 0; otherwise
            // the boxed value is unboxed as int.
            var hintValue =
                hintStatisticsProperties
                    .FirstOrDefault(p => string.Equals(p.Name, hintId, StringComparison.Ordinal))?
                    .GetValue(hintStatistics);

            if (hintValue is null)
                WriteNumber(writer, 0);
            else
                WriteInt(writer, (int)hintValue);
        }
    }

    /// <summary>
    /// Column order for the historic hint data export.
    /// </summary>
    private static IReadOnlyList<string> ReadColumnOrder()
    {
        // Throws if the resource is missing, and Lazy then holds that exception for ColumnOrder.
        using var stream = typeof(HistoricalHintDataExport).Assembly.GetManifestResourceStream(ColumnOrderResourceName)
                           ?? throw new InvalidOperationException(
                               $"Missing embedded resource {ColumnOrderResourceName}");

        using var reader = new StreamReader(stream);
        // Splitting on '\n' and trimming also handles CRLF files, and blank lines are dropped:
        // "a\r\n\r\nb" gives ["a", "b"].
        return reader.ReadToEnd()
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Production path; supplies the embedded column order so that callers, or tests, can pass
    /// their own list to the other overload.
    /// </summary>
    internal static List<Hint> HeaderHints(IEnumerable<Hint> hints, PropertyInfo[] hintStatisticsProperties,
        bool includeLighthouse13Hints) =>
        HeaderHints(hints, hintStatisticsProperties, includeLighthouse13Hints, ColumnOrder.Value);

    /// <summary>
    /// Selects and orders the columns for the export, hint columns following <paramref name="columnOrder"/>.
    /// Hints without a position in <paramref name="columnOrder"/> keep their original order after them.
    /// </summary>
    internal static List<Hint> HeaderHints(IEnumerable<Hint> hints, PropertyInfo[] hintStatisticsProperties,
        bool includeLighthouse13Hints, IReadOnlyList<string> columnOrder)
    {
        // TryAdd keeps the first position of a repeated name: ["X", "Y", "X"] gives X=0 and Y=1.
        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < columnOrder.Count; i++)
            position.TryAdd(columnOrder[i], i);

        var ordered = new List<Hint>();
        var unordered = new List<Hint>();

        foreach (var hint in hints)
        {
            // Null hints and the Insight, Binned, ChildHint and Filter types never become columns.
            if (hint is null || hint.Type == HintType.Insight || hint.Type == HintType.Binned ||
                hint.Type == HintType.ChildHint || hint.Type == HintType.Filter)
                continue;

            switch (hint.Section)
            {
                case "Page Speed":
                case "Crawl Report":
                case "Front-end":
                case "Frontend":
                    continue;
                default:
                    break;
            }

            // Only hints with a same-named HintStatistics property are kept, so each column has a
            // property to read.
            if (!hintStatisticsProperties.Any(p => string.Equals(p.Name, hint.Id, StringComparison.Ordinal)))
                continue;

            if (hint.RequiresPerformanceInsights && !includeLighthouse13Hints)
                continue;

            (position.ContainsKey(hint.Id) ? ordered : unordered).Add(hint);
        }

        // OrderBy is stable. With order ["B", "A"] and hints A, C, B, the result is B, A, C.
        return ordered.OrderBy(h => position[h.Id]).Concat(unordered).ToList();
    }

    /// <summary>
    /// True if any crawl in this project collected the performance insights (Lighthouse 13).
    /// </summary>
    internal static bool AnyCrawlCollectedPerformanceInsights(IMainDatabaseSession mainDatabaseSession,
        long websiteAuditId, ILogger logger)
    {
        try
        {
            // Counts this audit's crawls that have PerformanceInsightsEnabled = 1; any count above
            // zero means true.
            return mainDatabaseSession.ExecuteScalar<long>(new CommandDefinition(
                       "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND PerformanceInsightsEnabled = 1",
                       new { WebsiteAuditId = websiteAuditId })) > 0;
        }
        catch (Exception ex)
        {
            logger.Error(ex,
                "Failed to read whether any crawl collected the performance insights for {WebsiteAuditId}",
                websiteAuditId);
            // Errors are logged and reported as false, so the export continues without the
            // Lighthouse 13 hint columns.
            return false;
        }
    }
}
