/*
 * Writes a CSV of crawl URLs that have duplicate URLs, with one output row for each duplicate. The
 * table has four columns: URL, duplicate count, duplicate URL and a paginated flag. ExportToString
 * and ExportToStream feed WriteData to the base class. WriteData reports progress and then calls
 * AddUrlData. AddUrlData uses a count query to decide whether to write a placeholder or the
 * header, then pages through the groups until a page is empty. Export returns null.
 */
using System.IO;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;

internal class DuplicateUrlsExport : CsvExportBase, ICustomHintExporter
{
    /// <summary>
    /// Passes the crawl and database session to CsvExportBase. The queries read them back through
    /// its properties.
    /// </summary>
    public DuplicateUrlsExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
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

            SendMessage("Building Duplicate URLs Export");

            AddUrlData(writer);
        }
        catch
        {
            throw;
        }
    }

    void AddUrlData(TextWriter writer)
    {
        var count = DatabaseSession.Query(new FetchDuplicateUrlCountQuery(WebsiteAuditCrawl.Id));

        // No duplicates means a single placeholder cell and no header.
        if (count == 0)
        {
            WriteString(writer, "No duplicate URLs available");
            return;
        }

        WriteString(writer, "URL");
        WriteString(writer, "No. Duplicates");
        WriteString(writer, "Duplicate URL");
        WriteString(writer, "Paginated");

        StartNewRow(writer);

        var page = 1;

        while (true)
        {
            // Pages start at 1 and grow by one per pass. The loop only exits when a page has no
            // groups.
            var duplicateUrls = DatabaseSession.Query(new FetchDuplicateUrlQuery(WebsiteAuditCrawl.Id, page, PageSize));

            if (duplicateUrls.Count == 0)
            {
                break;
            }

            foreach (var duplicate in duplicateUrls)
            {
                WriteString(writer, duplicate.Url);
                // NumberOfDuplicates minus one is written, so 3 becomes 2.
                WriteInt(writer, duplicate.NumberOfDuplicates - 1);

                for (int i = 0; i < duplicate.DuplicateUrls.Count; i++)
                {
                    var duplicateUrl = duplicate.DuplicateUrls[i];

                    // if this is NOT the first row, then blank out the data
                    if (i > 0)
                    {
                        // Only two blanks are needed here, for URL and No. Duplicates, so the
                        // duplicate URL stays in the third column.
                        WriteString(writer, string.Empty);
                        WriteString(writer, string.Empty);
                    }

                    WriteString(writer, duplicateUrl.Url);
                    // Either pagination flag being true makes the column read Yes.
                    var paginated = duplicateUrl.ContainPaginationsCanonical || duplicateUrl.ContainPaginationsHtmlElement ? "Yes" : "No";
                    WriteString(writer, paginated);
                    StartNewRow(writer);
                }
            }

            page++;
        }
    }
}
