/*
 * Writes XML sitemap files for a crawled website from the URLs a report query returns, then can
 * pack them into a zip. Generate wraps GenerateFiles. GenerateFiles counts the URLs and builds the
 * depth lookups. It then names one file at a time with SetFilePath and fills it through WriteFile
 * and Generate(TextWriter), until the query runs out. Paging state lives in fields, so each file
 * resumes where the last one stopped, including rows still queued when a file hit its URL or size
 * limit. An index file is added when more than one sitemap results. The returned path is the zip
 * when zipping succeeds and the output folder otherwise.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using Rebex.IO;
using Rebex.IO.Compression;
using Serilog;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Logging;
using ILogger = Serilog.ILogger;
using Dalrotix.Common.Extensions.Collections;
namespace Dalrotix.Core.XmlSitemaps.Generate;

/// <summary>
/// Holds a process database session lease from construction until Dispose, so it should be disposed
/// after Generate returns.
/// </summary>
public class ExplorerXmlSitemapGenerator : IDisposable
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly ILogger _logger;
    private readonly ProcessDatabaseSessionLease _lease;

    /// <summary>
    /// The constructor leaves ReportQuerySettings unset. It must be assigned before Generate,
    /// because GenerateFiles sets CompressLinks on it.
    /// </summary>
    public ExplorerXmlSitemapGeneratorSettings Settings { get; set; }

    private StringBuilder _builder;
    /// <summary>
    /// URLs written to the current file. StartFile resets it, and it is compared with
    /// Settings.MaxUrlsPerSitemap to close the file.
    /// </summary>
    private int _urlsInSitemap;
    /// <summary>
    /// Set when the current file receives its first URL. It decides whether EndFile runs and
    /// whether GenerateFiles deletes the file.
    /// </summary>
    private bool _fileHasUrls;
    private bool _queryDownloads;
    /// <summary>
    /// Target of the next WriteFile call. SetFilePath sets it for each sitemap, and GenerateFiles
    /// points it at the index file before writing that.
    /// </summary>
    private string _filePath;
    /// <summary>
    /// Holds rows fetched but not yet written. It stays null until the first page is queried. The
    /// outer loop in GenerateFiles runs until no page is left to query and this queue is empty.
    /// </summary>
    private Queue<XmlSitemapUrl> _urlsToProcess;
    /// <summary>
    /// 1-based number of the next page of Interval rows to query. It carries over between files.
    /// </summary>
    private int _currentPage;
    private bool _queryDone;
    private int _totalUrls;
    private int _processedUrls;
    private List<string> _pageSiteMaps;
    private readonly List<string> _downloadsSiteMaps;
    private Dictionary<int, decimal> _prioritiesForDepths;
    private Dictionary<int, UrlChangeFrequency> _changeFreqForDepths;
    /// <summary>
    /// Estimated bytes written to the current file. It is reset per file and compared with
    /// FileSizeLimit.
    /// </summary>
    private int _fileByteCount;
    /// <summary>
    /// 50 MiB; a file is closed once its byte estimate reaches this.
    /// </summary>
    private const int FileSizeLimit = 52428800;
    /// <summary>
    /// Rows per query page. With the default limit of 50000 URLs per file, a full file takes two
    /// pages.
    /// </summary>
    private const int Interval = 25000;
    /// <summary>
    /// URLs whose encoded form is at least this long get no entry.
    /// </summary>
    private const int UrlLengthLimit = 2048;
    /// <summary>
    /// Priority for depths missing from _prioritiesForDepths. CreatePriorityDictionary replaces it
    /// with the priority of the highest configured depth.
    /// </summary>
    private decimal _defaultPriority = 0.5M;
    /// <summary>
    /// Stays null unless depth-based change frequency is configured with at least one entry.
    /// </summary>
    private UrlChangeFrequency? _defaultDepthBasedChangeFrequency;
    /// <summary>
    /// Holds None until Generate gives each run a fresh instance.
    /// </summary>
    private RepeatedEventLog _repeatedEvents = RepeatedEventLog.None;

    /// <summary>
    /// Lists page sitemaps before download sitemaps. The same list decides whether an index is
    /// built and supplies its entries, so a file removed from _pageSiteMaps is also left out of the
    /// index.
    /// </summary>
    public IReadOnlyCollection<string> Sitemaps
    {
        get
        {
            var sitemaps = new List<string>();
            if ((_pageSiteMaps?.Count ?? 0) > 0)
            {
                sitemaps.AddRange(_pageSiteMaps);
            }
            if ((_downloadsSiteMaps?.Count ?? 0) > 0)
            {
                sitemaps.AddRange(_downloadsSiteMaps);
            }

            return sitemaps;
        }
    }

    /// <summary>
    /// Acquires the database session lease that every query uses. It sets default priorities from
    /// 1.0 at depth 0 down by 0.1 per level to 0.5 at depth 5, and uses today as the fallback
    /// last-modified date.
    /// </summary>
    internal ExplorerXmlSitemapGenerator(WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _logger = logger.ForContext(GetType());

        _lease = ProcessDatabaseSessionCache.AcquireScoped(_websiteAuditCrawl, logger);

        Settings = new ExplorerXmlSitemapGeneratorSettings
        {
            CrawlSources = new List<CrawlSource> { CrawlSource.Crawler },
            UrlDepthPriorities = new List<UrlPriority>
            {
                new UrlPriority { Depth = 0, Priority = 1.0M },
                new UrlPriority { Depth = 1, Priority = 0.9M },
                new UrlPriority { Depth = 2, Priority = 0.8M },
                new UrlPriority { Depth = 3, Priority = 0.7M },
                new UrlPriority { Depth = 4, Priority = 0.6M },
                new UrlPriority { Depth = 5, Priority = 0.5M },
            },
            DefaultLastModifiedDate = DateTime.Today
        };
    }

    /// <summary>
    /// Receives message, percent, processed count and total, in that order.
    /// </summary>
    public Action<string, int, int, int> ReportProgressUpdate;
    public Action<int> ReportProgressPercent;
    public Action Started;
    public Action Finished;
    /// <summary>
    /// Also raised on cancellation and when the query finds no URLs, with a message that is not an
    /// exception.
    /// </summary>
    public Action<string> Errored;

    public void Dispose()
    {
        _lease.Dispose();
    }

    private void ReportProgress(string message, int processed, int total)
    {
        // The percent is truncated toward zero, for example 1250 of 5000 gives 25. It stays 0
        // while either count is zero, which avoids dividing by zero.
        int percent = 0;
        if (processed > 0 && total > 0)
        {
            percent = (int)((decimal)processed / total * 100);
        }

        ReportProgressUpdate?.Invoke(message, percent, processed, total);
        ReportProgressPercent?.Invoke(percent);
    }

    internal string Generate()
    {
        // A new instance per run, whose suppressed counts are logged in the finally block even if
        // generation throws.
        _repeatedEvents = new RepeatedEventLog();
        try
        {
            return GenerateFiles();
        }
        finally
        {
            _repeatedEvents.LogSuppressedCounts();
        }
    }

    // A save folder chosen by the user that can't be used is a configuration problem, not a generator defect.
    private bool IsUserFolderFailure(Exception exception)
    {
        // Only IO and access errors count, and only when a save folder was given. The same errors
        // against the temp folder are logged as errors.
        return Settings.SaveDirectoryPath.IsNotNullOrEmpty() && (exception is IOException || exception is UnauthorizedAccessException);
    }

    internal const string NoUrlsTemplate = "No urls were found to generate a sitemap for {WebsiteAuditCrawlId}";
    internal const string GenerateFailedTemplate = "Error generating XML sitemap for {WebsiteAuditCrawlId}";
    internal const string ZipFileFailedTemplate = "Error zipping {FilePath}";
    internal const string ZipFailedTemplate = "Error creating zip {FilePath}";
    internal const string QueueUrlFailedTemplate = "Error queuing {Url}";
    internal const string AddUrlFailedTemplate = "Error adding {Url}";
    private string GenerateFiles()
    {
        var sitemapDirectoryPath = string.Empty;

        try
        {
            Started?.Invoke();

            // With no save folder, files go to a temp folder under the crawl data and zipping is
            // forced, so the caller gets one file back.
            if (Settings.SaveDirectoryPath.IsNullOrEmpty())
            {
                sitemapDirectoryPath = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "temp");
                Settings.ZipFiles = true;
            }
            else
            {
                sitemapDirectoryPath = Path.Combine(Settings.SaveDirectoryPath, "sitemap");
            }

            // Wiping the folder keeps files from an earlier run out of this run's index and zip.
            DirectoryManager.DeleteAndCreateDirectory(sitemapDirectoryPath);
            ReportProgress("Starting sitemap generation", 0, 0);

            CreatePriorityDictionary();
            CreateChangeFrequencyDictionary();

            ReportProgress("Getting total urls for sitemap", 0, 0);
            Settings.ReportQuerySettings.CompressLinks = _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;

            // A page size of 1 is enough, since only Total is read here.
            var query = _lease.Session.QueryWithAttach(new ReportQuery<UrlResource>(Settings.ReportQuerySettings, 1, 1, false, true, false));
            _totalUrls = query.Total;

            _processedUrls = 0;

            ReportProgress($"Found {_totalUrls} urls for sitemap", 0, _totalUrls);

            _queryDownloads = false;
            _pageSiteMaps = new List<string>();
            _currentPage = 1;
            _queryDone = false;

            // Returning here also skips the zip step, so the caller gets the bare folder.
            if (_totalUrls <= 0)
            {
                _logger.Warning(NoUrlsTemplate, _websiteAuditCrawl.Id);

                Errored?.Invoke("No urls were found to generate a sitemap");

                return sitemapDirectoryPath;
            }

            // Do a loop so we can ensure a minimum of 25,000 urls per sitemap
            while (!_queryDone || _urlsToProcess?.Count > 0)
            {
                // Each pass creates and fills one sitemap file.
                SetFilePath(sitemapDirectoryPath);
                WriteFile(Generate);

                // A file begun after the last URL filled the one before finds only the empty page;
                // it is dropped so that no empty sitemap is listed.
                if (!_fileHasUrls && _pageSiteMaps.Count > 1)
                {
                    File.Delete(_filePath);
                    _pageSiteMaps.RemoveAt(_pageSiteMaps.Count - 1);
                }
            }

            // Only build an index file when this run actually produced more than one sitemap.
            if (Sitemaps.Count > 1)
            {
                ReportProgress("Generating sitemap index file", 100, 100);

                const string indexFileName = "sitemap_index.xml";
                // The index sits in the top folder, while SetFilePath puts each sitemap in its
                // "sitemap" subfolder.
                _filePath = Path.Combine(sitemapDirectoryPath, indexFileName);

                WriteFile(WriteIndexFile);
            }

            _builder.Clear();
            _builder = null;

            Finished?.Invoke();
        }
        catch (OperationCanceledException ex)
        {
            _logger.Information("Sitemap generation stopped for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

            // Not an error
            Errored?.Invoke(ex.Message);
        }
        catch (Exception ex)
        {
            // Generation errors do not return early, so the zip step below still packs whatever
            // files were written before the failure.
            if (IsUserFolderFailure(ex))
            {
                _logger.Warning(ex, GenerateFailedTemplate, _websiteAuditCrawl.Id);
            }
            else
            {
                _logger.Error(ex, GenerateFailedTemplate, _websiteAuditCrawl.Id);
            }

            Errored?.Invoke(ex.Message);
        }

        // Create zip file
        if (Settings.ZipFiles)
        {
            var zipFilePath = Path.Combine(sitemapDirectoryPath, "sitemaps.zip");

            try
            {
                using (var archive = new ZipArchive(zipFilePath))
                {
                    var sitemapXmlFiles = new FileSet(sitemapDirectoryPath);
                    // Every item is listed, and the check below keeps only existing files whose
                    // path ends in ".xml". That check is case-sensitive, so "a.XML" is left out.
                    sitemapXmlFiles.Include("*");

                    foreach (var fsi in sitemapXmlFiles.GetLocalItems())
                    {
                        if (fsi.IsFile && fsi.FullPath.EndsWith(".xml", StringComparison.Ordinal) && File.Exists(fsi.FullPath))
                        {
                            try
                            {
                                if (!File.Exists(fsi.FullPath))
                                {
                                    continue;
                                }

                                using (var fs = File.Open(fsi.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    archive.AddFile(fs, fsi.Path);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Log it and skip just this file so the rest of the archive still builds.
                                if (IsUserFolderFailure(ex))
                                {
                                    _logger.Warning(ex, ZipFileFailedTemplate, fsi.FullPath);
                                }
                                else
                                {
                                    _logger.Error(ex, ZipFileFailedTemplate, fsi.FullPath);
                                }
                            }
                        }
                    }

                    archive.CompressionLevel = 5; // No compression -0, maximum compression - 9
                    archive.EncryptionAlgorithm = EncryptionAlgorithm.None;
                    archive.Save();
                    archive.Close(ArchiveSaveAction.Always);
                }

                // The returned path switches to the zip only after the archive is saved and closed
                // without an exception.
                sitemapDirectoryPath = zipFilePath;
            }
            catch (Exception ex)
            {
                if (IsUserFolderFailure(ex))
                {
                    _logger.Warning(ex, ZipFailedTemplate, zipFilePath);
                }
                else
                {
                    _logger.Error(ex, ZipFailedTemplate, zipFilePath);
                }
            }
        }
        else
        {
            _logger.Debug("Skipping sitemap zip: zip files disabled for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
        }

        return sitemapDirectoryPath; // If we failed to create a zip file, this will just be the sitemap directory
    }

    private void CreateChangeFrequencyDictionary()
    {
        // The lookup is built only for the depth-based setting with a non-empty list. Otherwise
        // Generate falls back to DefaultChangeFrequency.
        if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth
            && Settings.UrlDepthChangeFrequencies != null
            && Settings.UrlDepthChangeFrequencies.Count > 0)
        {
            _changeFreqForDepths = new Dictionary<int, UrlChangeFrequency>();
            var maxDepth = 0;
            foreach (var item in Settings.UrlDepthChangeFrequencies)
            {
                // When a depth appears twice, the first entry wins.
                if (_changeFreqForDepths.ContainsKey(item.Depth))
                {
                    continue;
                }

                if (item.Depth > maxDepth)
                {
                    maxDepth = item.Depth;
                }

                _changeFreqForDepths.Add(item.Depth, item.ChangeFrequency);
            }

            // Depths that are not listed use the value of the highest listed depth. With entries
            // for depths 0 and 3, a URL at depth 5 gets the depth-3 frequency.
            if (_changeFreqForDepths.TryGetValue(maxDepth, out var value))
            {
                _defaultDepthBasedChangeFrequency = value;
            }
        }
    }

    private void CreatePriorityDictionary()
    {
        // With the constructor defaults, depth 2 maps to 0.8. Depth 7, or the placeholder depth
        // 99, falls back to 0.5 from depth 5.
        if (Settings.IncludePriorityTag && Settings.UrlDepthPriorities != null && Settings.UrlDepthPriorities.Count > 0)
        {
            _prioritiesForDepths = new Dictionary<int, decimal>();
            var maxDepth = 0;
            foreach (var item in Settings.UrlDepthPriorities)
            {
                if (_prioritiesForDepths.ContainsKey(item.Depth))
                {
                    continue;
                }

                if (item.Depth > maxDepth)
                {
                    maxDepth = item.Depth;
                }

                _prioritiesForDepths.Add(item.Depth, item.Priority);
            }

            if (_prioritiesForDepths.TryGetValue(maxDepth, out var value))
            {
                _defaultPriority = value;
            }
        }
    }

    /// <summary>
    /// Adds the name to its list before the file is written. That is why GenerateFiles removes the
    /// last entry when it deletes an empty file.
    /// </summary>
    private void SetFilePath(string sitemapDirectoryPath)
    {
        string fileName;
        if (_queryDownloads)
        {
            // The count is read before the add, so names run sitemap_downloads.xml, then
            // sitemap_downloads_1.xml, sitemap_downloads_2.xml and so on.
            fileName = _downloadsSiteMaps.Count == 0 ? "sitemap_downloads.xml" : $"sitemap_downloads_{_downloadsSiteMaps.Count}.xml";
            _downloadsSiteMaps.Add(fileName);
        }
        else
        {
            // Same naming as above: sitemap_pages.xml, then sitemap_pages_1.xml,
            // sitemap_pages_2.xml.
            fileName = _pageSiteMaps.Count == 0 ? "sitemap_pages.xml" : $"sitemap_pages_{_pageSiteMaps.Count}.xml";
            _pageSiteMaps.Add(fileName);
        }

        var fullPath = Path.Combine(sitemapDirectoryPath, "sitemap");

        DirectoryManager.CreateDirectory(fullPath);

        _filePath = Path.Combine(fullPath, fileName);
    }

    private void Generate(TextWriter writer)
    {
        // True when the previous file stopped at its limit with rows still queued. Those rows are
        // written first, without querying.
        var begin = _urlsToProcess?.Count > 0;

        _fileByteCount = 0;
        StartFile();

        var done = false;
        while (!done)
        {
            if (!begin)
            {
                // _currentPage is kept across calls, so the next file continues from the next
                // page.
                var query = _lease.Session.QueryWithAttach(new ReportQuery<UrlResource>("", Settings.ReportQuerySettings, _currentPage, Interval, false, true, true));
                if (query?.Items == null)
                {
                    _queryDone = true;
                    break;
                }

                // A fresh queue per page. It is only replaced once the old one is empty, because
                // the query is skipped while begin is true.
                _urlsToProcess = new Queue<XmlSitemapUrl>();

                // Rows that are not dictionaries or lack a "Url" key are skipped without logging.
                foreach (var item in query.Items.ToImmutableArray())
                {
                    if (item is IDictionary<string, object> row && row.TryGetValue("Url", out var url))
                    {
                        try
                        {
                            DateTime? lastModified = null;
                            // The marker "Not Set" and null both leave lastModified null. Other
                            // values are parsed with the invariant culture.
                            if (row[nameof(WebsiteAuditor.Urls.UrlResource.LastModified)] != null)
                            {
                                if (!string.Equals(row[nameof(WebsiteAuditor.Urls.UrlResource.LastModified)].ToString(), "Not Set", StringComparison.Ordinal))
                                {
                                    lastModified = Convert.ToDateTime(row[nameof(WebsiteAuditor.Urls.UrlResource.LastModified)], CultureInfo.InvariantCulture);
                                }
                            }

                            // 99 marks an unknown depth. It is not in the default priority table,
                            // so it gets the default priority.
                            var depth = 99;
                            if (row[nameof(WebsiteAuditor.Urls.UrlResource.Depth)] != null)
                            {
                                if (!string.Equals(row[nameof(WebsiteAuditor.Urls.UrlResource.Depth)].ToString(), "Not Set", StringComparison.Ordinal))
                                {
                                    depth = Convert.ToInt32(row[nameof(WebsiteAuditor.Urls.UrlResource.Depth)]);
                                }
                            }

                            _urlsToProcess.Enqueue(new XmlSitemapUrl
                            {
                                Url = row[nameof(WebsiteAuditor.Urls.UrlResource.Url)].ToString(),
                                LastModified = lastModified,
                                Depth = depth,
                            });
                        }
                        catch (Exception ex)
                        {
                            // A row that fails to convert is dropped, and the rest of the page is
                            // still queued.
                            if (_repeatedEvents.ShouldLog(_logger, QueueUrlFailedTemplate, ex, null))
                            {
                                _logger.Warning(ex, QueueUrlFailedTemplate, url);
                            }
                        }
                    }
                }

                // An empty page ends generation, and _queryDone then stops the outer loop in
                // GenerateFiles.
                if (!_urlsToProcess.HasItems())
                {
                    _queryDone = true;
                    done = true;
                    break;
                }

                // Advances only after a page with at least one usable row.
                _currentPage++;
            }

            // Leftover rows are handled now, so the next pass of the outer loop queries a new
            // page.
            begin = false;

            while (_urlsToProcess.Count > 0)
            {
                // Every dequeued URL is counted, including ones skipped for length, so progress
                // keeps moving with the queue.
                _processedUrls++;
                if (_processedUrls % 500 == 0)
                {
                    ReportProgress("Generating sitemap", _processedUrls, _totalUrls);
                }

                var url = _urlsToProcess.Dequeue();

                try
                {
                    // A skipped URL leaves no entry and does not count toward the per-file limit.
                    if (url.EncodedUrl?.Length >= UrlLengthLimit)
                    {
                        continue;
                    }

                    // For the first URL of a file the builder still holds the header from
                    // StartFile. The header is therefore written together with that entry, and a
                    // file that gets no URL stays empty.
                    _builder.Append("\t<url>\n");

                    _builder.AppendFormat("\t\t<loc>{0}</loc>\n", url.EncodedUrl);

                    if (Settings.IncludePriorityTag)
                    {
                        var priority = _defaultPriority;
                        if (_prioritiesForDepths != null && _prioritiesForDepths.TryGetValue(url.Depth, out var p))
                        {
                            priority = p;
                        }

                        // The invariant culture keeps a dot as the decimal separator, for example
                        // 0.8 rather than 0,8.
                        _builder.AppendFormat(CultureInfo.InvariantCulture, "\t\t<priority>{0}</priority>\n", priority);
                    }

                    if (Settings.IncludeLastModifiedTag)
                    {
                        var lastMod = Settings.DefaultLastModifiedDate;
                        if (Settings.UseHeaderForLastModified)
                        {
                            if (url.LastModified != null)
                            {
                                lastMod = url.LastModified.Value;
                            }
                        }

                        // Only the date part is written, for example 2020-01-31 with no time.
                        _builder.AppendFormat("\t\t<lastmod>{0:yyyy-MM-dd}</lastmod>\n", lastMod);
                    }

                    if (Settings.IncludeChangeFrequencyTag)
                    {
                        var changeFrequency = Settings.DefaultChangeFrequency;

                        if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseLastModifiedHeader)
                        {
                            if (url.LastModified != null)
                            {
                                if (_websiteAuditCrawl.Started != null)
                                {
                                    // Age is measured from the crawl start. 30 hours gives daily,
                                    // 10 days weekly, 45 days monthly and 90 days yearly. Without
                                    // a crawl start or a header date, DefaultChangeFrequency is
                                    // kept.
                                    var timeSinceLastModifier = _websiteAuditCrawl.Started.Value - url.LastModified.Value;
                                    if (timeSinceLastModifier.TotalHours < 2)
                                    {
                                        changeFrequency = UrlChangeFrequency.Hourly;
                                    }
                                    else if (timeSinceLastModifier.TotalHours < 48)
                                    {
                                        changeFrequency = UrlChangeFrequency.Daily;
                                    }
                                    else if (timeSinceLastModifier.TotalDays < 14)
                                    {
                                        changeFrequency = UrlChangeFrequency.Weekly;
                                    }
                                    else if (timeSinceLastModifier.TotalDays < 60)
                                    {
                                        changeFrequency = UrlChangeFrequency.Monthly;
                                    }
                                    else
                                    {
                                        changeFrequency = UrlChangeFrequency.Yearly;
                                    }
                                }
                            }
                        }
                        else if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth)
                        {
                            if (_changeFreqForDepths?.ContainsKey(url.Depth) == true)
                            {
                                changeFrequency = _changeFreqForDepths[url.Depth];
                            }
                            else
                            {
                                changeFrequency = _defaultDepthBasedChangeFrequency ?? Settings.DefaultChangeFrequency;
                            }
                        }

                        // The enum name is lowercased, so Weekly is written as "weekly".
                        _builder.AppendFormat("\t\t<changefreq>{0}</changefreq>\n", changeFrequency.ToString().ToLower());
                    }

                    _builder.Append("\t</url>\n");
                    _urlsInSitemap++;
                    _fileHasUrls = true;

                    writer.Write(_builder);

                    // Totally unreliable - just a crappy estimate
                    _fileByteCount += Encoding.UTF8.GetMaxByteCount(_builder.Length);

                    _builder.Clear();

                    // The estimate counts the UTF-8 worst case of about three bytes per character,
                    // so it overstates the real size. Whichever limit is hit first closes the
                    // file, and the unread rows stay queued for the next one.
                    if (_urlsInSitemap >= Settings.MaxUrlsPerSitemap || _fileByteCount >= FileSizeLimit)
                    {
                        done = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Don't think there are any cases where this should happen, but will catch just in case.
                    if (_repeatedEvents.ShouldLog(_logger, AddUrlFailedTemplate, ex, null))
                    {
                        _logger.Warning(ex, AddUrlFailedTemplate, url.Url);
                    }
                }
            }
        }

        // The closing tag is written only when the header was written, which happens with the
        // first URL.
        if (_fileHasUrls)
        {
            EndFile(writer);
        }
    }

    // Writes a sitemap index that lists each generated sitemap file by name.
    private void WriteIndexFile(TextWriter writer)
    {
        // The crawl URL and the file names from Sitemaps go to XmlSitemapFile.BuildIndex, which
        // produces the index text.
        writer.Write(XmlSitemapFile.BuildIndex(_websiteAuditCrawl.Url, Sitemaps));
    }

    private static void EndFile(TextWriter writer)
    {
        writer.WriteLine("</urlset>");
    }

    /// <summary>
    /// Starts a new builder holding the XML header and urlset opening. It resets the per-file
    /// counters, but _fileByteCount is reset by the caller.
    /// </summary>
    private void StartFile()
    {
        _builder = new StringBuilder();
        _builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n");
        // The image namespace is declared only for page sitemaps when images are enabled.
        if (Settings.IncludeImages && !_queryDownloads)
        {
            _builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\" xmlns:image=\"http://www.google.com/schemas/sitemap-image/1.1\">\n");
        }
        else
        {
            _builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
        }

        _urlsInSitemap = 0;
        _fileHasUrls = false;
    }

    /// <summary>
    /// Writes to _filePath, which must be set first. Sitemaps and the index both pass their body
    /// writer through here.
    /// </summary>
    private void WriteFile(Action<TextWriter> writeData)
    {
        try
        {
            // Cancellation propagates to GenerateFiles, which stops the run.
            XmlSitemapFile.Write(_filePath, writeData);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }
}
