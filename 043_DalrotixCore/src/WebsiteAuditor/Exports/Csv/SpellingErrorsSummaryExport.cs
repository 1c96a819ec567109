using Dapper;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Logging;
using Dalrotix.Core.SpellCheck;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

/// <summary>
/// Exports one row per spelling error not found in the user's custom dictionary, with its count,
/// URLs, language and suggestions.
/// </summary>
public class SpellingErrorsSummaryExport : CsvExportBase
{
    public SpellingErrorsSummaryExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession) { }

    public static string ReportName = "spelling_errors_summary";

    /// <summary>
    /// Any existing file at the target path is removed first because the buffered writer appends
    /// batch by batch; a failed delete is swallowed.
    /// </summary>
    public override string Export()
    {
        // Generate output file path
        var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, ReportName);

        // delete if exists
        if (File.Exists(filePath))
        {
            try
            {
                File.Delete(filePath);
            }
            catch { }
        }

        WriteDataBuffered(filePath);

        return filePath;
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
            IncrementStep();
            SendMessage("Building Spelling Error Summary Export");

            AddErrorData(writer);
        }
        catch { }
    }

    /// <summary>
    /// Same output as WriteData, but each batch goes to the file in its own write, so a batch of
    /// rows is held in memory at a time.
    /// </summary>
    private void WriteDataBuffered(string filePath)
    {
        try
        {
            IncrementStep();
            SendMessage("Building Spelling Error Summary Export");

            AddErrorDataBuffered(filePath);
        }
        catch { }
    }

    private void AddErrorData(TextWriter writer)
    {
        var id = 0;
        // Do this off the actual database table to score dissatisfaction wth getting a potentially incorrect count to prevent 99% stall out
        var rowMax = DatabaseSession.Query(
            (conn, txn) => conn.ExecuteScalar<int>("SELECT MAX(id) FROM SpellingError ORDER BY Id DESC LIMIT 1"));

        // early return if no errors
        if (rowMax == 0)
        {
            WriteString(writer, "No spelling errors available", true);
            return;
        }

        var total = DatabaseSession.Query(
            (conn, txn) => conn.ExecuteScalar<int>("SELECT COUNT(0) FROM SpellingError"));

        // Add column headers
        WriteString(writer, "Word", true);
        WriteString(writer, "Total Errors", true);
        WriteString(writer, "Referring URLs", true);
        WriteString(writer, "Language Code", true);
        WriteString(writer, "Suggestions", true);
        WriteString(writer, "Example URL", true);
        StartNewRow(writer);

        var ignores = SpellingDictionaryClient.LoadCustomDictionaryWords(LoggerInstance.LokiLogger);

        // Rows are read in id windows of 5000; a window with no rows only ends the loop once its
        // start has reached the highest id, so gaps in the id sequence are stepped over.
        var interval = 5000;
        var prvID = id;
        id += interval;
        var count = 0;
        while (true)
        {
            var errors = DatabaseSession.Query(
                (conn, txn) => conn.Query<SpellingError>("SELECT * FROM SpellingError WHERE id >= @id LIMIT @limit", new { id = prvID, limit = interval }));

            prvID = id;
            id += interval;

            if (errors.HasItems())
            {
                foreach (var error in errors)
                {
                    // skip error if ignored
                    if (!SpellingChecker.IsIgnored(error.Word.ToLower(), error.LanguageCode, ignores))
                    {
                        WriteValue(writer, error.Word, null, false, false);
                        WriteValue(writer, error.Count, null, true, false);
                        WriteValue(writer, error.Urls, null, true, false);
                        WriteValue(writer, error.LanguageCode, null, true, false);
                        WriteValue(writer, error.Suggestions, null, false, false);
                        WriteValue(writer, error.ExampleUrl, null, false, false);
                        StartNewRow(writer);
                    }

                    // Ignored words still count toward progress, because the total counts every
                    // row in the table.
                    count++;

                    decimal progress = default;
                    // Progress stays 0 for the first two rows, and the 98 cap keeps the last step
                    // for the caller; with 10000 errors, row 5000 reports 50.
                    if (count > 2)
                    {
                            progress = (decimal)count / total * 100;
                    }

                    if (progress < 98)
                    {
                        Update?.Invoke((int)Math.Round(progress, 0));
                    }
                }
            }
            else if (prvID >= rowMax) 
            {
                break;
            }
        }
    }

    private void AddErrorDataBuffered(string filePath)
    {
        var id = 0;
        // Do this off the actual database table to score dissatisfaction wth getting a potentially incorrect count to prevent 99% stall out
        var rowMax = DatabaseSession.Query(
            (conn, txn) => conn.ExecuteScalar<int>("SELECT MAX(id) FROM SpellingError ORDER BY Id DESC LIMIT 1"));

        // early return if no errors
        if (rowMax == 0)
        {
            WriteFile(filePath, writer => {
                WriteString(writer, "No spelling errors available", true);
                return;
            });
            return;
        }

        var total = DatabaseSession.Query(
            (conn, txn) => conn.ExecuteScalar<int>("SELECT COUNT(0) FROM SpellingError"));

        WriteFile(filePath, writer => {
            // Add column headers
            WriteString(writer, "Word", true);
            WriteString(writer, "Total Errors", true);
            WriteString(writer, "Referring URLs", true);
            WriteString(writer, "Language Code", true);
            WriteString(writer, "Suggestions", true);
            WriteString(writer, "Example URL", true);
            StartNewRow(writer);
            return;
        });

        var ignores = SpellingDictionaryClient.LoadCustomDictionaryWords(LoggerInstance.LokiLogger);

        var interval = 5000;
        var prvID = id;
        id += interval;
        var count = 0;
        while (true)
        {
            var errors = DatabaseSession.Query(
                (conn, txn) => conn.Query<SpellingError>("SELECT * FROM SpellingError WHERE id >= @id LIMIT @limit", new { id = prvID, limit = interval }));

            prvID = id;
            id += interval;

            if (errors.HasItems())
            {
                // Count and progress are kept outside the lambda, so they carry across batches.
                WriteFile(filePath, writer => {
                    foreach (var error in errors)
                    {
                        // skip error if ignored
                        if (!SpellingChecker.IsIgnored(error.Word.ToLower(), error.LanguageCode, ignores))
                        {
                            WriteValue(writer, error.Word, null, false, false);
                            WriteValue(writer, error.Count, null, true, false);
                            WriteValue(writer, error.Urls, null, true, false);
                            WriteValue(writer, error.LanguageCode, null, true, false);
                            WriteValue(writer, error.Suggestions, null, false, false);
                            WriteValue(writer, error.ExampleUrl, null, false, false);
                            StartNewRow(writer);
                        }

                        count++;

                        decimal progress = default;
                        if (count > 2)
                        {
                                progress = (decimal)count / total * 100;
                        }

                        if (progress < 98)
                        {
                            Update?.Invoke((int)Math.Round(progress, 0));
                        }
                    }
                    return;
                });
                
            }
            else if (prvID >= rowMax) 
            {
                break;
            }
        }
    }
}
