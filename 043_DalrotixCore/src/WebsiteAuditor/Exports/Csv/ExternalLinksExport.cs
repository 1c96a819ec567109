/*
 * Writes the crawl's external links as CSV, one row per link read from the process database.
 * ExportToString and ExportToStream both pass WriteData to the base writer, and WriteData reports
 * a progress step and then calls AddLinkData. AddLinkData checks whether the Link table has any
 * rows, writes a header row, then reads links in pages of 25,000 in rowid order, writing one row
 * each and reporting a percentage through Update. The crawl's DoCompressedLinkAnalysis setting
 * picks the query, and it is read again for the header and for each row, so all three must stay in
 * step.
 */
using System.Web;
using Dapper;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class ExternalLinksExport : CsvExportBase, ICustomHintExporter
    {
        /// <summary>
        /// The hint supplies only the title shown in the progress message.
        /// </summary>
        private readonly Hint _hint;

        public ExternalLinksExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
        {
            _hint = hint;
        }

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

        public void WriteData(TextWriter writer)
        {
            try
            {
                // The title is HTML-decoded before it goes into the progress text.
                var name = HttpUtility.HtmlDecode(_hint.Title);

                IncrementStep();
                SendMessage($"Building {name} Export");
                AddLinkData(writer);                
            }
            catch
            {
                throw;

            }
        }

        private void AddLinkData(TextWriter writer)
        {
            // This looks at every Link row, internal or external, so a crawl with only internal
            // links still gets the header and no data rows.
            var any = DatabaseSession.Query(static (connection, _) => connection.ExecuteScalar<int>("SELECT MAX(rowid) FROM Link ORDER BY Id DESC LIMIT 1")) != 0;

            if (!any)
            {
                WriteString(writer, "No links available", true);
                return;
            }

            // Used below as the denominator of the progress percentage.
            var externalLinksTotal = WebsiteAuditCrawl.HintStatistics.ExternalLinks;

            WriteString(writer, "Linking URL", true);
            WriteString(writer, "Destination URL", true);
            // The HTTP Status column exists only in the uncompressed mode, because only that query
            // joins UrlResource.
            if (!WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                WriteString(writer, "HTTP Status", true);
            }
            WriteString(writer, "Anchor Text", true);
            WriteString(writer, "Nofollow", true);
            WriteString(writer, "Image", true);
            WriteString(writer, "JavaScript", true);
            WriteString(writer, "Location", true);
            WriteString(writer, "Node Ref From", true);
            WriteString(writer, "Node Ref To", true);
            StartNewRow(writer);

            var counter = 0;
            
            // The pager is given a fetch function, a key selector and a page size of 25,000. Each
            // query returns rows whose rowid is above lastRowId, in rowid order, capped at
            // pageSize, and RowId is the key that feeds the next request.
            foreach (var page in RowIdKeysetPager.Pages((lastRowId, pageSize) =>
                         DatabaseSession.Query(
                             (connection, tx) =>
                             {
                                 string sql;
                                 if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                                 {
                                     // In compressed mode, rows come from UrlResourceLink matched
                                     // to Link by HtmlNodeUrlTextHash. Self-links, where HrefHash
                                     // equals ParentUrlHash, are dropped, and the referring URL is
                                     // looked up from the Link whose HrefHash equals the parent
                                     // hash. GROUP BY keeps one row per UrlResourceLink rowid when
                                     // several Link rows share a hash.
                                     sql = """
                                           SELECT UrlResourceLink.rowid AS RowId, l.Href as Url, (SELECT Href FROM Link WHERE LINK.HrefHash = UrlResourceLink.ParentUrlHash LIMIT 1) as ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity, l.NonDescriptiveText, l.HtmlNodeUrlTextHash, l.IsJavaScript
                                                           FROM Link l
                                                           INNER JOIN UrlResourceLink ON UrlResourceLink.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash
                                                           WHERE UrlResourceLink.rowid > @LastRowId AND l.IsInternal = 0
                                                           GROUP BY UrlResourceLink.rowid
                                                           ORDER BY UrlResourceLink.rowid
                                                           LIMIT @PageSize
                                           """;
                                 }
                                 else
                                 {
                                     // In uncompressed mode, each external Link row is read
                                     // directly. The LEFT JOIN keeps links that have no
                                     // UrlResource row, and for those HttpStatus is null.
                                     sql = """
                                           SELECT l.rowid AS RowId, l.Href as Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.IsJavaScript
                                                           FROM Link l
                                                           LEFT JOIN UrlResource u on l.HrefHash = u.UrlHash
                                                           WHERE l.rowid > @LastRowId AND l.IsInternal = 0
                                                           ORDER BY l.rowid
                                                           LIMIT @PageSize
                                           """;
                                 }

                                 // Buffering loads the whole page into a list inside the Query
                                 // call.
                                 return connection.Query<LinkWithParent>(
                                         sql,
                                         new { LastRowId = lastRowId, PageSize = pageSize },
                                         transaction: tx,
                                         buffered: true)
                                     .AsList();
                             }),
                         static (LinkWithParent link) => link.RowId, 25_000
                     ))
            {
                foreach (var link in page)
                {
                    // The column order here must match the header row written above, including the
                    // conditional HTTP Status column.
                    WriteValue(writer, link.ReferringUrl, null, false, false);
                    WriteValue(writer, link.Url, null, false, false);
                    if (!WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                    {
                        WriteValue(writer, link.HttpStatus, "Not Crawled", true, false);
                    }
                    WriteValue(writer, link.AnchorText, null, true, false);
                    WriteValue(writer, link.IsNofollow, "No", true, false);
                    WriteValue(writer, link.IsImage, "No", true, false);
                    WriteValue(writer, link.IsJavaScript.ToString(), null, true, false);
                    WriteValue(writer, link.Location.ToString(), "Content", true, false);
                    WriteValue(writer, link.ParentUrlHash, null, true, false);
                    WriteValue(writer, link.HrefHash, null, true, false);
                    StartNewRow(writer);

                    counter++;

                    // The percentage stays 0 for the first two rows. After that it is counter over
                    // the total times 100, so 5,000 of 20,000 gives 25.
                    var percentage = 0M;
                    if (counter > 2)
                    {
                        percentage = (decimal)counter / (decimal)externalLinksTotal * 100;
                    }

                    // Updates stop once the percentage reaches 98, so later rows send no progress.
                    if (percentage < 98)
                    {
                        Update?.Invoke((int)Math.Round(percentage, 0));
                    }
                }
            }
        }
    }
}
