/*
 * Writes a CSV of the links that point at URL resources matching one fixed filter, which the
 * empty-case message calls broken links. It counts the matching resources and writes a 13-column
 * header. It then pages through those resources 500 at a time and, for each one, queries the Link
 * rows whose HrefHash equals its UrlHash, writing one row per grouped link. Progress goes out
 * through Update as a share of the counted resources. Only ExportToString and ExportToStream
 * produce output, since Export returns null.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Projects;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Web;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class IncomingLinkExport : CsvExportBase, ICustomHintExporter
    {
        /// <summary>
        /// Used only for its title in the progress message.
        /// </summary>
        private readonly Hint _hint;

        public IncomingLinkExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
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
        /// Dapper maps the columns of the paged UrlResource query onto these properties by name;
        /// UrlHash then becomes the parameter of the link query.
        /// </summary>
        public class BrokenUrl
        {
            public string Url { get; set; }
            [JsonConverter(typeof(LongToStringConverter))]
            public long UrlHash { get; set; }
            public int HttpStatus { get; set; }
            public UriSource UrlSource { get; set; }
        }

        public void WriteData(TextWriter writer)
        {
            try
            {
                // The hint title is HTML-decoded before it appears in the progress message.
                var title = HttpUtility.HtmlDecode(_hint.Title);
                IncrementStep();
                SendMessage($"Building {title} Export");

                AddBrokenLinkData(writer);
                
            }
            catch
            {
                throw;
            }

            return;
        }


        private void AddBrokenLinkData(TextWriter writer)
        {
            // get count
            var linkCount = DatabaseSession.Query((connection, transaction) => connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (0, 2) AND CrawlSource = 0 AND CrawlStatus BETWEEN 3 AND 6 AND UrlSource = 1"));
            // The count uses the same WHERE filter as the paged query below and is the denominator
            // for progress; zero writes one message cell and no header.
            if (linkCount == 0)
            {
                WriteString(writer, "No broken links available", true);
                return;
            }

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


            var rowCount = 0;
            // Must stay equal to the literal LIMIT 500 in the paged query, because offsets are
            // computed from it.
            var pageSize = 500;
            var currentPage = 1;

            var sql = string.Empty;

            // With compressed link analysis, links are grouped by HtmlNodeUrlTextHash and joined
            // to UrlResourceLink rows for the same HrefHash whose parent hash differs; otherwise
            // they are grouped by HtmlNodeHash. In both cases Links holds the group count.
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

            while (true)
            {
                // page copies currentPage so the lambda builds its OFFSET from this iteration's
                // value: page 1 has no OFFSET, and page 3 gives OFFSET 1000.
                var page = currentPage;

                var urls = DatabaseSession.Query((connection, transaction) =>
                {
                    var offset = string.Empty;
                    if (page > 1)
                    {
                        offset = $" OFFSET {(page - 1) * pageSize}";
                    }

                    return connection.Query<BrokenUrl>(
                        $@"SELECT u.Url, u.UrlHash, u.HttpStatus, u.UrlSource
                                        FROM UrlResource u
                                        WHERE u.UrlType IN (0, 2) AND u.CrawlSource = 0 AND u.CrawlStatus BETWEEN 3 AND 6 AND u.UrlSource = 1 LIMIT 500{offset}");
                });

                // The loop ends on the first empty page.
                if (!urls.HasItems())
                    break;

                currentPage++;

                foreach (var url in urls)
                {
                    var directLinks = DatabaseSession.Query((connection, transaction) =>
                        connection.Query<LinkWithParent>(sql, new { UrlHash = url.UrlHash }));

                    if (directLinks.HasItems())
                    {
                        foreach (var link in directLinks)
                        {
                            // These 13 values must stay in the header's order; "Node Ref From" is
                            // the link's ParentUrlHash and "Node Ref To" is its UrlHash.
                            WriteValue(writer, link.ReferringUrl, null, false, false);
                            WriteValue(writer, url.Url, null, false, false);
                            WriteValue(writer, link.IsInternal, "No", true, false);
                            WriteValue(writer, url.HttpStatus, null, true, false);
                            WriteValue(writer, url.UrlSource, null, true, false);
                            WriteValue(writer, link.AnchorText, null, true, false);
                            WriteValue(writer, link.IsNofollow, "No", true, false);
                            WriteValue(writer, link.IsImage, "No", true, false);
                            WriteValue(writer, link.IsJavaScript.ToString(), null, true, false);
                            WriteValue(writer, link.Location.ToString(), "Content", true, false);
                            WriteValue(writer, link.HasLinkEquity, "No", true, false);
                            WriteValue(writer, link.ParentUrlHash, null, true, false);
                            WriteValue(writer, link.UrlHash, null, true, false);
                            StartNewRow(writer);

                        }
                        // rowCount goes up once per destination URL that had links, not once per
                        // row written. For example, rowCount 50 with linkCount 200 gives 25. While
                        // rowCount is 2 or less, the update sends 0, and from 98 upward no update
                        // is sent.
                        decimal percentComplete = 0;
                        if (rowCount > 2)
                        {
                            percentComplete = (decimal)rowCount / (decimal)linkCount * 100;
                        }
                        if (percentComplete < 98)
                            Update?.Invoke((int)Math.Round(percentComplete, 0));

                        rowCount++;
                    }


                }
            }
        }
        
    }
}
