/*
 * Exports the recorded spelling errors as CSV to a file, a string or a stream. Rows come from the
 * Spelling table joined to UrlResource, read in id windows of 5000, filtered against the spell
 * checker's ignore rules and custom dictionary words, and written as six columns under a header
 * row. The file path goes through a buffered variant that hands each non-empty window to WriteFile
 * in its own call. The string and stream paths write everything to one TextWriter supplied by the
 * base class. Both paths call IncrementStep and SendMessage before building and report percent
 * progress through Update as rows are processed.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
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
/// Shares all row-building logic between AddErrorData and AddErrorDataBuffered; a change to
/// columns, filtering or progress must be made in both to keep the outputs alike.
/// </summary>
public class SpellingErrorsExport : CsvExportBase
{
    /// <summary>
    /// Passed to GenerateReportExportFilePath to name the export file.
    /// </summary>
    public static string ReportName = "spelling_errors";

    public SpellingErrorsExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
    {
    }

    public override string Export()
    {
        var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, ReportName);
        // Any file already at the generated path is removed first; if the delete throws, the error
        // is ignored and writing goes ahead anyway.
        if (File.Exists(filePath))
        {
            try
            {
                File.Delete(filePath);
            }
            catch
            {
            }
        }

        WriteDataBuffered(filePath);

        return filePath;
    }

    /// <summary>
    /// Uses the unbuffered WriteData with a writer supplied by the base helper, so the whole CSV
    /// goes through one TextWriter.
    /// </summary>
    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    void WriteData(TextWriter writer)
    {
        try
        {
            // Any exception while building ends the export and is rethrown, so output written so
            // far is not taken for a finished export.
            IncrementStep();

            SendMessage("Building Spelling Error Export");
            AddErrorData(writer);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Buffered export path used by <see cref="Export"/>. Writes each batch of rows
    /// to <paramref name="filePath"/> via <see cref="CsvExportBase.WriteFile"/>.
    /// </summary>
    void WriteDataBuffered(string filePath)
    {
        try
        {
            IncrementStep();

            SendMessage("Building Spelling Error Export");
            AddErrorDataBuffered(filePath);
        }
        catch
        {
            // A partial file would otherwise be returned as a finished export.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            throw;
        }
    }

    void AddErrorData(TextWriter writer)
    {
        // MAX(id) is the upper bound for the window loop below; a result of 0 is taken to mean
        // there is nothing to export.
        var maxCount = DatabaseSession.Query<int>((connection, transaction) => {
            return connection.ExecuteScalar<int>("SELECT MAX(id) FROM Spelling ORDER BY Id DESC LIMIT 1");
        });

        if (maxCount == 0)
        {
            WriteString(writer, "No spelling errors available");
            return;
        }
        
        // Row count used only as the denominator for progress percentages.
        var totalCount = DatabaseSession.Query<int>((connection, transaction) => {
            return connection.ExecuteScalar<int>("SELECT COUNT(0) FROM Spelling");
        });

        // Header order must match the value order written for each row: Word, Count, Location,
        // LanguageCode, Suggestions, Url.
        WriteString(writer, "Word");
        WriteString(writer, "Total Errors");
        WriteString(writer, "Location");
        WriteString(writer, "Language Code");
        WriteString(writer, "Suggestions");
        WriteString(writer, "Example URL");
        StartNewRow(writer);

        // Loaded once per export and reused for every row's ignore check.
        var customIgnores = SpellingDictionaryClient.LoadCustomDictionaryWords(LoggerInstance.LokiLogger);

        var id = 0;
        var interval = 5000;

        var end = interval;
        var count = 0;
        while (true)
        {
            // Per-iteration copies keep this window's bounds fixed inside the query lambda even
            // though id and end move on after it.
            var start = id;
            var localEnd = end;
            
            var errors =
                DatabaseSession.Query<IEnumerable<Spelling>>((connection, transaction) => {
                    // ReSharper disable once FormatStringProblem
                    var sql = $@"SELECT s.Word, u.Url, s.Count, s.Location, s.Suggestions, s.LanguageCode
                                FROM Spelling s
                                INNER JOIN UrlResource u ON u.UrlHash = s.UrlHash 
                                WHERE s.id > {start} AND s.id <= {localEnd} LIMIT {interval}";
                    // With buffered set, Dapper reads all rows into memory before returning, so
                    // the result can be checked for items and then enumerated again.
                    return connection.Query<Spelling>(sql, buffered: true);
                });

            // Windows are contiguous and non-overlapping: (0,5000], (5000,10000], and so on, keyed
            // on id rather than row offset, so gaps in ids just give smaller or empty windows.
            id = end;
            end += interval;

            if (!errors.HasItems())
            {
                // Check if we are getting the last results
                if (localEnd >= maxCount) break;
                // An empty window below maxCount is skipped. For example, with maxCount 12000 the
                // loop stops only after an empty window whose end is at least 12000, such as
                // (15000,20000] if (10000,15000] still had rows.
                continue;
            }

            foreach (var spelling in errors)
            {
                // The word is lowercased before the ignore check, but the original casing is what
                // gets written.
                if (!SpellingChecker.IsIgnored(spelling.Word.ToLower(), spelling.LanguageCode, customIgnores))
                {
                    WriteValue(writer, spelling.Word, replaceCommas: false);
                    WriteValue(writer, spelling.Count);
                    // The Location value's text is split at camel-case boundaries for the CSV.
                    WriteValue(writer, spelling.Location.ToString().SplitCamelCase());
                    WriteValue(writer, spelling.LanguageCode, replaceCommas: false);
                    WriteValue(writer, spelling.Suggestions, replaceCommas: false);
                    WriteValue(writer, spelling.Url, replaceCommas: false);
                    StartNewRow(writer);
                }

                // Counts every fetched row, including those skipped as ignored, so progress tracks
                // rows read rather than rows written.
                count++;
                var percent = 0.0m;
                if (count > 2)
                {
                    // We need to remove 2 records as we do not want to start at 0% or end on 100%
                    percent = (decimal)count / (decimal)totalCount * 100;
                }
                
                // Example: with totalCount 10000, count 4900 reports 49; from count 9800 on,
                // percent is 98 or more and no further update is sent.
                if (percent < 98)
                {
                    // Send the update
                    Update?.Invoke((int)Math.Round(percent, 0));
                }
            }
        }
    }

    /// <summary>
    /// Same windowing, filtering and progress rules as AddErrorData, but each write goes through
    /// WriteFile on filePath instead of a shared writer.
    /// </summary>
    void AddErrorDataBuffered(string filePath)
    {
        var maxCount = DatabaseSession.Query<int>((connection, transaction) => {
            return connection.ExecuteScalar<int>("SELECT MAX(id) FROM Spelling ORDER BY Id DESC LIMIT 1");
        });

        // The empty case writes only the single message line, with no header.
        if (maxCount == 0)
        {
            WriteFile(filePath, writer => {
                WriteString(writer, "No spelling errors available");
});
            return;
        }

        var totalCount = DatabaseSession.Query<int>((connection, transaction) => {
            return connection.ExecuteScalar<int>("SELECT COUNT(0) FROM Spelling");
        });

        // The header gets its own WriteFile call, made before any batch of rows.
        WriteFile(filePath, writer => {
            WriteString(writer, "Word");
            WriteString(writer, "Total Errors");
            WriteString(writer, "Location");
            WriteString(writer, "Language Code");
            WriteString(writer, "Suggestions");
            WriteString(writer, "Example URL");
            StartNewRow(writer);
});

        // Custom dictionary words, loaded once and passed to every IsIgnored check.
        var ignores = SpellingDictionaryClient.LoadCustomDictionaryWords(LoggerInstance.LokiLogger);

        var id = 0;
        var interval = 5000;

        var end = interval;
        var count = 0;
        while (true)
        {
            var start = id;
            var localEnd = end;

            var errors =
                DatabaseSession.Query<IEnumerable<Spelling>>((connection, transaction) => {
                    // ReSharper disable once FormatStringProblem
                    var sql = $@"SELECT s.Word, u.Url, s.Count, s.Location, s.Suggestions, s.LanguageCode
                                FROM Spelling s
                                INNER JOIN UrlResource u ON u.UrlHash = s.UrlHash 
                                WHERE s.id > {start} AND s.id <= {localEnd} LIMIT {interval}";
                    return connection.Query<Spelling>(sql, buffered: true);
                });

            id = end;
            end += interval;

            if (!errors.HasItems())
            {
                if (localEnd >= maxCount) break;
                continue;
            }

            // One WriteFile call per non-empty window; the row loop, count and progress updates
            // all run inside it.
            WriteFile(filePath, writer => {
                foreach (var spelling in errors)
                {
                    if (!SpellingChecker.IsIgnored(spelling.Word.ToLower(), spelling.LanguageCode, ignores))
                    {
                        WriteValue(writer, spelling.Word, replaceCommas: false);
                        WriteValue(writer, spelling.Count);
                        WriteValue(writer, spelling.Location.ToString().SplitCamelCase());
                        WriteValue(writer, spelling.LanguageCode, replaceCommas: false);
                        WriteValue(writer, spelling.Suggestions, replaceCommas: false);
                        WriteValue(writer, spelling.Url, replaceCommas: false);
                        StartNewRow(writer);
                    }

                    count++;
                    var percent = 0.0m;
                    if (count > 2)
                    {
                        percent = (decimal)count / (decimal)totalCount * 100;
                    }

                    // Same 98 percent cutoff as the unbuffered path.
                    if (percent < 98)
                    {
                        Update?.Invoke((int)Math.Round(percent, 0));
                    }
                }
});
        }
    }
}
