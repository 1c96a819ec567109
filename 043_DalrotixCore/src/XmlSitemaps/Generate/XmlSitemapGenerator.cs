/*
 * Builds XML sitemap files from a crawl's stored URLs and writes them to a folder, optionally
 * adding a sitemap index and a zip. Generate() clears the folder, builds depth lookup tables, and
 * counts the URLs. It then makes a pass over page URLs and, if enabled, a second pass over
 * download URLs. Each pass reads rows in id windows of 100000 into a shared queue and writes one
 * file per loop, and the queue carries unwritten rows over to the next file. The id window fields
 * and the queue stay set between files, so SetLimitIds must run before each pass and SetFilePath
 * before each file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.XmlSitemaps.Generate.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using System.Text;
using Rebex.IO;
using Rebex.IO.Compression;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.XmlSitemaps.Generate
{
    public class XmlSitemapGenerator
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly IProcessDatabaseSession _databaseSession;
        private readonly ILogger _logger;

        /// <summary>
        /// Holds the XML for the current file: the header from StartFile plus at most one url entry
        /// at a time, because the entry is flushed and cleared after each URL.
        /// </summary>
        private StringBuilder _builder;
        /// <summary>
        /// Counts url entries in the current file and is compared with Settings.MaxUrlsPerSitemap;
        /// StartFile resets it.
        /// </summary>
        private int _urlsInSitemap;
        private bool _fileHasUrls;

        /// <summary>
        /// False during the page pass and true during the download pass; it chooses the query, the
        /// file names and whether images are written.
        /// </summary>
        private bool _queryDownloads;

        private string _filePath;
        /// <summary>
        /// Rows read but not yet written; rows left here when a file fills up start the next file.
        /// </summary>
        private Queue<XmlSitemapUrl> _urlsToProcess;
        /// <summary>
        /// Comes from the count query and is only used as the denominator of the progress
        /// percentage.
        /// </summary>
        private int _totalUrls;
        private int _processedUrls;

        /// <summary>
        /// _minId and _maxId bound the pass, and _startId/_endId are the current query window.
        /// _maxProcessedId is the id of the last row taken from the queue, even if that row was
        /// skipped.
        /// </summary>
        private long _maxId;
        private long _minId;
        private long _startId;
        private long _endId;
        private long _maxProcessedId;

        /// <summary>
        /// Sitemap file names in creation order; SetFilePath adds a name before its file is
        /// written.
        /// </summary>
        private List<string> _pageSiteMaps;
        private List<string> _downloadsSiteMaps;

        /// <summary>
        /// Priority for depths that have no entry; CreatePriorityDictionary replaces it with the
        /// value for the deepest listed depth.
        /// </summary>
        private decimal _defaultPriority = 0.5m;
        private Dictionary<int, decimal> _prioritiesForDepths;
        private Dictionary<int, UrlChangeFrequency> _changeFreqForDepths;
        /// <summary>
        /// Running UTF-8 worst-case byte estimate for the current file, checked against
        /// FileSizeLimit.
        /// </summary>
        private int _fileByteCount;

        /// <summary>
        /// 52428800 bytes is 50 × 1024 × 1024.
        /// </summary>
        private const int FileSizeLimit = 52428800;

        /// <summary>
        /// Change frequency for depths missing from the depth table; it stays null when no depth
        /// table is built.
        /// </summary>
        private UrlChangeFrequency? _defaultDepthBasedChangeFrequency;

        /// <summary>
        /// Defaults are set in the constructor, but the setter allows a full replacement; Generate
        /// reads the settings when it runs.
        /// </summary>
        public XmlSitemapGeneratorSettings Settings { get; set; }

        internal const string GenerateFailedTemplate = "Sitemap generation failed for crawl {WebsiteAuditCrawlId}. Directory: {Directory}";
        internal const string ZipFileFailedTemplate = "Failed to add sitemap file {FilePath} to zip {Zip} for crawl {WebsiteAuditCrawlId}";
        internal const string ZipFailedTemplate = "Failed to build sitemap zip {Zip} from directory {Directory} for crawl {WebsiteAuditCrawlId}";

        /// <summary>
        /// Width of each id range queried; for example, a minimum id of 1 gives windows starting at
        /// 1, 100001, 200001, and so on.
        /// </summary>
        private const long Interval = 100000L;
        /// <summary>
        /// URLs whose encoded form has this many characters or more are left out of the sitemap.
        /// </summary>
        private const int UrlLengthLimit = 2048;

        internal XmlSitemapGenerator(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        {
            _logger = logger.ForContext(GetType());

            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;

            // Defaults: crawler-sourced URLs only, priorities falling by 0.1 per depth from 1.0 at
            // depth 0 to 0.5 at depth 5, and today as the fallback last-modified date.
            Settings = new XmlSitemapGeneratorSettings
            {
                CrawlSources = new List<CrawlSource> { CrawlSource.Crawler },
                UrlDepthPriorities = new List<UrlPriority>
                {
                    new UrlPriority { Depth = 0, Priority = 1.0m },
                    new UrlPriority { Depth = 1, Priority = 0.9m },
                    new UrlPriority { Depth = 2, Priority = 0.8m },
                    new UrlPriority { Depth = 3, Priority = 0.7m },
                    new UrlPriority { Depth = 4, Priority = 0.6m },
                    new UrlPriority { Depth = 5, Priority = 0.5m },
                },
                DefaultLastModifiedDate = DateTime.Today
            };
        }

        /// <summary>
        /// Optional callbacks, each invoked only when set; ReportProgressUpdate gets the message,
        /// percent, processed count and total.
        /// </summary>
        public System.Action<string, int, int, int> ReportProgressUpdate;
        public System.Action<int> ReportProgressPercent;
        public System.Action Started;
        public System.Action Finished;
        public System.Action<string> Errored;

        private void ReportProgress(string message, int processed, int total)
        {
            // The percentage is truncated and stays 0 when either count is zero; for example, 250
            // of 1000 gives 25 and 999 of 1000 gives 99.
            var percent = 0;
            if (processed > 0 && total > 0)
            {
                percent = (int)((decimal)processed / total * 100);
            }

            ReportProgressUpdate?.Invoke(message, percent, processed, total);
            ReportProgressPercent?.Invoke(percent);
        }


        private string _sitemapDirectoryPath;

        /// <summary>
        /// Page sitemaps come first, then download sitemaps; the index file uses this order, and
        /// its count decides whether an index is written.
        /// </summary>
        public IReadOnlyCollection<string> Sitemaps
        {
            get
            {
                var collection = new List<string>();
                if (_pageSiteMaps?.Count > 0)
                {
                    collection.AddRange(_pageSiteMaps);
                }

                if (_downloadsSiteMaps?.Count > 0)
                {
                    collection.AddRange(_downloadsSiteMaps);
                }

                return collection;
            }
        }

        /// <summary>
        /// Returns the sitemap folder path, or the zip path when zipping succeeds. Failures are
        /// reported through Errored and logging instead of being thrown, and zipping is still tried
        /// after a caught failure.
        /// </summary>
        internal string Generate()
        {
            _sitemapDirectoryPath = string.Empty;

            try
            {
                Started?.Invoke();

                // When no save folder is given, output goes to the crawl's temp folder and zipping
                // is forced on.
                if (Settings.SaveDirectoryPath.IsNullOrEmpty())
                {
                    _sitemapDirectoryPath = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "temp");

                    Settings.ZipFiles = true;
                }
                else
                {
                    _sitemapDirectoryPath = Path.Combine(Settings.SaveDirectoryPath, "sitemap");
                }

                // Delete the existing one before generating
                DirectoryManager.DeleteAndCreateDirectory(_sitemapDirectoryPath, null);

                ReportProgress($"Starting sitemap generation", 0, 0);

                CreatePriorityDictionary();
                CreateChangeFrequencyDictionary();

                ReportProgress($"Getting total urls for sitemap", 0, 0);

                // The count only feeds progress reporting; whether any URLs exist is decided below
                // from the id range.
                _totalUrls = _databaseSession.Query(new XmlSitemapGetUrlsCountQuery(Settings));

                _processedUrls = 0;

                ReportProgress($"Found {_totalUrls} urls for sitemap", 0, _totalUrls);

                _queryDownloads = false;

                _pageSiteMaps = new List<string>();

                // Sets the id bounds and first window for the page pass; both ids must be non-zero
                // for any rows to be processed.
                SetLimitIds();

                var any = _maxId > 0 && _minId > 0;

                if (!any)
                {
                    _logger?.Warning(
                        "No urls were found to generate a sitemap for crawl {WebsiteAuditCrawlId}. Directory: {Directory}",
                        _websiteAuditCrawl.Id, _sitemapDirectoryPath);

                    Errored?.Invoke("No urls were found to generate a sitemap");
                    // Returning here skips the zip step.
                    return _sitemapDirectoryPath;
                }

                // Each loop writes one file. The null check forces the first loop, and later loops
                // run while rows are queued or the last processed id is below the maximum.
                while (_urlsToProcess == null || (_urlsToProcess.Count > 0 || _maxProcessedId < _maxId))
                {
                    SetFilePath();

                    WriteFile(Generate);
                }

                if (Settings.IncludeDownloadsSitemap)
                {
                    _queryDownloads = true;
                    // Clearing the queue makes the download pass start with a fresh query instead
                    // of treating page rows as leftovers.
                    _urlsToProcess = null;

                    _downloadsSiteMaps = new List<string>();

                    SetLimitIds();

                    any = _maxId > 0 && _minId > 0;

                    // Unlike the page pass, this loop needs rows to exist, so an empty download
                    // set just writes no download files.
                    while (any && (_urlsToProcess == null || (_urlsToProcess.Count > 0 || _maxProcessedId < _maxId)))
                    {
                        SetFilePath();

                        WriteFile(Generate);
                    }
                }

                // An index is written only when there are two or more sitemaps in total; a single
                // sitemap stands alone.
                if (Sitemaps.Count > 1)
                {
                    ReportProgress("Generating sitemap index file", 100, 100);

                    var indexName = "sitemap_index.xml";

                    _filePath = Path.Combine(_sitemapDirectoryPath, indexName);
                    WriteFile(WriteIndexFile);
                }

                _builder.Clear();
                _builder = null;

                Finished?.Invoke();
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is logged at Information level, reported through Errored, and
                // then still goes through the zip step below.
                _logger?.Information("Sitemap generation stopped for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                Errored?.Invoke(ex.Message);
            }
            catch (Exception ex)
            {
                // Failures caused by a user-chosen folder are logged as warnings and others as
                // errors; both are reported through Errored.
                if (IsUserFolderFailure(ex))
                {
                    _logger?.Warning(ex, GenerateFailedTemplate, _websiteAuditCrawl.Id, _sitemapDirectoryPath);
                }
                else
                {
                    _logger?.Error(ex, GenerateFailedTemplate, _websiteAuditCrawl.Id, _sitemapDirectoryPath);
                }

                Errored?.Invoke(ex.Message);
            }

            if (Settings.ZipFiles)
            {
                // The zip is created inside the sitemap folder, and it is left out of the archive
                // because it does not end in .xml.
                var zipFilePath = Path.Combine(_sitemapDirectoryPath, "sitemaps.zip");

                try
                {
                    using (var archive = new ZipArchive(zipFilePath))
                    {
                        var dir = new FileSet(_sitemapDirectoryPath);
                        dir.Include("*");

                        foreach (var item in dir.GetLocalItems())
                        {
                            // Only .xml files go into the archive; the suffix check is ordinal, so
                            // it is case-sensitive.
                            if (item.IsFile
                                && item.FullPath.EndsWith(".xml", StringComparison.Ordinal)
                                && File.Exists(item.FullPath))
                            {
                                try
                                {
                                    // Opened with FileShare.ReadWrite so a file still held open
                                    // elsewhere can be read. A file that fails to open or add is
                                    // logged and skipped, and the rest are still zipped.
                                    using (var stream = File.Open(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        archive.AddFile(stream, item.Path);
                                    }
                                }
                                catch (Exception zipFileException)
                                {
                                    if (IsUserFolderFailure(zipFileException))
                                    {
                                        _logger?.Warning(zipFileException, ZipFileFailedTemplate, item.FullPath, zipFilePath, _websiteAuditCrawl.Id);
                                    }
                                    else
                                    {
                                        _logger?.Error(zipFileException, ZipFileFailedTemplate, item.FullPath, zipFilePath, _websiteAuditCrawl.Id);
                                    }
                                }
                            }
                        }

                        // Compression settings are applied just before Save.
                        archive.CompressionLevel = 5;
                        archive.EncryptionAlgorithm = EncryptionAlgorithm.None;
                        archive.Save();
                        archive.Close(ArchiveSaveAction.Shrink);
                    }

                    // The return value becomes the zip path only after the archive has been saved
                    // and closed without an exception.
                    _sitemapDirectoryPath = zipFilePath;
                }
                catch (Exception ex)
                {
                    if (IsUserFolderFailure(ex))
                    {
                        _logger?.Warning(ex, ZipFailedTemplate, zipFilePath, _sitemapDirectoryPath, _websiteAuditCrawl.Id);
                    }
                    else
                    {
                        _logger?.Error(ex, ZipFailedTemplate, zipFilePath, _sitemapDirectoryPath, _websiteAuditCrawl.Id);
                    }

                    Errored?.Invoke(ex.Message);
                }
            }

            return _sitemapDirectoryPath;
        }

        private bool IsUserFolderFailure(Exception exception)
        {
            // True only when the user gave a save folder and the exception is an IOException or
            // UnauthorizedAccessException; for example, access denied on the default temp folder
            // returns false.
            return Settings.SaveDirectoryPath.IsNotNullOrEmpty() && exception is IOException or UnauthorizedAccessException;
        }

        private void CreateChangeFrequencyDictionary()
        {
            // The depth table is built only in UseDepth mode with at least one entry; otherwise
            // UseDepth falls back to DefaultChangeFrequency.
            if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth
                && Settings.UrlDepthChangeFrequencies != null
                && Settings.UrlDepthChangeFrequencies.Count > 0)
            {
                _changeFreqForDepths = new Dictionary<int, UrlChangeFrequency>();

                var maxDepth = 0;

                foreach (var item in Settings.UrlDepthChangeFrequencies)
                {
                    // For repeated depths, the first entry wins and later ones are ignored.
                    if (_changeFreqForDepths.ContainsKey(item.Depth) == false)
                    {
                        if (item.Depth > maxDepth)
                        {
                            maxDepth = item.Depth;
                        }

                        _changeFreqForDepths.Add(item.Depth, item.ChangeFrequency);
                    }
                }

                // if it contains the max depth, it's the default change freq
                if (_changeFreqForDepths.TryGetValue(maxDepth, out var depthChange))
                {
                    // For example, entries for depths 0 to 3 make depth 3's frequency apply to
                    // depth 7 and to any other unlisted depth.
                    _defaultDepthBasedChangeFrequency = depthChange;
                }
            }
        }

        private void CreatePriorityDictionary()
        {
            // With the constructor's defaults this gives depths 0 to 5 their listed priorities and
            // makes 0.5, depth 5's value, the default for deeper URLs.
            if (Settings.IncludePriorityTag
                && Settings.UrlDepthPriorities != null
                && Settings.UrlDepthPriorities.Count > 0)
            {
                _prioritiesForDepths = new Dictionary<int, decimal>();

                var maxDepth = 0;

                foreach (var item in Settings.UrlDepthPriorities)
                {
                    if (_prioritiesForDepths.ContainsKey(item.Depth) == false)
                    {
                        if (item.Depth > maxDepth)
                        {
                            maxDepth = item.Depth;
                        }

                        _prioritiesForDepths.Add(item.Depth, item.Priority);
                    }
                }

                // if it contains the max depth, it's the default priority
                if (_prioritiesForDepths.TryGetValue(maxDepth, out var depthPriority))
                {
                    _defaultPriority = depthPriority;
                }
            }
        }

        private void SetFilePath()
        {
            string fileName;

            if (_queryDownloads)
            {
                // The first file gets the plain name and later ones add the count so far, for
                // example sitemap_downloads.xml, then sitemap_downloads_1.xml and
                // sitemap_downloads_2.xml.
                fileName = _downloadsSiteMaps.Count == 0
                    ? "sitemap_downloads.xml"
                    : $"sitemap_downloads_{_downloadsSiteMaps.Count}.xml";

                _downloadsSiteMaps.Add(fileName);
            }
            else
            {
                fileName = _pageSiteMaps.Count == 0
                    ? "sitemap_pages.xml"
                    : $"sitemap_pages_{_pageSiteMaps.Count}.xml";

                _pageSiteMaps.Add(fileName);
            }

            _filePath = Path.Combine(_sitemapDirectoryPath, fileName);
        }

        /// <summary>
        /// Writes one sitemap file through the given writer, taking queued leftovers first and then
        /// querying later id windows. It stops when the file reaches the URL or byte limit or when
        /// a window at or past _maxId comes back empty.
        /// </summary>
        private void Generate(TextWriter writer)
        {
            // Gets any left over urls that were queried but not processed in the previous file
            var anyLeftoverUrls = _urlsToProcess?.Count > 0;

            // StartFile leaves the header in _builder, so nothing reaches the writer until the
            // first URL is written with the header in front of it.
            _fileByteCount = 0;

            StartFile();

            var complete = false;
            while (!complete)
            {
                if (!anyLeftoverUrls)
                {
                    // The window end is saved before the window moves forward, so the end-of-data
                    // check tests the range just queried.
                    var lastId = _endId;

                    var results = _databaseSession.Query(new XmlSitemapGetUrlsQuery(
                        Settings,
                        _startId,
                        _endId,
                        _queryDownloads));

                    _urlsToProcess = new Queue<XmlSitemapUrl>(results);

                    // The window moves forward whether or not rows came back, so gaps in the ids
                    // cost one empty query per 100000 ids.
                    _startId = _endId;
                    _endId = _startId + Interval;

                    // An empty window below the maximum id just moves to the next window; only an
                    // empty window reaching _maxId ends the file.
                    if (!_urlsToProcess.HasItems())
                    {
                        if (lastId >= _maxId)
                        {
                            //end of processing
                            complete = true;
                        }

                        continue;
                    }
                }

                // When the file fills up mid-queue, the remaining rows stay queued, and the outer
                // Generate loop sees Count > 0 and starts another file.
                while (_urlsToProcess.Count > 0)
                {
                    anyLeftoverUrls = false;

                    _processedUrls++;

                    if (_processedUrls % 500 == 0)
                    {
                        ReportProgress("Generating sitemap", _processedUrls, _totalUrls);
                    }

                    var url = _urlsToProcess.Dequeue();

                    // Recorded before the length check, so a skipped overlong row at the maximum
                    // id still lets the outer loop finish.
                    _maxProcessedId = url.Id;

                    if (url.EncodedUrl?.Length >= UrlLengthLimit)
                    {
                        continue;
                    }

                    _ = _builder
                        .Append("\t<url>\n");

                    _ = _builder
                        .AppendFormat("\t\t<loc>{0}</loc>\n", url.EncodedUrl);

                    // Priority comes from the depth table, or _defaultPriority when the depth is
                    // missing or there is no table, and is written with invariant formatting such
                    // as 0.9.
                    if (Settings.IncludePriorityTag)
                    {
                        var priority = _defaultPriority;

                        if (_prioritiesForDepths != null)
                        {
                            if (_prioritiesForDepths.TryGetValue(url.Depth, out var pri))
                            {
                                priority = pri;
                            }
                        }

                        _ = _builder
                            .AppendFormat(CultureInfo.InvariantCulture, "\t\t<priority>{0}</priority>\n", priority);
                    }

                    if (Settings.IncludeLastModifiedTag)
                    {
                        // The last-modified header is used only when UseHeaderForLastModified is
                        // set and the row has a value; otherwise the default date is written as
                        // yyyy-MM-dd.
                        var dtm = Settings.DefaultLastModifiedDate;

                        if (Settings.UseHeaderForLastModified)
                        {
                            if (url.LastModified != null)
                            {
                                dtm = url.LastModified.Value;
                            }
                        }

                        _ = _builder
                            .AppendFormat(CultureInfo.InvariantCulture, "\t\t<lastmod>{0:yyyy-MM-dd}</lastmod>\n", dtm);
                    }

                    if (Settings.IncludeChangeFrequencyTag)
                    {
                        // Falls back to DefaultChangeFrequency when no mode below applies or when
                        // a last-modified date or the crawl start time is missing.
                        var freq = Settings.DefaultChangeFrequency;

                        if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseLastModifiedHeader)
                        {
                            if (url.LastModified != null && _websiteAuditCrawl.Started != null)
                            {
                                // Age is the crawl start minus the last-modified time. Example:
                                // modified 10 days before the start gives 240 hours, which is
                                // under 14 days, so weekly.
                                var lastModDiff = _websiteAuditCrawl.Started.Value - url.LastModified.Value;

                                // A negative age, meaning the page was modified after the crawl
                                // started, is under 2 hours and so gives hourly.
                                if (lastModDiff.TotalHours < 2)
                                {
                                    freq = UrlChangeFrequency.Hourly;
                                }
                                else if (lastModDiff.TotalHours < 48)
                                {
                                    freq = UrlChangeFrequency.Daily;
                                }
                                else if (lastModDiff.TotalDays < 14)
                                {
                                    freq = UrlChangeFrequency.Weekly;
                                }
                                else if (lastModDiff.TotalDays < 60)
                                {
                                    freq = UrlChangeFrequency.Monthly;
                                }
                                else
                                {
                                    freq = UrlChangeFrequency.Yearly;
                                }
                            }
                        }
                        else if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.UseDepth)
                        {
                            if (_changeFreqForDepths?.ContainsKey(url.Depth) == true)
                            {
                                freq = _changeFreqForDepths[url.Depth];
                            }
                            else
                            {
                                // Unlisted depths use the deepest listed depth's frequency, or
                                // DefaultChangeFrequency when no depth table exists.
                                freq = _defaultDepthBasedChangeFrequency ?? Settings.DefaultChangeFrequency;
                            }
                        }

                        // The enum name is written in lower case, for example Weekly becomes
                        // weekly.
                        _ = _builder
                            .AppendFormat(CultureInfo.InvariantCulture, "\t\t<changefreq>{0}</changefreq>\n", freq.ToString().ToLower());
                    }

                    // Images go only into page sitemaps, matching the image namespace that
                    // StartFile adds.
                    var addImages = Settings.IncludeImages && _queryDownloads == false;

                    if (addImages)
                    {
                        // One image query runs per written URL, and MaxImageIncomingReferences is
                        // passed to it.
                        var getImages = new XmlSitemapGetImagesForUrlQuery(url.UrlHash, Settings.MaxImageIncomingReferences);

                        var imagesFound = _databaseSession.Query(getImages).AsList();

                        if (imagesFound.Count > 0)
                        {
                            foreach (var image in imagesFound)
                            {
                                // Internal images are always included. Other images are included
                                // only when their URL contains one of ImageCdnUrls, compared
                                // without case, so with no CDN list every external image is
                                // dropped.
                                if (image.UrlType is not (UrlType.Internal or UrlType.InternalResource))
                                {
                                    if (Settings.ImageCdnUrls == null || Settings.ImageCdnUrls.Count == 0)
                                    {
                                        continue;
                                    }

                                    var found = false;
                                    foreach (var cdnUrl in Settings.ImageCdnUrls)
                                    {
                                        if (image.Url.Contains(cdnUrl, StringComparison.OrdinalIgnoreCase))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }

                                    if (!found)
                                    {
                                        continue;
                                    }
                                }

                                _ = _builder.Append($"\t\t<image:image>\n");

                                // The doubled braces give a literal {0} placeholder, which
                                // AppendFormat then fills with the encoded image URL.
                                _ = _builder.AppendFormat($"\t\t\t<image:loc>{{0}}</image:loc>\n", image.EncodedUrl);

                                // A title is written only when titles are enabled and the encoded
                                // alt text is not empty.
                                if (Settings.IncludeImageTitleTag && image.EncodedAltText.IsNotNullOrEmpty())
                                {
                                    _ = _builder.AppendFormat($"\t\t\t<image:title>{{0}}</image:title>\n", image.EncodedAltText);
                                }

                                _ = _builder.Append($"\t\t</image:image>\n");
                            }
                        }
                    }

                    _ = _builder
                        .Append("\t</url>\n");

                    _urlsInSitemap++;

                    _fileHasUrls = true;

                    // Flushing after every URL keeps _builder to one entry, except that the first
                    // flush also carries the file header.
                    writer.Write(_builder);

                    // GetMaxByteCount gives a worst-case size, so a file closes before its real
                    // UTF-8 size can reach FileSizeLimit.
                    _fileByteCount += System.Text.Encoding.UTF8.GetMaxByteCount(_builder.Length);

                    _ = _builder.Clear();

                    // The file ends after the URL that reaches either limit; for example, with
                    // MaxUrlsPerSitemap at 50000, the 50000th URL ends the file.
                    if (_urlsInSitemap >= Settings.MaxUrlsPerSitemap || _fileByteCount >= FileSizeLimit)
                    {
                        complete = true;
                        break;
                    }
                }
            }

            // The closing tag is written only if a URL was written, which is also the only case in
            // which the header was written.
            if (_fileHasUrls)
            {
                EndFile(writer);
            }
        }

        /// <summary>
        /// Loads the id bounds for the current pass and resets the first window. A zero maximum or
        /// minimum means no rows, and the method returns before touching the window.
        /// </summary>
        private void SetLimitIds()
        {
            _maxId = _databaseSession.Query(new XmlSitemapGetMaxIdQuery(Settings, _queryDownloads));

            if (_maxId == 0)
            {
                return;
            }

            _minId = _databaseSession.Query(new XmlSitemapGetMinIdQuery(Settings, _queryDownloads));

            if (_minId == 0)
            {
                return;
            }

            _startId = _minId;
            _endId = _minId + Interval;
            // Resetting this keeps the outer loop condition true for the new pass until its own
            // rows are processed.
            _maxProcessedId = 0;
        }

        private void WriteIndexFile(TextWriter writer)
        {
            // Lists every name from Sitemaps, pages first, together with the crawl's URL.
            writer.Write(XmlSitemapFile.BuildIndex(_websiteAuditCrawl.Url, Sitemaps));
        }

        private static void EndFile(TextWriter writer)
        {
            writer.WriteLine($"</urlset>");
        }

        private void StartFile()
        {
            // A new builder is made for each file; the image namespace is declared only for page
            // sitemaps with images enabled.
            _builder = new StringBuilder();
            _ = _builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n");
            if (Settings.IncludeImages && _queryDownloads == false)
            {
                _ = _builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\" xmlns:image=\"http://www.google.com/schemas/sitemap-image/1.1\">\n");
            }
            else
            {
                _ = _builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
            }

            // Resets the per-file counters so each file's URL limit is counted from zero.
            _urlsInSitemap = 0;
            _fileHasUrls = false;
        }

        /// <summary>
        /// A cancellation while writing leaves the file as it is and is passed on to Generate, as
        /// are other exceptions.
        /// </summary>
        private void WriteFile(Action<TextWriter> writeData)
        {
            try
            {
                // The target path comes from the _filePath field, which SetFilePath or the index
                // step must set first.
                XmlSitemapFile.Write(_filePath, writeData);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }
    }
}
