/*
 * Builds a CSV of a crawl's internal links, with one row per link giving the referring URL, the
 * destination, the anchor text, several flags and the two node hashes. Output goes only to a
 * string or a stream. Both paths run WriteData, which reports a step and a message and then writes
 * rows read from the process database in keyset pages of 25000. Progress is reported as a
 * percentage of the crawl's internal-link count.
 */
using System;
using System.IO;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class InternalLinksExport : CsvExportBase, ICustomHintExporter
    {
		private readonly Hint _hint;

        public InternalLinksExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
        {
			_hint = hint;
        }

        /// <summary>
        /// Returns no file path: this export produces output only through ExportToString and
        /// ExportToStream.
        /// </summary>
        public override string Export() => null; 

        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Any exception is passed on to the caller.
        /// </summary>
        public void WriteData(TextWriter writer)
        {
            try
            {
				// The hint title is HTML-decoded so that entities show as plain characters in the
				// progress message.
				var name = System.Web.HttpUtility.HtmlDecode(_hint.Title);

                IncrementStep();

                SendMessage("Building " + name + " Export");

                AddLinkData(writer);
            }
            catch
            {
                throw;
            }
        }

        private void AddLinkData(TextWriter writer)
        {
            // A result of 0 counts as "no links". The output is then a single message cell with no
            // header row.
            var hasItemsResult = DatabaseSession.Query(
                (connection, transaction) => connection.ExecuteScalar<int>("SELECT MAX(rowid) FROM Link ORDER BY Id DESC LIMIT 1"));
            if (hasItemsResult == 0)
            {
                WriteString(writer, "No links available");
                return;
            }

			// The crawl's stored internal-link total is the denominator for progress, not the
			// number of rows the queries return.
			var linkCount = WebsiteAuditCrawl.HintStatistics.InternalLinks;

            // Header cells, in the same order as the values written for each row below.
            WriteString(writer, "Linking URL");
            WriteString(writer, "Destination URL");
            WriteString(writer, "Anchor Text");
            WriteString(writer, "Non-Descriptive Text");
            WriteString(writer, "Location");
            WriteString(writer, "Nofollow");
            WriteString(writer, "Image");
            WriteString(writer, "JavaScript");
            WriteString(writer, "Has URL Rank");
            WriteString(writer, "Node Ref From");
            WriteString(writer, "Node Ref To");
            StartNewRow(writer);

            var currentCount = 0;

            // Both queries read rows with rowid above @LastRowId, in rowid order, up to @PageSize
            // rows, and return that rowid as RowId. The pager uses RowId as the key that resumes
            // the next page, so a page never re-reads an earlier row.
            var pages = RowIdKeysetPager.Pages(
                (lastRowId, pageSize) => DatabaseSession.Query(
                    (connection, transaction) =>
                    {
						string query;
                        // In compressed mode, rows come from UrlResourceLink matched to Link by
                        // HtmlNodeUrlTextHash, and links that point to their own parent are
                        // dropped. The referring URL is looked up as any Link whose HrefHash
                        // equals the parent hash, and GROUP BY keeps one row per UrlResourceLink
                        // rowid.
                        if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                        {
                            query = @"SELECT UrlResourceLink.rowid AS RowId, l.Href as Url, (SELECT Href FROM Link WHERE LINK.HrefHash = UrlResourceLink.ParentUrlHash LIMIT 1) as ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity, l.NonDescriptiveText, l.HtmlNodeUrlTextHash, l.IsJavaScript
                                FROM Link l
                                INNER JOIN UrlResourceLink ON UrlResourceLink.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash
                                WHERE UrlResourceLink.rowid > @LastRowId AND l.IsInternal = 1
                                GROUP BY UrlResourceLink.rowid
                                ORDER BY UrlResourceLink.rowid
                                LIMIT @PageSize";
                        }
                        else
                        {
                            // Otherwise, each internal Link row is read directly, with its own
                            // ReferringUrl. The left join keeps links that have no matching
                            // UrlResource.
                            query = @"SELECT l.rowid AS RowId, u.Url, u.HttpStatus, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity, l.NonDescriptiveText, l.HtmlNodeHash, l.IsJavaScript
                                FROM Link l
                                LEFT JOIN UrlResource u on l.HrefHash = u.UrlHash
                                WHERE l.rowid > @LastRowId AND l.IsInternal = 1
                                ORDER BY l.rowid
                                LIMIT @PageSize";
						}
						// Each page is materialised as a list inside the session query before it
						// is written.
						return connection.Query<LinkWithParent>(
                            query,
                            new { LastRowId = lastRowId, PageSize = pageSize },
                            transaction).AsList();
                    }),
                link => link.RowId,
                25000);

            foreach (var page in pages)
            {
                foreach (var pageLink in page)
                {
                    WriteValue(writer, pageLink.ReferringUrl, null, false, false);
                    WriteValue(writer, pageLink.Url, null, false, false);
                    WriteValue(writer, pageLink.AnchorText);
                    WriteValue(writer, pageLink.NonDescriptiveText, "No");
                    WriteValue(writer, pageLink.Location.ToString(), "Content");
                    WriteValue(writer, pageLink.IsNofollow, "No");
                    WriteValue(writer, pageLink.IsImage, "No");
                    WriteValue(writer, pageLink.IsJavaScript.ToString());
                    WriteValue(writer, pageLink.HasLinkEquity, "No");
                    // The "Node Ref From" column holds the parent hash and "Node Ref To" holds the
                    // href hash.
                    WriteValue(writer, pageLink.ParentUrlHash);
                    WriteValue(writer, pageLink.HrefHash);
                    StartNewRow(writer);

                    currentCount++;

                    // Progress stays 0 for the first two rows. After that it is rows written over
                    // linkCount, for example 500 of 1000 gives 50.
                    decimal current = 0;
                    if (currentCount > 2)
                    {
                        current = (decimal)currentCount / linkCount * 100;
                    }
                    
                    // Values of 98 and above are not sent, so the progress shown stops short of
                    // complete.
                    if (current < 98)
                    {
                        Update?.Invoke((int)Math.Round(current, 0));
                    }
                }
            }
        }
    }
}
