/*
 * Writes a CSV of crawl URLs whose title and meta description together match other URLs. It has
 * six columns: the group's URL, title, meta description and duplicate count, then one duplicate
 * URL per row with its pagination flag. Both ExportToString and ExportToStream route through
 * WriteData and then AddUrlData. A count query picks between a placeholder and the table. Paged
 * queries then run from page 1 until one returns nothing. Export returns null, so output exists
 * only as a string or stream.
 */
using System.IO;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;

internal class DuplicateTitlesAndMetaDescriptionsExport : CsvExportBase, ICustomHintExporter
{
    /// <summary>
    /// Only the crawl and session reach the base class. The crawl Id is used by both the count and
    /// the paged query.
    /// </summary>
    public DuplicateTitlesAndMetaDescriptionsExport(
        Hint hint, 
        WebsiteAuditCrawl websiteAuditCrawl, 
        IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
    {
    }

    public override string Export() { return null; }

    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    /// <summary>
    /// Any failure while writing is passed on to the caller.
    /// </summary>
    public void WriteData(TextWriter writer)
    {
        try
        {
            IncrementStep();

            SendMessage("Building Duplicate Page Title and Meta Description Export");

            AddUrlData(writer);
        }
        catch
        {
            throw;
        }
    }

    void AddUrlData(TextWriter writer)
    {
        var count = DatabaseSession.Query(new FetchDuplicateTitlesAndMetaDescriptionsCountQuery(WebsiteAuditCrawl.Id));

        // A zero count ends the export after a single placeholder cell, so the header is not
        // written.
        if (count == 0)
        {
            WriteString(writer, "No duplicate URLs available");
            return;
        }

        WriteString(writer, "URL");
        WriteString(writer, "Title");
        WriteString(writer, "Meta Description");
        WriteString(writer, "No. Duplicates");
        WriteString(writer, "Duplicate URL");
        WriteString(writer, "Paginated");

        StartNewRow(writer);

        var page = 1;

        while (true)
        {
            // Requests page by page with PageSize groups each. The loop has no other exit than an
            // empty page.
            var duplicateUrls = DatabaseSession.Query(new FetchDuplicateTitlesAndMetaDescriptionsQuery(WebsiteAuditCrawl.Id, page, PageSize));

            if (duplicateUrls.Count == 0)
            {
                break;
            }

            foreach (var duplicate in duplicateUrls)
            {
                WriteString(writer, duplicate.Url);
                WriteString(writer, duplicate.Title);
                WriteString(writer, duplicate.MetaDescription);
                // The duplicate column shows NumberOfDuplicates less one, so 5 appears as 4.
                WriteInt(writer, duplicate.NumberOfDuplicates - 1);

                for (int i = 0; i < duplicate.DuplicateUrls.Count; i++)
                {
                    var duplicateUrl = duplicate.DuplicateUrls[i];

                    // if this is NOT the first row, then blank out the data
                    if (i > 0)
                    {
                        // This group has one more leading column than the single-field exports, so
                        // four blanks are needed to keep the Duplicate URL and Paginated values in
                        // columns five and six.
                        WriteString(writer, string.Empty);
                        WriteString(writer, string.Empty);
                        WriteString(writer, string.Empty);
                        WriteString(writer, string.Empty);
                    }

                    WriteString(writer, duplicateUrl.Url);
                    // A duplicate URL counts as paginated when its canonical flag or its
                    // HTML-element flag is set.
                    var paginated = duplicateUrl.ContainPaginationsCanonical || duplicateUrl.ContainPaginationsHtmlElement
                        ? "Yes"
                        : "No";
                    WriteString(writer, paginated);
                    StartNewRow(writer);
                }
            }

            page++;
        }
    }
}
