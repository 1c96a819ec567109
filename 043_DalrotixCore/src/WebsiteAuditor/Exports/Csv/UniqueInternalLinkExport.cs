/*
 * Writes the crawl's internal links as a ten-column CSV, one row per link. ExportToString and
 * ExportToStream pass WriteData to base-class writers; WriteData reports a step and a message,
 * then AddLinkData does the work. AddLinkData reads the highest Link rowid, writes headers, then
 * reads links in rowid windows of 5000 joined to UrlResource, and reports progress against the
 * crawl's unique internal link statistic.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class UniqueInternalLinkExport : CsvExportBase, ICustomHintExporter
{
    public UniqueInternalLinkExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, Dalrotix.WebsiteAuditor.Abstractions.Data.IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    { }
    public override string Export()
    {
        return null;
    }

    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    /// <summary>
    /// Callback for both export paths, so string and stream output get the same rows.
    /// </summary>
    public void WriteData(TextWriter writer)
    {
        try
        {
            IncrementStep();
            SendMessage("Building Unique Internal Link Export");

            AddLinkData(writer);
        }
        catch { throw; }
    }

    private void AddLinkData(TextWriter writer)
    {

        // Start of the first rowid window, so scanning begins at rowid zero.
        var id = 0;
        // Do this off the actual database table to score dissatisfaction wth getting a potentially incorrect count to prevent 99% stall out
        var rowMax = DatabaseSession.Query(
            (conn, txn) => conn.ExecuteScalar<int>("SELECT MAX(rowid) FROM Link ORDER BY Id DESC LIMIT 1"));

        // early return if no links
        if (rowMax == 0)
        {
            WriteString(writer, "No links available", true);
            return;
        }

        // Used only as the progress denominator and not to stop the loop, so if it differs from
        // the rows written only the reported percentage changes.
        var total = WebsiteAuditCrawl.HintStatistics.UniqueInternalLinks;

        // Add column headers
        WriteString(writer, "Linking URL", true);
        WriteString(writer, "Destination URL", true);
        WriteString(writer, "HTTP Status", true);
        WriteString(writer, "Anchor Text", true);
        WriteString(writer, "Non-Descriptive Text", true);
        WriteString(writer, "Location", true);
        WriteString(writer, "Nofollow", true);
        WriteString(writer, "Image", true);
        WriteString(writer, "JavaScript", true);
        WriteString(writer, "Has URL Rank", true);
        StartNewRow(writer);

        // Width of each rowid window, also passed as the SQL LIMIT.
        var interval = 5000;
        var prvID = id;
        id += interval;
        var count = 0;
        // Exits only when a window returns nothing and its start is at or past rowMax. With rowMax
        // 12000, windows [0,5000), [5000,10000) and [10000,15000) are read, [15000,20000) comes
        // back empty, and the loop stops. An empty window below rowMax is skipped and scanning
        // continues.
        while (true)
        {
            var links = DatabaseSession.Query(
                (conn, txn) => {
                    var sql = string.Empty;

                    // The compressed query left-joins UrlResource, so a link with no matching
                    // resource is still written with an empty URL and status; the other query
                    // inner-joins and drops such links.
                    if(WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                    {
                        sql = "SELECT l.rowid, u.Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity, l.NonDescriptiveText, l.HtmlNodeUrlTextHash, l.IsJavaScript\r\n                                FROM Link l\r\n                                LEFT JOIN UrlResource u on l.HrefHash = u.UrlHash\r\n                                WHERE l.rowid >= @id AND l.rowid < @id + @limit AND l.IsInternal = 1\r\n                                LIMIT @limit";
                    }
                    else
                    {
                        sql = "SELECT l.rowid, u.Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity, l.NonDescriptiveText, l.HtmlNodeHash, l.IsJavaScript\r\n                                FROM UrlResource u\r\n                                INNER JOIN Link l on l.HrefHash = u.UrlHash  \r\n                                WHERE l.rowid IN(SELECT rowid\r\n                                FROM LINK\r\n                                WHERE rowid >= @id AND rowid < @id + @limit AND IsInternal = 1 \r\n                                LIMIT @limit)";
                    }

                    return conn.Query<LinkWithParent>(sql, new { id = prvID, limit = interval });
                }
            );

            // Advanced only after the query, which uses prvID as the window start.
            prvID = id;
            id += interval;

            if (links.HasItems())
            {
                foreach (var link in links)
                {
                    // Values must follow the header order above; HasLinkEquity fills the Has URL
                    // Rank column.
                    WriteValue(writer, link.ReferringUrl, null, false, false);
                    WriteValue(writer, link.Url, null, false, false);
                    WriteValue(writer, link.HttpStatus, null, true, false);
                    WriteValue(writer, link.AnchorText, null, true, false);
                    WriteValue(writer, link.NonDescriptiveText, "No", true, false);
                    WriteValue(writer, link.Location.ToString(), "Content", true, false);
                    WriteValue(writer, link.IsNofollow, "No", true, false);
                    WriteValue(writer, link.IsImage, "No", true, false);
                    WriteValue(writer, link.IsJavaScript.ToString(), null, true, false);
                    WriteValue(writer, link.HasLinkEquity, "No", true, false);
                    StartNewRow(writer);

                    count++;

                    decimal progress = default;
                    // Progress stays zero for the first two rows.
                    if (count > 2)
                    {
                            // Example: 5000 rows written out of 20000 gives 25.
                            progress = (decimal)count / total * 100;
                    }

                    // No update is sent once progress reaches 98, but a value just below, such as
                    // 97.6, still rounds to 98.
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
}
