/*
 * Builds a summary CSV of duplicate-content counts for each path and can store it as a file.
 * Export derives a file path from the crawl and writes it only when no file exists there yet, so
 * repeated calls return the existing file. ExportToString and ExportToStream build the text again
 * on each call. WriteData reports progress and calls AddUrlData, which reads all path rows in one
 * query and writes eight columns per path.
 */
using System.IO;
using Serilog;
using Dalrotix.Core.Exporting;
using System.IO.Compression;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;

public class DuplicatesByPathExport : CsvExportBase
{
    public DuplicatesByPathExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
    {
    }

    public override string Export()
    {
        // Any file already at this path is returned without being rewritten.
        var path = GenerateReportExportFilePath(WebsiteAuditCrawl, "duplicates_by_content");

        if (!File.Exists(path))
        {
            try
            {
                WriteFile(path, WriteData);
            }
            catch
            {
                // Deleting the partly written file stops the File.Exists check from returning an
                // incomplete report on a later call.
                File.Delete(path);
                throw;
            }
        }

        return path;
    }

    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    /// <summary>
    /// Any failure while writing is passed on to the caller; Export then deletes the partial file,
    /// so a later call builds it again.
    /// </summary>
    public void WriteData(TextWriter writer)
    {
        try
        {
            IncrementStep();

            SendMessage("Building Duplicates by Path Export");

            AddUrlData(writer);
        }
        catch
        {
            throw;
        }
    }

    void AddUrlData(TextWriter writer)
    {
        // All rows come from one query with no paging, so the whole result is held before writing.
        var duplicatePaths = DatabaseSession.Query(new FetchDuplicateContentByPathQuery());

        // With no rows, only a placeholder cell is written and the header is skipped.
        if (!duplicatePaths.Any())
        {
            WriteString(writer, "No duplicate available");
            return;
        }

        WriteString(writer, "Path");
        WriteString(writer, "Content");
        WriteString(writer, "Header 1s");
        WriteString(writer, "Titles");
        WriteString(writer, "Meta Descriptions");
        WriteString(writer, "Titles and Meta Descriptions");
        WriteString(writer, "Similar");
        WriteString(writer, "URLs");

        StartNewRow(writer);

        foreach (var item in duplicatePaths)
        {
            // Values follow the header order: the path, then seven integer counts ending with
            // duplicate URLs.
            WriteString(writer, item.Path);
            WriteInt(writer, item.DuplicateContent);
            WriteInt(writer, item.DuplicateH1s);
            WriteInt(writer, item.DuplicateTitles);
            WriteInt(writer, item.DuplicateMetaDescriptions);
            WriteInt(writer, item.DuplicateTitlesAndMetaDescriptions);
            WriteInt(writer, item.NearDuplicates);
            WriteInt(writer, item.DuplicateUrls);
            StartNewRow(writer);
        }
    }
}
