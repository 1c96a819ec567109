/*
 * Builds a CSV report of the links that point at URLs the crawl recorded as broken. ExportToString
 * and ExportToStream both pass WriteData to the base class writers, and WriteData announces a step
 * and message before AddBrokenLinkData does the work. That method counts the matching URLs and
 * writes either a one-cell note or a header row. It then pages through those URLs 500 at a time
 * and writes one row per link group for each URL, reporting progress as it goes.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Web;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class BrokenLinkExport : CsvExportBase, ICustomHintExporter
    {
        /// <summary>
        /// Only the hint's title is used, in the progress message.
        /// </summary>
        private readonly Hint _hint;

        public BrokenLinkExport(
            Hint hint,
            WebsiteAuditCrawl websiteAuditCrawl, 
            IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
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
        
        /// <summary>
        /// Passed as a delegate to WriteToString and WriteToStream, so the same rows feed both
        /// outputs.
        /// </summary>
        public void WriteData(TextWriter writer)
        {
            // Any failure is passed on to the caller.
            try
            {
                // Decoded so that HTML entities in the title show as plain characters in the
                // message.
                var hintTitle = HttpUtility.HtmlDecode(_hint.Title);
                IncrementStep();
                SendMessage($"Building {hintTitle} Export");
                AddBrokenLinkData(writer);
            }
            catch
            {
                throw;
            }
        }

        private void AddBrokenLinkData(TextWriter writer)
        {
            // Uses the same filter as the paging query below, so this is the total number of URLs
            // exported and the denominator for progress.
            var count = DatabaseSession.Query(static (conn, t) =>
            {
                return conn.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE " +
                                         "UrlType IN (0, 2) AND " +
                                         "CrawlSource = 0 AND " +
                                         "CrawlStatus BETWEEN 3 AND 6 AND " +
                                         "UrlSource = 1");
            });

            // With no matching URLs, the output is this single note, with no header row.
            if (count == 0)
            {
                WriteString(writer, "No broken links available", true);
                return;
            }

            // Thirteen header cells, whose order must match the order of the WriteValue calls for
            // each link row.
            WriteString(writer, "Example Linking URL", true);
            WriteString(writer, "Destination URL", true);
            WriteString(writer, "Internal", true);
            WriteString(writer, "HTTP Status", true);
            WriteString(writer, "Source", true);
            WriteString(writer, "Anchor Text", true);
            WriteString(writer, "Nofollow", true);
            WriteString(writer, "Image", true);
            WriteString(writer, "JavaScript", true);
            WriteString(writer, "Location", true);
            WriteString(writer, "Has URL Rank", true);
            WriteString(writer, "Node Ref From", true);
            WriteString(writer, "Node Ref To", true);
            StartNewRow(writer);
            var rows = 0;
            // Page size for the URL query, which must stay equal to its LIMIT 500. Page 1 has no
            // OFFSET and page n uses (n-1)*500, so page 3 reads from OFFSET 1000.
            var internalP = 500;
            var internalNumber = 1;
            var sql = string.Empty;

            // With compressed link analysis, links also need a UrlResourceLink row and are grouped
            // by node, URL and text hash, leaving out links whose href equals their parent URL.
            // Otherwise they are grouped by node hash alone. Each group becomes one output row.
            if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                sql = @"SELECT COUNT(HtmlNodeUrlTextHash) as Links, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.HasLinkEquity, l.IsJavaScript
                                FROM Link l
                                INNER JOIN UrlResourceLink ON UrlResourceLink.HrefHash = l.HrefHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash
                                WHERE l.HrefHash = @UrlHash GROUP BY l.HtmlNodeUrlTextHash";
            }
            else
            {
                sql = @"SELECT COUNT(HtmlNodeHash) as Links, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.HasLinkEquity, l.IsJavaScript
                                FROM Link l
                                WHERE l.HrefHash = @UrlHash GROUP BY l.HtmlNodeHash";
            }

            // The loop ends only when a page comes back empty.
            while (true)
            {
                // The lambda captures a per-iteration copy of the page number rather than the
                // counter that is incremented below.
                var internalPageNumber = internalNumber;
                var urls = DatabaseSession.Query((conn, t) =>
                {
                    string pageSql = string.Empty;

                    if (internalPageNumber > 1)
                    {
                        pageSql = $" OFFSET {(internalPageNumber - 1) * internalP}";
                    }

                    return conn.Query<BrokenUrl>("SELECT u.Url, u.UrlHash, u.HttpStatus, u.UrlSource \r\n                                        FROM UrlResource u\r\n" +
                                                    "                                        WHERE u.UrlType IN (0, 2) AND u.CrawlSource = 0 AND u.CrawlStatus BETWEEN 3 AND 6 AND u.UrlSource = 1 LIMIT 500" + pageSql, null);
                });

                if (!urls.HasItems())
                {
                    break;
                }
                internalNumber++;

                foreach (var url in urls)
                {
                    // One query per broken URL, bound by its hash.
                    var links = DatabaseSession.Query((conn, t) => conn.Query<LinkWithParent>(sql, new { url.UrlHash }));

                    // A URL without links writes nothing and is not counted in rows.
                    if (!links.HasItems())
                    {
                        continue;
                    }

                    foreach (var link in links)
                    {
                        WriteValue(writer, link.ReferringUrl, null, false);
                        WriteValue(writer, url.Url, null, false);
                        WriteValue(writer, link.IsInternal, "No");
                        WriteValue(writer, url.HttpStatus);
                        WriteValue(writer, url.UrlSource);
                        WriteValue(writer, link.AnchorText);
                        WriteValue(writer, link.IsNofollow, "No");
                        WriteValue(writer, link.IsImage, "No");
                        WriteValue(writer, link.IsJavaScript.ToString());
                        WriteValue(writer, link.Location.ToString(), "Content");
                        WriteValue(writer, link.HasLinkEquity, "No");
                        // The parent and link hashes fill the Node Ref From and Node Ref To
                        // columns.
                        WriteValue(writer, link.ParentUrlHash);
                        WriteValue(writer, link.UrlHash);
                        StartNewRow(writer);
                    }

                    // Counts URLs written, not CSV lines, to match how count was taken.
                    rows++;

                    var progress = 0m;
                    // Progress stays at 0 for the first two URLs. After that, for example, 50 of
                    // 200 gives 25. Values of 98 or more are not sent, so the last updates are
                    // left out, and nothing is sent when Update is null.
                    if (rows > 2)
                    {
                        progress = ((decimal)rows / count) * 100;
                    }

                    if (progress < 98)
                    {
                        this.Update?.Invoke((int)Math.Round(progress, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Dapper maps each row of the paging query to this type by column name. UrlHash is
        /// serialised to JSON as a string through the converter.
        /// </summary>
        public class BrokenUrl
        {
            public string Url { get; set; }

            [JsonConverter(typeof(LongToStringConverter))]
            public long UrlHash { get; set; }

            public int HttpStatus { get; set; }

            public UriSource UrlSource { get; set; }
        }
    }
}
