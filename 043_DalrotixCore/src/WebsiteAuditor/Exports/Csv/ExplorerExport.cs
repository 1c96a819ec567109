/*
 * Exports the rows of a report query over crawled URL resources as CSV, into a file, a string or a
 * stream. Export builds a file name from the settings and runs WriteDataBuffered only when no file
 * exists at that path. WriteDataBuffered writes through repeated WriteFile calls on that path,
 * while ExportToString and ExportToStream pass WriteData to the base-class helpers. Both writers
 * run a one-row query to get the total, columns and headers, write a header row, then page through
 * results 10000 rows at a time. Each source row becomes either incoming-link lines,
 * incoming-reference lines, or its column values plus optional example-link cells, and progress
 * goes out through Started, Update and Finished.
 */
using System.Globalization;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    /// <summary>
    /// Generic over the row type T, whose type name is passed to the initial one-row query; the
    /// paged queries name UrlResource instead. Both writers set CompressLinks on the shared
    /// settings object, so that change remains on the settings after an export.
    /// </summary>
    public class ExplorerExport<T> : CsvExportBase
    {
        /// <summary>
        /// Supplies the export name, hint id, filter flag, UrlsOnly flag and the
        /// ReportQuerySettings that choose the output mode for every row.
        /// </summary>
        private readonly ExporterSettings<T> _settings;

        /// <summary>
        /// The crawl and the database session go to the base class; this class only adds the
        /// exporter settings.
        /// </summary>
        public ExplorerExport(ExporterSettings<T> settings, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns the path in every case, including when a file already exists there and nothing
        /// new is written.
        /// </summary>
        public override string Export()
        {
            // Culture-invariant 14-digit timestamp with one-second resolution, so two exports that
            // build the same suffix within one second get the same path, and the second one
            // returns the existing file.
            var fileNameSuffix = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // With an empty Name the suffix is only the timestamp. With Name "Pages" and a blank
            // HintId it becomes "Pages_" plus the timestamp. A hint id together with the Filtered
            // flag gives "Pages_filtered_" plus the timestamp.
            if (_settings.Name.IsNotNullOrEmpty())
            {
                if (_settings.HintId.IsNullOrWhiteSpace())
                {
                    fileNameSuffix = $"{_settings.Name}_{fileNameSuffix}";
                }
                else if (_settings.Filtered)
                {
                    fileNameSuffix = $"{_settings.Name}_filtered_{DateTime.Now:yyyyMMddHHmmss}";
                }
                else if (_settings.ReportQuerySettings?.Predicates?.Any(p => p.Field.Contains("UrlHash")) ?? false)
                {
                    // Reached only when a hint id is set, the export is not filtered, and some
                    // predicate field contains UrlHash; a null ReportQuerySettings or Predicates
                    // list counts as no match through the null-coalescing false.
                    fileNameSuffix = $"{_settings.Name}_for_url_{DateTime.Now:yyyyMMddHHmmss}";
                }
                else if (_settings.Filtered)
                {
                    fileNameSuffix = _settings.Name;
                }
            }

            // The base class turns the crawl and the suffix into the full output path.
            var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, fileNameSuffix);

            // An existing file at the path is reused as it is and no query runs.
            if (!File.Exists(filePath))
            {
                WriteDataBuffered(filePath);
            }

            return filePath;
        }

        /// <summary>
        /// Writes the whole export in one pass into the writer that the base class supplies, then
        /// returns the collected text.
        /// </summary>
        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        /// <summary>
        /// Uses the same single-pass WriteData as ExportToString, with the base class supplying the
        /// stream and the reader over it.
        /// </summary>
        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Writes the header and every row into one TextWriter. The order of steps and the CSV
        /// layout match WriteDataBuffered, so changes to one usually need the same change in the
        /// other.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            Started?.Invoke();

            var type = typeof(T);

            {
                // The lease is disposed when this block ends. The session is also assigned to the
                // inherited DatabaseSession property.
                using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
                var databaseSession = lease.Session;
                DatabaseSession = databaseSession;

                // Page 1 with a page size of 1 is enough here: only Total, Columns, Headers and
                // Hint of this result are used.
                var query = new ReportQuery<T>(type.Name, _settings.ReportQuerySettings, 1, 1, false, _settings.UrlsOnly);
                var initialResult = databaseSession.QueryWithAttach(query);

                // An empty result writes one message line in place of the header and rows, and
                // still reports 100 and Finished.
                if (initialResult.Total == 0)
                {
                    WriteString(writer, "No data available for this export.");
                    Update?.Invoke(100);
                    Finished?.Invoke();
                    return;
                }

                var maxUrlResourceId = databaseSession
                    .Query(static (connection, _) => connection.ExecuteScalar<int>("""
                        SELECT MAX(Id) FROM UrlResource
                        """));

                // Page size for the paged queries below.
                var rowChunk = 10000;
            
                // Reports 1 and then 4 percent, with a blocking one-second wait on the calling
                // thread between them.
                Update?.Invoke(1);
                Task.Delay(1000).Wait();
                Update?.Invoke(4);

                // The header row is written before any data row, and its columns follow the same
                // mode choice as the row writing below.
                AddHeaderForReportQueryResults(_settings.ReportQuerySettings, initialResult, writer);

                // Starts at 2 because the header is the first line. It grows by one for each
                // source row that produces output and is compared with MaximumRowCount to stop. If
                // it is still 2 after the loop, no data row was written.
                long rowNumber = 2;
                var minRowId = 1;
                var maxRowId = rowChunk;
                // Grows for every result item read, including items later skipped for having no
                // links or references, so it drives progress and does not count output lines.
                var count = 2;
                // Decides whether AddIncomingLinks fills the link location column from IsContent
                // or from Location.
                var oldVersion = WebsiteAuditCrawl.IsVersionLessThan3Dot4();

                // Fetches every stored link whose target hash equals the current row's URL hash,
                // in incoming-links mode only.
                var incomingLinkSql = """
                                SELECT l.HtmlNodeHash, l.HtmlNodeUrlTextHash, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.HasLinkEquity, l.IsJavaScript
                                FROM Link l
                                WHERE l.HrefHash = @UrlHash
                                """;
                // Lists the URLs of pages that hold a Resource row pointing at the current hash,
                // joined through ParentUrlHash, in resource-references mode only.
                var incomingReferencesSql = """
                                           SELECT u.Url
                                           FROM UrlResource u
                                           INNER JOIN Resource r ON r.ParentUrlHash = u.UrlHash
                                           WHERE r.UrlHash = @UrlHash
                                           """;

                // Case-insensitive substring match, so any column whose name contains
                // SitemapUrlHash causes the sitemap lookup table to be loaded.
                var containsSitemapUrlHash =
                    initialResult.Columns.Any(c => c.IndexOf("SitemapUrlHash", StringComparison.OrdinalIgnoreCase) > -1);
            
                // Maps sitemap URL hash to sitemap URL. The first URL seen for a hash is kept and
                // later duplicates are skipped, which also keeps Add from throwing.
                var xmlSitemaps = new Dictionary<long, string>();
                if (containsSitemapUrlHash)
                {
                    foreach (var xmlSitemap in databaseSession.Query(new FetchXmlSitemapUrlsQuery()))
                    {
                        if (!xmlSitemaps.ContainsKey(xmlSitemap.SitemapUrlHash))
                        {
                            xmlSitemaps.Add(xmlSitemap.SitemapUrlHash, xmlSitemap.SitemapUrl);
                        }
                    }
                }

                // Copies the crawl's compressed-link setting onto the shared query settings before
                // the paged queries read it.
                _settings.ReportQuerySettings.CompressLinks = WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis;

                // One-based page index, advanced once per fetched page.
                var page = 1;
                do
                {
                    // Fetches the next page of up to rowChunk rows using the same settings,
                    // filters and UrlsOnly flag as the initial query.
                    var results = databaseSession.QueryWithAttach(new ReportQuery<T>("UrlResource", _settings.ReportQuerySettings, page, rowChunk, false, _settings.UrlsOnly, true));
                    minRowId = maxRowId;
                    maxRowId = minRowId + rowChunk;

                    // An empty page ends paging, which is the normal exit when the data holds
                    // fewer rows than MaximumRowCount.
                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    foreach (var t in results.Items)
                    {
                        count++;
                        // An item that is not a dictionary stops the rest of this page; the outer
                        // loop then asks for the next page.
                        if (t is not IDictionary<string, object> item)
                        {
                            break;
                        }

                        // Get Url for each row
                        var url = item["Url"].ToString();
                        // A UrlHash column is preferred and resolved by ResolveUrlHash. Without it
                        // the hash is computed from the URL text, and a null URL gives 0.
                        var urlHash = item.TryGetValue("UrlHash", out var rawUrlHash)
                            ? ResolveUrlHash(rawUrlHash, url)
                            : (url is null ? 0L : UriHelper.UriHash(url));

                        List<LinkWithParent>? links = null;
                        List<UrlResource>? references = null;

                        // The modes are checked in a fixed order: incoming links first, then
                        // resource references, and otherwise all column values.
                        if (_settings.ReportQuerySettings.ShowIncomingLinks)
                        {
                            links = databaseSession.Query((connection, _) => connection
                                .Query<LinkWithParent>(incomingLinkSql, new { UrlHash = urlHash }).AsList());
                            
                            // A URL with no incoming links produces no line at all and does not
                            // advance rowNumber.
                            if (!links.HasItems())
                            {
                                continue;
                            }

                            // Only the URL cell is written here; AddIncomingLinks writes the
                            // remaining cells and ends each line.
                            WriteValue(writer, url, null, false);

                        }
                        else if (_settings.ReportQuerySettings.ShowResourceReferences)
                        {
                            references = databaseSession.Query((connection, _) => connection
                                .Query<UrlResource>(incomingReferencesSql, new { UrlHash = urlHash }).AsList());
                            
                            if (!references.HasItems())
                            {
                                // A resource with no referencing pages is skipped in the same way,
                                // without output or a rowNumber increment.
                                continue;
                            }

                            WriteValue(writer, url, null, false);

                        }
                        else
                        {

                            // Writes the values in the dictionary's key order, skipping Id,
                            // RowNumber and UrlHash. That order has to line up with the header
                            // cells written from Headers.
                            foreach (var key in item.Keys)
                            {
                                if (string.Equals(key, "Id", StringComparison.Ordinal)
                                    || string.Equals(key, "RowNumber", StringComparison.Ordinal)
                                    || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                var value = item[key];
                                var allowEntityReferences = true;
                                // Url and ParentUrl are written with entity references disabled.
                                // The Url value also refreshes url, which the example-link step
                                // then uses.
                                if (string.Equals(key, "Url", StringComparison.Ordinal))
                                {
                                    url = value.ToString();
                                    allowEntityReferences = false;
                                }

                                if (string.Equals(key, "ParentUrl", StringComparison.Ordinal))
                                {
                                    allowEntityReferences = false;
                                }

                                // A parseable SitemapUrlHash is replaced by its sitemap URL with
                                // quotes and angle brackets turned into entities, or by "--" when
                                // the hash is unknown. For example, a row hash of 42 present in
                                // the table prints that sitemap's URL, and 43 absent from it
                                // prints "--". An unparseable value is written unchanged.
                                if (string.Equals(key, "SitemapUrlHash", StringComparison.Ordinal) && value is not null
                                    && long.TryParse(value?.ToString(),
                                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var smUrlHash))
                                {
                                    if (xmlSitemaps.TryGetValue(smUrlHash, out var smUrl))
                                    {
                                        value = smUrl.ToString()
                                            .Replace("\"", "&#34;")
                                            .Replace("<", "&lt;")
                                            .Replace(">", "&gt;");
                                    }
                                    else
                                    {
                                        value = "--";
                                    }
                                }

                                WriteValue(writer, value, null, allowEntityReferences);

                            }
                        }

                        // Finishes the row according to the mode. Incoming links and references
                        // write and end their own lines, example links add cells to the current
                        // line, and otherwise the line is simply ended.
                        if (_settings.ReportQuerySettings.ShowIncomingLinks)
                        {
                            // links is non-null here, because in this mode the branch above either
                            // assigned it or skipped the row with continue.
                            AddIncomingLinks(databaseSession, writer, links!, url!, urlHash, oldVersion);
                        }
                        else if (_settings.ReportQuerySettings.ShowResourceReferences)
                        {
                            AddIncomingReferences(writer, references!, url!, urlHash);
                        }
                        else if (_settings.ReportQuerySettings.ShowExampleLinks)
                        {
                            // The header reserves five groups of URL, Text, Nofollow, Location and
                            // Image columns for the cells this call adds.
                            AddExampleLinkingUrls(writer, urlHash);
                        }
                        else
                        {
                            StartNewRow(writer);
                        }

                        // Counts source rows, not CSV lines: a URL with three incoming links adds
                        // three lines but raises rowNumber by one, so MaximumRowCount limits URLs
                        // in that mode.
                        rowNumber++;

                        // For example, with Total 1000 and count 502 the percent is 50.2, which
                        // rounds to 50.
                        var percent = 0M;
                        if (count > 2)
                        {
                            percent = (decimal)count / initialResult.Total * 100;
                        }

                        // Values of 98 or more are not sent, so the final 100 comes only from the
                        // call after the loop.
                        if (percent < 98)
                        {
                            Update?.Invoke((int)Math.Round(percent, 0));
                        }

                        // Handle our max number of links
                        if (rowNumber == MaximumRowCount)
                        {
                            // This break only leaves the foreach. The do-while condition then sees
                            // rowNumber equal to the limit and ends paging.
                            break;
                        }
                    }

                    page++;
                } while (rowNumber != MaximumRowCount);

                // Still 2 means that no data row was written, for example because every URL had no
                // links, so a message follows the header.
                if (rowNumber == 2)
                {
                    WriteValue(writer, "No links available for these URLs");
                }

                // Completion is always reported once the loop ends, whatever the last intermediate
                // percent was.
                Update?.Invoke(100);
                Finished?.Invoke();
            }
        }

        /// <summary>
        /// Follows the same flow as WriteData but writes to filePath through several WriteFile
        /// calls: one for the header, one per fetched page, and one for the no-rows message.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            Started?.Invoke();

            var type = typeof(T);

            {
                // The leased session stays open across all pages and is released when this block
                // ends.
                using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
                var databaseSession = lease.Session;
                DatabaseSession = databaseSession;

                var query = new ReportQuery<T>(type.Name, _settings.ReportQuerySettings, 1, 1, false, _settings.UrlsOnly);
                var initialResult = databaseSession.QueryWithAttach(query);

                if (initialResult.Total == 0)
                {
                    // Total zero writes only the message into the file, with no header row.
                    WriteFile(filePath, writer =>
                    {
                        WriteString(writer, "No data available for this export.");
                    });
                    Update?.Invoke(100);
                    Finished?.Invoke();
                    return;
                }

                var maxUrlResourceId = databaseSession
                    .Query(static (connection, _) => connection.ExecuteScalar<int>("""
                        SELECT MAX(Id) FROM UrlResource
                        """));

                var rowChunk = 10000;
            
                Update?.Invoke(1);
                Task.Delay(1000).Wait();
                Update?.Invoke(4);

                // The header gets its own WriteFile call before any page is fetched.
                WriteFile(filePath, writer =>
                {
                    AddHeaderForReportQueryResults(_settings.ReportQuerySettings, initialResult, writer);
                });

                long rowNumber = 2;
                var minRowId = 1;
                var maxRowId = rowChunk;
                var count = 2;
                // Chooses between IsContent and Location for the link location column, as in
                // WriteData.
                var oldVersion = WebsiteAuditCrawl.IsVersionLessThan3Dot4();

                var incomingLinkSql = """
                                SELECT l.HtmlNodeHash, l.HtmlNodeUrlTextHash, l.ReferringUrl, l.AnchorText, l.HrefHash, l.ParentUrlHash, l.IsNofollow, l.IsImage, l.Location, l.IsInternal, l.HasLinkEquity, l.IsJavaScript
                                FROM Link l
                                WHERE l.HrefHash = @UrlHash
                                """;
                var incomingReferencesSql = """
                                           SELECT u.Url
                                           FROM UrlResource u
                                           INNER JOIN Resource r ON r.ParentUrlHash = u.UrlHash
                                           WHERE r.UrlHash = @UrlHash
                                           """;

                var containsSitemapUrlHash =
                    initialResult.Columns.Any(c => c.IndexOf("SitemapUrlHash", StringComparison.OrdinalIgnoreCase) > -1);
            
                var xmlSitemaps = new Dictionary<long, string>();
                if (containsSitemapUrlHash)
                {
                    foreach (var xmlSitemap in databaseSession.Query(new FetchXmlSitemapUrlsQuery()))
                    {
                        if (!xmlSitemaps.ContainsKey(xmlSitemap.SitemapUrlHash))
                        {
                            xmlSitemaps.Add(xmlSitemap.SitemapUrlHash, xmlSitemap.SitemapUrl);
                        }
                    }
                }

                // Set after the initial query, so only the paged queries see the crawl's
                // compressed-link setting.
                _settings.ReportQuerySettings.CompressLinks = WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis;

                var page = 1;
                // Ends either on an empty page or when rowNumber reaches MaximumRowCount after a
                // page has been written.
                while (true)
                {
                    var results = databaseSession.QueryWithAttach(new ReportQuery<T>("UrlResource", _settings.ReportQuerySettings, page, rowChunk, false, _settings.UrlsOnly, true));
                    minRowId = maxRowId;
                    maxRowId = minRowId + rowChunk;

                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    // Each page is written inside its own WriteFile callback, which captures
                    // results, the counters and the lookup table.
                    WriteFile(filePath, writer =>
                    {
                        foreach (var t in results.Items)
                        {
                            count++;
                            if (t is not IDictionary<string, object> item)
                            {
                                // Leaves only the remaining items of this page; paging continues
                                // afterwards.
                                break;
                            }

                            // Get Url for each row
                            var url = item["Url"].ToString();
                            // Same hash choice as in WriteData: the UrlHash column if present,
                            // otherwise a hash of the URL, or 0 for a null URL.
                            var urlHash = item.TryGetValue("UrlHash", out var rawUrlHash)
                                ? ResolveUrlHash(rawUrlHash, url)
                                : (url is null ? 0L : UriHelper.UriHash(url));

                            List<LinkWithParent>? links = null;
                            List<UrlResource>? references = null;

                            if (_settings.ReportQuerySettings.ShowIncomingLinks)
                            {
                                links = databaseSession.Query((connection, _) => connection
                                    .Query<LinkWithParent>(incomingLinkSql, new { UrlHash = urlHash }).AsList());

                                // URLs without incoming links are skipped and leave rowNumber
                                // unchanged.
                                if (!links.HasItems())
                                {
                                    continue;
                                }

                                WriteValue(writer, url, null, false);

                            }
                            else if (_settings.ReportQuerySettings.ShowResourceReferences)
                            {
                                references = databaseSession.Query((connection, _) => connection
                                    .Query<UrlResource>(incomingReferencesSql, new { UrlHash = urlHash }).AsList());

                                if (!references.HasItems())
                                {
                                    continue;
                                }

                                WriteValue(writer, url, null, false);

                            }
                            else
                            {
                                // Column values are written in key order without Id, RowNumber and
                                // UrlHash, matching the unbuffered path.
                                foreach (var key in item.Keys)
                                {
                                    if (string.Equals(key, "Id", StringComparison.Ordinal)
                                        || string.Equals(key, "RowNumber", StringComparison.Ordinal)
                                        || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                                    {
                                        continue;
                                    }

                                    var value = item[key];
                                    var allowEntityReferences = true;
                                    if (string.Equals(key, "Url", StringComparison.Ordinal))
                                    {
                                        url = value.ToString();
                                        allowEntityReferences = false;
                                    }

                                    if (string.Equals(key, "ParentUrl", StringComparison.Ordinal))
                                    {
                                        allowEntityReferences = false;
                                    }

                                    // Sitemap hashes are swapped for escaped sitemap URLs or "--",
                                    // as in WriteData.
                                    if (string.Equals(key, "SitemapUrlHash", StringComparison.Ordinal) && value is not null
                                        && long.TryParse(value?.ToString(),
                                            NumberStyles.Integer, CultureInfo.InvariantCulture, out var smUrlHash))
                                    {
                                        if (xmlSitemaps.TryGetValue(smUrlHash, out var smUrl))
                                        {
                                            value = smUrl.ToString()
                                                .Replace("\"", "&#34;")
                                                .Replace("<", "&lt;")
                                                .Replace(">", "&gt;");
                                        }
                                        else
                                        {
                                            value = "--";
                                        }
                                    }

                                    WriteValue(writer, value, null, allowEntityReferences);

                                }
                            }

                            // Ends or extends the row by mode, exactly as in WriteData.
                            if (_settings.ReportQuerySettings.ShowIncomingLinks)
                            {
                                AddIncomingLinks(databaseSession, writer, links!, url!, urlHash, oldVersion);
                            }
                            else if (_settings.ReportQuerySettings.ShowResourceReferences)
                            {
                                AddIncomingReferences(writer, references!, url!, urlHash);
                            }
                            else if (_settings.ReportQuerySettings.ShowExampleLinks)
                            {
                                AddExampleLinkingUrls(writer, urlHash);
                            }
                            else
                            {
                                StartNewRow(writer);
                            }

                            rowNumber++;

                            // Handle our max number of links
                            if (rowNumber == MaximumRowCount)
                            {
                                // Leaves only this page's loop inside the callback; the check
                                // after WriteFile stops paging.
                                break;
                            }
                        }
                    });

                    // Progress is computed once per page here, not once per row. For example, with
                    // Total 25000 the first full page leaves count at 10002, which gives 40
                    // percent.
                    var percent = 0M;
                    if (count > 2)
                    {
                        percent = (decimal)count / initialResult.Total * 100;
                    }

                    if (percent < 98)
                    {
                        Update?.Invoke((int)Math.Round(percent, 0));
                    }

                    // Stops requesting pages once the row limit is reached inside the last
                    // callback.
                    if (rowNumber == MaximumRowCount)
                    {
                        break;
                    }

                    page++;
                }

                // No data row written, so the message is added to the file after the header.
                if (rowNumber == 2)
                {
                    WriteFile(filePath, writer =>
                    {
                        WriteValue(writer, "No links available for these URLs");
                    });
                }

                Update?.Invoke(100);
                Finished?.Invoke();
            }
        }

        /// <summary>
        /// Writes one CSV line per incoming link. The caller has already written the URL cell of
        /// the first line, so only later lines repeat it. With three links, the caller's URL and
        /// two repeats start three lines. Each link also runs a COUNT query, so N links cost N
        /// extra queries.
        /// </summary>
        internal void AddIncomingLinks(IProcessDatabaseSession databaseSession, TextWriter writer, List<LinkWithParent> links, string url, long urlHash, bool oldVersion)
        {
            for (var i = 0; i < links.Count; i++)
            {
                var link = links[i];

                // Handle the first link, for whom we've already output the URL
                if (i > 0)
                {
                    WriteValue(writer, url);
                }

                var linkingUrlHash = link.HtmlNodeUrlTextHash;
                // Counts all links to this URL that share the current link's HtmlNodeUrlTextHash,
                // which feeds the Total Links by Link Path column; links with equal hashes get
                // equal counts.
                var linkCount = databaseSession.Query((connection, transaction) => connection.ExecuteScalar<int>("""
                    SELECT COUNT(0) FROM Link l WHERE l.HrefHash = @UrlHash AND l.HtmlNodeUrlTextHash = @HtmlNodeUrlTextHash
                    """, new { UrlHash = urlHash, HtmlNodeUrlTextHash = linkingUrlHash }, transaction));
                // The referring URL is written with entity references disabled, like the other URL
                // cells.
                WriteValue(writer, link.ReferringUrl, null, false);

                // Crawls older than version 3.4 fill the location column from IsContent with "No"
                // as the second argument, and newer ones from the Location value with "Content".
                if (oldVersion)
                {
                    WriteValue(writer, link.IsContent, "No");
                }
                else
                {
                    WriteValue(writer, link.Location.ToString(), "Content");
                }

                // From here on the cell order has to match the incoming-link headers: count,
                // anchor text, nofollow, image, JavaScript, internal, has URL rank.
                WriteValue(writer, linkCount);
                WriteValue(writer, link.AnchorText);
                WriteValue(writer, link.IsNofollow, "No");
                WriteValue(writer, link.IsImage, "No");
                // IsJavaScript is written as its ToString text, unlike the other flags, which pass
                // "No" as a second argument.
                WriteValue(writer, link.IsJavaScript.ToString());
                WriteValue(writer, link.IsInternal, "No");
                WriteValue(writer, link.HasLinkEquity, "No");

                // Every link ends its own line, including the first one whose URL the caller
                // wrote.
                StartNewRow(writer);
            }
        }

        /// <summary>
        /// Writes one line per referencing page, with the resource URL cell of the first line
        /// already written by the caller.
        /// </summary>
        internal void AddIncomingReferences(TextWriter writer, List<UrlResource> references, string url, long urlHash)
        {
            for (var i = 0; i < references.Count; i++)
            {
                var reference = references[i];

                // Handle the first reference, for whom we've already output the URL
                if (i > 0)
                {
                    WriteValue(writer, url);
                }

                // Only the referencing page's URL is written, which matches the single Incoming
                // Reference URL header.
                WriteValue(writer, reference.Url, null, false);

                StartNewRow(writer);
            }
        }

        /// <summary>
        /// Writes nothing, not even a line end, when the results or their Headers are null. In the
        /// link and reference modes a single leading header replaces the report headers, because
        /// those data lines begin with only the URL cell.
        /// </summary>
        protected void AddHeaderForReportQueryResults(ReportQuerySettings<T> settings, ReportQueryResults reportQueryResults, TextWriter writer)
        {
            if (reportQueryResults?.Headers is null)
            {
                return;
            }

            if (_settings.ReportQuerySettings.ShowIncomingLinks)
            {
                WriteString(writer, "Destination URL");
            }
            else if (_settings.ReportQuerySettings.ShowResourceReferences)
            {
                WriteString(writer, "Resource URL");
            }
            else
            {
                // The AMP suffix needs both a hint whose Section is exactly "AMP" and a column
                // named exactly AmpUrl.
                var containsAmpUrl = reportQueryResults.Hint is not null && string.Equals(reportQueryResults.Hint.Section, "AMP", StringComparison.Ordinal);
                if (containsAmpUrl)
                {
                    containsAmpUrl = reportQueryResults.Columns.Any(c => string.Equals(c, "AmpUrl", StringComparison.Ordinal));
                }

                // A hint id containing "redirect" in any letter case turns on the First Parent URL
                // rename.
                var isRedirect = reportQueryResults.Hint is not null && reportQueryResults.Hint.Id.IsNotNullOrEmpty()
                                                                     && reportQueryResults.Hint.Id.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) > -1;

                foreach (var header in reportQueryResults.Headers)
                {
                    // Id and RowNumber are left out here as they are left out of the data lines.
                    if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var columnHeader = header;

                    // Only a header exactly equal to "URL" gets the AMP suffix; the checks are
                    // exclusive, so a header gets at most one change.
                    if (containsAmpUrl && string.Equals(columnHeader, "URL", StringComparison.Ordinal))
                    {
                            columnHeader += " (References AMP Page URL)";
                    }
                    else if (header.Contains("URL Rank"))
                    {
                        // Any header containing "URL Rank" is shortened to "UR".
                        columnHeader = "UR";
                    }
                    else if (isRedirect && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                    {
                        columnHeader = "Parent URL";
                    }

                    WriteString(writer, columnHeader);
                }
            }

            // Trailing headers for the extra cells each mode appends after the row's own values.
            if (_settings.ReportQuerySettings.ShowIncomingLinks)
            {
                WriteString(writer, "Example Linking URL");
                WriteString(writer, "Link Location");
                WriteString(writer, "Total Links by Link Path");
                WriteString(writer, "Anchor Text");
                WriteString(writer, "Nofollow");
                WriteString(writer, "Image");
                WriteString(writer, "JavaScript");
                WriteString(writer, "Internal");
                WriteString(writer, "Has URL Rank");
            }
            else if (_settings.ReportQuerySettings.ShowResourceReferences)
            {
                WriteString(writer, "Incoming Reference URL");
            }
            else if (_settings.ReportQuerySettings.ShowExampleLinks)
            {
                // We hard code 5 of each
                for (var i = 0; i < 5; i++)
                {
                    // For i = 0 this writes "Example Link 1 URL" through "Example Link 1 Image",
                    // so the loop adds 25 columns in total.
                    WriteString(writer, $"Example Link {i + 1} URL");
                    WriteString(writer, $"Example Link {i + 1} Text");
                    WriteString(writer, $"Example Link {i + 1} Nofollow");
                    WriteString(writer, $"Example Link {i + 1} Location");
                    WriteString(writer, $"Example Link {i + 1} Image");
                }
            }

            // Ends the header line in every case that reached past the null check.
            StartNewRow(writer);
        }

        /// <summary>
        /// A boxed long is used as it is. Any other value whose text parses as an integer is
        /// parsed, so an int 123 or the string "123" gives 123. Anything else, including null or
        /// "abc", falls back to a hash of the URL, or 0 when the URL is null.
        /// </summary>
        private static long ResolveUrlHash(object? value, string? url)
            => value switch
            {
                long l => l,
                _ when long.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => url is null ? 0L : UriHelper.UriHash(url),
            };
    }
}
