/*
 * Writes a CSV summary of search-feature and schema results for one crawl. It compares the crawl's
 * current hint statistics with the previous ones, then lists per-type aggregates read through the
 * database session. Export, ExportToString and ExportToStream all hand the same WriteData callback
 * to a base-class writer, so every form produces identical rows. WriteData emits a fixed sequence:
 * a row of empty cells, a per-URL count table, a totals table, then a search-feature type table
 * and a schema type table. The last two appear only when their queries return rows.
 */
using Dalrotix.Core.Exporting;
using Dalrotix.Core.StructuredData.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.IO;

namespace Dalrotix.Core.StructuredData.Exports
{
    /// <summary>
    /// Every Change cell reads both HintStatistics and PreviousHintStatistics from the crawl, so
    /// both must be populated before any export method is called.
    /// </summary>
    public sealed class SearchFeatureOverviewExport : CsvExportBase
    {
        public SearchFeatureOverviewExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession) { }

        /// <summary>
        /// Shared by all instances; Export passes it with the crawl to GenerateReportExportFilePath
        /// to form the output path.
        /// </summary>
        public static string ReportName = "searchfeature_data_overview";

        public override string Export()
        {
            var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, ReportName);

            // check if file already exists
            if (!File.Exists(filePath))
            {
                // When a file already exists at the path it is returned as it stands, without
                // being rebuilt, so later calls that resolve to the same path reuse it.
                try
                {
                    WriteFile(filePath, WriteData);
                }
                catch
                {
                    // Deleting the partly written file before rethrowing stops the existence check
                    // above from later returning an incomplete report as if it were finished.
                    File.Delete(filePath);
                    throw;
                }
            }

            // The same path is returned whether the file was just written or was already present.
            return filePath;
        }

        public override string ExportToString()
        {
            // Produces the same rows in memory; no file path or existence check is involved.
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            // Same rows again, handed back as a reader instead of a string or file.
            return WriteToStream(WriteData);
        }
        
        /// <summary>
        /// File, string and stream output all use this one writer, so the layout is the same in
        /// every form. Any exception thrown while building is passed on to the caller.
        /// </summary>
        void WriteData(TextWriter writer)
        {
            try
            {
                // The closing message near the end is reached only if every row was written
                // without an exception.
                SendMessage("Building Search Features Export");

                // Opening row of eleven empty cells, written before any labelled heading.
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                WriteString(writer, "");
                StartNewRow(writer);
                
                // Heading for the per-URL table: an empty label cell, then the current count and
                // its change.
                WriteString(writer, "");
                WriteString(writer, "URLs");
                WriteString(writer, "Change");
                StartNewRow(writer);

                WriteString(writer, "URLs With Search Features");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithGoogleSearchFeatures);
                // Change is the previous figure minus the current one. A fall from 120 to 100
                // writes 20, while a rise from 100 to 120 writes -20; every Change cell below
                // subtracts in the same order.
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithGoogleSearchFeatures);
                StartNewRow(writer);

                WriteString(writer, "URLs Without Search Features");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithoutGoogleSearchFeatures);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithoutGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithoutGoogleSearchFeatures);
                StartNewRow(writer);


                WriteString(writer, "URLs With Schema");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithStructuredData);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithStructuredData - WebsiteAuditCrawl.HintStatistics.UrlsWithStructuredData);
                StartNewRow(writer);

                WriteString(writer, "URLs Without Schema");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithoutStructuredData);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithoutStructuredData - WebsiteAuditCrawl.HintStatistics.UrlsWithoutStructuredData);
                StartNewRow(writer);

                WriteString(writer, "Passed Search Feature Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithPassedGoogleSearchFeatures);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithPassedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithPassedGoogleSearchFeatures);
                StartNewRow(writer);

                WriteString(writer, "Failed Search Feature Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithFailedGoogleSearchFeatures);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithFailedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.UrlsWithFailedGoogleSearchFeatures);
                StartNewRow(writer);

                WriteString(writer, "Passed Schema Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithPassedSchemaEntities);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithPassedSchemaEntities - WebsiteAuditCrawl.HintStatistics.UrlsWithPassedSchemaEntities);
                StartNewRow(writer);

                WriteString(writer, "Failed Schema Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.UrlsWithFailedSchemaEntities);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.UrlsWithFailedSchemaEntities - WebsiteAuditCrawl.HintStatistics.UrlsWithFailedSchemaEntities);
                // Two row ends in succession leave one blank row between the tables; the same
                // pairing follows the totals table.
                StartNewRow(writer);
                StartNewRow(writer);

                // Second table keeps the Total/Change layout but reads the statistics without the
                // UrlsWith prefix, such as PassedGoogleSearchFeatures instead of
                // UrlsWithPassedGoogleSearchFeatures.
                WriteString(writer, "");
                WriteString(writer, "Total");
                WriteString(writer, "Change");
                StartNewRow(writer);

                WriteString(writer, "Passed Search Feature Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.PassedGoogleSearchFeatures);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.PassedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.PassedGoogleSearchFeatures);
                StartNewRow(writer);

                WriteString(writer, "Failed Search Feature Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.FailedGoogleSearchFeatures);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.FailedGoogleSearchFeatures - WebsiteAuditCrawl.HintStatistics.FailedGoogleSearchFeatures);
                StartNewRow(writer);

                WriteString(writer, "Passed Schema Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.PassedSchemaEntities);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.PassedSchemaEntities - WebsiteAuditCrawl.HintStatistics.PassedSchemaEntities);
                StartNewRow(writer);

                WriteString(writer, "Failed Schema Validation");
                WriteNumber(writer, WebsiteAuditCrawl.HintStatistics.FailedSchemaEntities);
                WriteNumber(writer, WebsiteAuditCrawl.PreviousHintStatistics.FailedSchemaEntities - WebsiteAuditCrawl.HintStatistics.FailedSchemaEntities);
                StartNewRow(writer);
                StartNewRow(writer);
                
                // get google search types
                var googleTypes = DatabaseSession.Query(new FetchGoogleTypesAggregateQuery());
                // Header and rows are written only when the query returns at least one aggregate;
                // with none, the whole table and its trailing blank row are left out.
                if (googleTypes.Count > 0)
                {
                    WriteString(writer, "Type");
                    WriteString(writer, "Format");
                    WriteString(writer, "Count");
                    WriteString(writer, "URLs");
                    WriteString(writer, "URLs without");
                    WriteString(writer, "Errors");
                    WriteString(writer, "Warnings");
                    StartNewRow(writer);

                    foreach (var gType in googleTypes)
                    {
                        // Values taken from the aggregate are written with false as the extra
                        // argument, unlike the literal labels and headers, which use the
                        // two-argument form.
                        WriteString(writer, gType.GoogleSearchFeature, false);

                        // Only JsonLD is written as JSON-LD; any other format value falls to the
                        // Microdata label.
                        if (gType.Format == Analysers.StructuredData.VocabularyFormat.JsonLD)
                        {
                            WriteString(writer, "JSON-LD", false);
                        }
                        else
                        {
                            WriteString(writer, "Microdata", false);
                        }

                        // Five numeric cells after the type and format give seven per row,
                        // matching the seven header cells above.
                        WriteNumber(writer, gType.Count);
                        WriteNumber(writer, gType.Urls);
                        WriteNumber(writer, gType.UrlsWithout);
                        WriteNumber(writer, gType.GoogleValidationErrors);
                        WriteNumber(writer, gType.GoogleValidationWarnings);
                        StartNewRow(writer);
                    }

                    // Blank row separating this table from the schema table; the schema table has
                    // no trailing blank row, so it ends the output.
                    StartNewRow(writer);

                }

                // get schema types
                var schemaTypes = DatabaseSession.Query(new FetchSchemaTypesAggregateQuery());
                // Same guard as above, so with no schema aggregates the output ends after the
                // search-feature table or the totals table.
                if (schemaTypes.Count > 0)
                {

                    // Six columns rather than seven: there is no Warnings column, and each row
                    // carries only SchemaValidationErrors in that position.
                    WriteString(writer, "Type");
                    WriteString(writer, "Format");
                    WriteString(writer, "Count");
                    WriteString(writer, "URLs");
                    WriteString(writer, "URLs without");
                    WriteString(writer, "Errors");
                    StartNewRow(writer);

                    foreach (var schemaType in schemaTypes)
                    {

                        WriteString(writer, schemaType.SchemaType, false);

                        // Same format mapping as the search-feature table, so a non-JsonLD value
                        // is again labelled Microdata.
                        if (schemaType.Format == Analysers.StructuredData.VocabularyFormat.JsonLD)
                        {
                            WriteString(writer, "JSON-LD", false);
                        }
                        else
                        {
                            WriteString(writer, "Microdata", false);
                        }

                        WriteNumber(writer, schemaType.Count);
                        WriteNumber(writer, schemaType.Urls);
                        WriteNumber(writer, schemaType.UrlsWithout);
                        WriteNumber(writer, schemaType.SchemaValidationErrors);
                        StartNewRow(writer);
                    }
                }

                // Sent only after both query tables have been handled, whether or not either
                // produced rows.
                SendMessage("Finished Buildinging Search Features Export");
            }
            catch
            {
                // something went wrong
                throw;
            }
        }
    }
}
