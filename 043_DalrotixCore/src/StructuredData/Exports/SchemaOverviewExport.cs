/*
 * Builds a CSV report comparing structured data and search-feature statistics for a website audit
 * crawl with those of the previous crawl, then lists per-type totals read from the database.
 * Export, ExportToString and ExportToStream each hand the same WriteData routine to a different
 * writing helper of the CSV base class. Only Export writes to disk, and it reuses a file that
 * already exists at the generated path. The first two tables take their figures from the crawl's
 * statistics objects, while the per-type tables come from two aggregate queries run through the
 * database session.
 */
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.StructuredData.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.IO;

namespace Dalrotix.Core.StructuredData.Exports;

/// <summary>
/// The primary constructor passes the crawl and the database session straight to CsvExportBase. The
/// base class supplies these as WebsiteAuditCrawl and DatabaseSession, along with the cell and row
/// writing helpers.
/// </summary>
public sealed class SchemaOverviewExport(
    WebsiteAuditCrawl websiteAuditCrawl,
    IProcessDatabaseSession databaseSession) : CsvExportBase(websiteAuditCrawl, databaseSession)
{
    /// <summary>
    /// GenerateReportExportFilePath builds the file path from this name. Changing it means files
    /// already exported for a crawl are no longer found by Export.
    /// </summary>
    public static string ReportName = "schema_data_overview";

    /// <summary>
    /// Returns the path in both cases. When a file already exists at that path it is returned
    /// without being rebuilt, so each path is written at most once.
    /// </summary>
    public override string Export()
    {
        var exportFileName = GenerateReportExportFilePath(WebsiteAuditCrawl, ReportName);

        if (!File.Exists(exportFileName))
        {
            try
            {
                WriteFile(exportFileName, WriteData);
            }
            catch
            {
                // Removing the partly written file before rethrowing stops the File.Exists check
                // on a later call from treating an incomplete report as finished.
                File.Delete(exportFileName);
                throw;
            }
        }

        return exportFileName;
    }

    /// <summary>
    /// The string and stream variants skip the file check, so every call rebuilds the report from
    /// current data.
    /// </summary>
    public override string ExportToString()
        => WriteToString(WriteData);

    public override StreamReader ExportToStream()
        => WriteToStream(WriteData);

    /// <summary>
    /// Every section reads from HintStatistics and PreviousHintStatistics on the crawl. Any
    /// exception raised while building is caught here and rethrown to the caller, and Export then
    /// deletes the partly written file.
    /// </summary>
    private void WriteData(TextWriter writer)
    {
        try
        {
            SendMessage("Building Search Features Export");

            // The report opens with a row of eleven empty header cells before the first table.
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "");
            StartNewRow(writer);

            // First table header: a blank label cell followed by the URLs and Change columns.
            WriteStringHeader(writer, "");
            WriteStringHeader(writer, "URLs");
            WriteStringHeader(writer, "Change");
            StartNewRow(writer);

            WriteStringHeader(writer, "URLs With Search Features");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithGoogleSearchFeatures);
            // Each Change cell is the previous crawl's figure minus this crawl's. For example, a
            // previous 120 and a current 100 gives 20.
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "URLs Without Search Features");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithoutGoogleSearchFeatures);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithoutGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithoutGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "URLs With Schema");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithStructuredData);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithStructuredData - WebsiteAuditCrawl.HintStatistics.UrlsWithStructuredData);
            StartNewRow(writer);

            WriteStringHeader(writer, "URLs Without Schema");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithoutStructuredData);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithoutStructuredData - WebsiteAuditCrawl.HintStatistics.UrlsWithoutStructuredData);
            StartNewRow(writer);

            WriteStringHeader(writer, "Passed Search Feature Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithPassedGoogleSearchFeatures);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithPassedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithPassedGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "Failed Search Feature Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithFailedGoogleSearchFeatures);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithFailedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithFailedGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "Passed Schema Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithPassedSchemaEntities);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithPassedSchemaEntities - WebsiteAuditCrawl.HintStatistics.UrlsWithPassedSchemaEntities);
            StartNewRow(writer);

            WriteStringHeader(writer, "Failed Schema Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithFailedSchemaEntities);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithFailedSchemaEntities - WebsiteAuditCrawl.HintStatistics.UrlsWithFailedSchemaEntities);
            StartNewRow(writer);

            // Together with the row end above, this second StartNewRow leaves a blank row between
            // the URL-count table and the totals table.
            StartNewRow(writer);

            WriteStringHeader(writer, "");
            // The second table uses the same label, value and Change layout. It reads the total
            // counts, the properties without the Urls prefix, rather than the counts of URLs.
            WriteStringHeader(writer, "Total");
            WriteStringHeader(writer, "Change");
            StartNewRow(writer);

            WriteStringHeader(writer, "Passed Search Feature Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.PassedGoogleSearchFeatures);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.PassedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.PassedGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "Failed Search Feature Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.FailedGoogleSearchFeatures);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.FailedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.FailedGoogleSearchFeatures);
            StartNewRow(writer);

            WriteStringHeader(writer, "Passed Schema Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.PassedSchemaEntities);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.PassedSchemaEntities - WebsiteAuditCrawl.HintStatistics.PassedSchemaEntities);
            StartNewRow(writer);

            WriteStringHeader(writer, "Failed Schema Validation");
            WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.FailedSchemaEntities);
            WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.FailedSchemaEntities - WebsiteAuditCrawl.HintStatistics.FailedSchemaEntities);
            StartNewRow(writer);

            StartNewRow(writer);

            // Per-type rows come from a database query rather than the crawl statistics. The whole
            // table, header included, is written only when the query returns at least one row.
            var searchFeatures = DatabaseSession.Query(new FetchGoogleTypesAggregateQuery());
            if (searchFeatures.Count > 0)
            {
                WriteStringHeader(writer, "Type");
                WriteStringHeader(writer, "Format");
                WriteStringHeader(writer, "Count");
                WriteStringHeader(writer, "URLs");
                WriteStringHeader(writer, "URLs without");
                WriteStringHeader(writer, "Errors");
                WriteStringHeader(writer, "Warnings");
                StartNewRow(writer);
                foreach (var type in searchFeatures)
                {
                    WriteString(writer, type.GoogleSearchFeature);
                    // Any format other than JsonLD is labelled Microdata.
                    if (type.Format == VocabularyFormat.JsonLD)
                        WriteString(writer, "JSON-LD");
                    else
                        WriteString(writer, "Microdata");
                    WriteNumber(writer, type.Count);
                    WriteNumber(writer, type.Urls);
                    WriteNumber(writer, type.UrlsWithout);
                    WriteNumber(writer, type.GoogleValidationErrors);
                    WriteNumber(writer, type.GoogleValidationWarnings);
                    StartNewRow(writer);
                }
                // A blank row separates this table from the schema types table. The schema table
                // gets no such trailing row.
                StartNewRow(writer);
            }

            // This table has six columns, one fewer than the search-feature table because it has
            // no Warnings column. Its Errors column comes from SchemaValidationErrors.
            var schemaTypes = DatabaseSession.Query(new FetchSchemaTypesAggregateQuery());
            if (schemaTypes.Count > 0)
            {
                WriteStringHeader(writer, "Type");
                WriteStringHeader(writer, "Format");
                WriteStringHeader(writer, "Count");
                WriteStringHeader(writer, "URLs");
                WriteStringHeader(writer, "URLs without");
                WriteStringHeader(writer, "Errors");
                StartNewRow(writer);
                foreach (var type in schemaTypes)
                {
                    WriteString(writer, type.SchemaType);
                    if (type.Format == VocabularyFormat.JsonLD)
                        WriteString(writer, "JSON-LD");
                    else
                        WriteString(writer, "Microdata");
                    WriteNumber(writer, type.Count);
                    WriteNumber(writer, type.Urls);
                    WriteNumber(writer, type.UrlsWithout);
                    WriteNumber(writer, type.SchemaValidationErrors);
                    StartNewRow(writer);
                }
            }

            // Reached only when every section has been written; an exception anywhere above skips
            // this final status message.
            SendMessage("Finished Buildinging Search Features Export");
        }
        catch
        {
            throw;
        }
    }
}
