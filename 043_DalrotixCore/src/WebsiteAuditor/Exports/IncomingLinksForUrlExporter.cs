/*
 * Builds a workbook listing the pages that link to one URL, identified by its hash, within a
 * crawl. Generate picks a temp path and calls Export, which sends progress, runs AddLinksSheet and
 * saves. AddLinksSheet reads matching Link rows in rowid windows of 10,000 and writes one row per
 * result. It starts a new sheet with fresh headers once the row index reaches MaximumRowCount.
 * Cancellation is checked before each window is read.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class IncomingLinksForUrlExporter : HintsExporter
    {
        private readonly long _websiteAuditCrawlId;
        /// <summary>
        /// Hash of the target URL; every query filters on it, as Link.HrefHash or
        /// UrlResource.UrlHash.
        /// </summary>
        private readonly long _urlHash;

        public IncomingLinksForUrlExporter(
            long urlHash,
            ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            _urlHash = urlHash;
            _websiteAuditCrawlId = websiteAuditCrawl.Id;
        }

        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // No existence check is made, so each call runs a full export.
            var filePath = GenerateTempFilePath(websiteAuditCrawl, "internal-url-links");
            return Export(filePath);
        }

        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                // Each of the first four progress steps is followed by a blocking one-second wait
                // on the current thread, so about four seconds pass before any data is read.
                SendMessage("Building Internal Links Export", 1, 100);
                Task.Delay(1000).Wait();
                SendMessage("Building Internal Links Export", 2, 100);
                Task.Delay(1000).Wait();
                SendMessage("Building Internal Links Export", 3, 100);
                Task.Delay(1000).Wait();
                SendMessage("Building Internal Links Export", 4, 100);
                Task.Delay(1000).Wait();

                try
                {
                    AddLinksSheet(SendMessage);

                    SendMessage("Saving Internal Links Export", 99, 100);
                    Save(fileSavePath);

                    SendMessage("Completed Internal Links Export", 100, 100);
                }
                catch (Exception ex)
                {

                    // The exception is logged but not rethrown, so Export returns fileSavePath
                    // whether or not Save was reached.
                    Logger.Error(ex, "Failed to generate incoming links export {WebsiteAuditCrawlId}",
                        _websiteAuditCrawlId);
                }
            });

            return fileSavePath;
        }

        private void AddLinksSheet(Action<string, int, int> updateMessage)
        {
            updateMessage?.Invoke("Starting Export", 1, 100);

            updateMessage?.Invoke("Starting Export", 1, 100);

            var maxRowId = ProcessDatabaseSession.Query(
                (connection, transaction) => connection.ExecuteScalar<int>(
                    "SELECT MAX(rowid) FROM Link WHERE HrefHash = @UrlHash",
                    new { @UrlHash = _urlHash }));

            // When no positive rowid is found, no sheet is added and only the final progress
            // message is sent.
            if (maxRowId > 0)
            {
                // This count becomes the progress total for the per-link messages.
                var totalCount = ProcessDatabaseSession.Query(
                    (connection, transaction) => connection.ExecuteScalar<int>(
                        "SELECT COUNT(rowid) FROM Link WHERE HrefHash = @UrlHash",
                        new { @UrlHash = _urlHash }));

                updateMessage?.Invoke("Starting Export", 1, 100);

                updateMessage?.Invoke("Adding Columns", 1, 100);

                // The target URL is looked up once and written into column 1 of every row.
                var sourceUrl = ProcessDatabaseSession.Query(
                    (connection, transaction) => connection.Query<string>(
                            "SELECT Url FROM UrlResource WHERE UrlHash = @UrlHash",
                            new { @UrlHash = _urlHash })
                        .FirstOrDefault());

                AddSheet("Internal Linking URLs");

                // Windows cover rowids [from, to); for example, the first is 1 to 9999, then 10000
                // to 19999, and so on.
                var chunk = 10000;
                // Row 1 holds the headers written by AddSheet, so data starts at row 2.
                var row = 2;
                var sheetNumber = 1;

                var from = 1;
                var to = chunk;
                // The progress counter runs across all sheets and is incremented before each
                // report, so the first link reports 3.
                var i = 2;

                while (true)
                {
                    if (HasCancellationBeenRequested())
                    {
                        break;
                    }

                    var from1 = from;
                    var to1 = to;

                    // The window bounds come from local copies of from and to. GROUP BY
                    // UrlResource.Id keeps one row per linking page within a window.
                    var links = ProcessDatabaseSession.Query(
                        (connection, transaction) => connection.Query<IncomingLink>(
                            $@"SELECT UrlResource.Id, UrlResource.Url as Href, LinkText.Text,
                                                                Link.IsNofollow, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsImage , Link.Location , Link.IsJavaScript
                                                                FROM Link
                                                                LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.ParentUrlHash
                                                                LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                                                                WHERE Link.rowid >= {from1} AND Link.rowid < {to1} AND Link.HrefHash = @UrlHash
                                                                GROUP BY UrlResource.Id",
                            new { @UrlHash = _urlHash }));

                    // The window moves forward before the empty check, so a window with no matches
                    // is still passed over.
                    from = to;
                    to = from + chunk;

                    if (!links.HasItems())
                    {
                        // An empty window ends the scan only when its upper bound has reached
                        // maxRowId. For example, with maxRowId 25000, an empty window 1 to 9999 is
                        // skipped and reading goes on at 10000.
                        if (to1 < maxRowId)
                        {
                            continue;
                        }

                        break;
                    }

                    foreach (var link in links)
                    {
                        i++;
                        updateMessage?.Invoke("Adding Links to Export", i, totalCount);
                        AddCellValue(row, 1, sourceUrl);
                        AddCellValue(row, 2, link.Href);
                        AddCellValue(row, 3,
                            string.IsNullOrEmpty(link.AnchorText) ? "Empty" : link.AnchorText);
                        AddCellValue(row, 4, link.IsImage.ToYesOrNoString());
                        AddCellValue(row, 5,
                            (link.Location.HasValue && link.Location == LinkLocation.Content).ToYesOrNoString());
                        AddCellValue(row, 6, link.IsRelNofollow.ToYesOrNoString());
                        AddCellValue(row, 7, link.IsRobotsNofollow.ToYesOrNoString());
                        row++;
                    }

                    // The rollover check runs only after a whole window is written, so a sheet can
                    // pass MaximumRowCount by up to one window's rows.
                    if (row < MaximumRowCount)
                    {
                        continue;
                    }

                    updateMessage?.Invoke("Adding New Sheet", i, totalCount);
                    sheetNumber++;
                    AddSheet($"Internal Linking URLs {sheetNumber}");
                    // The next sheet is named with the incremented number, for example "Internal
                    // Linking URLs 2", and filling restarts below its headers.
                    row = 2;
                }
            }

            updateMessage?.Invoke("Finishing Building Export", 99, 100);
        }

        /// <summary>
        /// Adds a worksheet whose seven headers match the seven columns written for each link in
        /// AddLinksSheet.
        /// </summary>
        private void AddSheet(string sheetName)
        {
            AddNewWorkSheet(sheetName);

            AddColumnHeader("URL", 1);
            AddColumnHeader("Link URL", 2);
            AddColumnHeader("Anchor Text", 3);
            AddColumnHeader("Image", 4);
            AddColumnHeader("In Content", 5);
            AddColumnHeader("Rel Nofollow", 6);
            AddColumnHeader("Robots Nofollow", 7);
        }
    }
}
