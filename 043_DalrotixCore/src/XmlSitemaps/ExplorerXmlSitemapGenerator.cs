/*
 * Writes XML sitemap files for an audited site from the rows of a paged database report, and adds
 * an index file when more than one sitemap results. Generate clears the output folder, builds
 * depth lookup tables from Settings and counts the rows. It then names a new file and streams URL
 * entries into it through WriteFile, again and again, until the report runs out. A file closes
 * when it reaches MaxUrlsPerSitemap or the estimated byte limit; the still-queued URLs and the
 * next page number are kept in fields, so the next file carries on where the last one stopped.
 * Progress, start, finish and errors are reported through optional delegate fields, not through
 * return values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.XmlSitemaps
{
    /// <summary>
    /// Holds per-run state in fields, so one instance runs one Generate at a time; Generate resets
    /// the counters and paging state it relies on at the start of each run.
    /// </summary>
    internal class ExplorerXmlSitemapGenerator
    {
        /// <summary>
        /// Replaced or edited by the caller before Generate; the constructor fills in defaults.
        /// </summary>
        public ExplorerXmlSitemapGeneratorSettings Settings { get; set; }

        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly IProcessDatabaseSession _databaseSession;

        /// <summary>
        /// Starts each file holding the XML header and urlset opening. That text reaches the file
        /// only with the first URL entry, so a file that gets no entries stays empty.
        /// </summary>
        private StringBuilder _builder;
        /// <summary>
        /// Entries written to the current file; compared with Settings.MaxUrlsPerSitemap and reset
        /// by StartFile.
        /// </summary>
        private int _urlsInSitemap;
        /// <summary>
        /// Set by the first entry written to a file; decides whether the file gets its closing tag
        /// and whether Generate keeps it.
        /// </summary>
        private bool _fileHasUrls = false;
        private bool _queryDownloads = false;
        private string _filePath;

        /// <summary>
        /// Survives from one file to the next. If a file fills mid-page, the rest of that page
        /// stays here and opens the next file before any new query.
        /// </summary>
        private Queue<XmlSitemapUrl> _urlsToProcess;
        private int _totalUrls;
        /// <summary>
        /// Counts every URL taken off the queue, skipped over-long ones included, so progress
        /// tracks rows read rather than entries written.
        /// </summary>
        private int _processedUrls;
        /// <summary>
        /// One-based page of the report to fetch next, at Interval rows per page.
        /// </summary>
        private int _queryPage = 1;
        /// <summary>
        /// Set only when a page query returns no usable rows; ends the file loop in Generate.
        /// </summary>
        private bool _queryExhausted = false;

        private List<string> _pageSiteMaps;
        private List<string> _downloadsSiteMaps;

        /// <summary>
        /// Built only when the priority tag is on; the first entry for a depth wins.
        /// </summary>
        private Dictionary<int, decimal> _prioritiesForDepths;
        private Dictionary<int, UrlChangeFrequency> _changeFreqForDepths;
        /// <summary>
        /// Replaced by the priority of the deepest configured depth. With the default settings that
        /// is depth 5, so depth 99 (unknown) and depth 7 both get 0.5.
        /// </summary>
        private decimal _defaultPriority = 0.5M;
        /// <summary>
        /// Upper-bound estimate of the current file's size in bytes, not the exact size written.
        /// </summary>
        private int _fileByteCount = 0;

        /// <summary>
        /// Receives message, percent, processed and total, in that order.
        /// </summary>
        public Action<string, int, int, int> ReportProgressUpdate;
        public Action<int> ReportProgressPercent;
        public Action Started;
        public Action Finished;
        public Action<string> Errored;

        private const int FileSizeLimit = 50 * 1024 * 1024;       // 50MB
        private UrlChangeFrequency? _defaultDepthBasedChangeFrequency = null;
        /// <summary>
        /// Rows requested per report page.
        /// </summary>
        private const int Interval = 50000;
        /// <summary>
        /// URLs whose encoded form is this long or longer are left out of the sitemap.
        /// </summary>
        private const int UrlLengthLimit = 2048;

        internal ExplorerXmlSitemapGenerator(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;
            // Default priorities fall by 0.1 per level, from 1.0 at depth 0 to 0.5 at depth 5.
            Settings = new ExplorerXmlSitemapGeneratorSettings()
            {
                CrawlSources = new List<CrawlSource>() {CrawlSource.Crawler},
                UrlDepthPriorities = new List<UrlPriority>()
                {
                    new UrlPriority() { Depth = 0, Priority = 1.0M },
                    new UrlPriority() { Depth = 1, Priority = 0.9M },
                    new UrlPriority() { Depth = 2, Priority = 0.8M },
                    new UrlPriority() { Depth = 3, Priority = 0.7M },
                    new UrlPriority() { Depth = 4, Priority = 0.6M },
                    new UrlPriority() { Depth = 5, Priority = 0.5M }
                },
                DefaultLastModifiedDate = DateTime.Today
            };
        }

        private void ReportProgress(string message, int processed, int total)
        {
            int percent = 0;

            // Guards against dividing by zero while the total is still unknown, so early messages
            // report 0%.
            if (processed > 0 && total > 0)
            {
                // Truncates to a whole percent, for example 1499 of 6000 gives 24.
                percent = (int)((decimal)processed / (decimal)total * 100);
            }

            ReportProgressUpdate?.Invoke(message, percent, processed, total);
            ReportProgressPercent?.Invoke(percent);
        }

        internal string Generate()
        {
            string path = string.Empty;

            try
            {
                Started?.Invoke();

                // All sitemap files and the index go into a "sitemap" subfolder of the save
                // directory.
                path = Path.Combine(Settings.SaveDirectoryPath, "sitemap");
                
                // clear down the directory and create
                if (Directory.Exists(path))
                {
                    // Deletes it recursively, so files from an earlier run can never appear in
                    // this run's list or index.
                    Directory.Delete(path, true);

                    Thread.Sleep(500);
                }
                
                Directory.CreateDirectory(path);

                ReportProgress("Starting sitemap generation", 0, 0);

                CreatePriorityDictionary();
                CreateChangeFrequencyDictionary();
                
                ReportProgress("Getting total urls for sitemap", 0, 0);

                // Fetches one row of page 1 only to read the report's Total count.
                var countReportResult = _databaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(Settings.ReportQuerySettings, 1, 1, false, true));
                _totalUrls = countReportResult.Total;
                _processedUrls = 0;
                // Resets paging so a second Generate call on the same instance reads the report
                // from the start.
                _queryPage = 1;
                _queryExhausted = false;

                ReportProgress($"Found {_totalUrls} urls for sitemap", 0, _totalUrls);
                
                _queryDownloads = false;
                _pageSiteMaps = new List<string>();

                // Reports the empty case as an error but still returns the folder path, without
                // calling Finished.
                if (_totalUrls <= 0)
                {
                    Errored?.Invoke("No urls were found to generate a sitemap");
                    return path;
                }

                // create pages sitemap
                while (!_queryExhausted)
                {
                    // Adds the new file name to the list before any entries are written, which is
                    // why an empty file must be removed again below.
                    SetFilePath();
                    // The first pass enters with a null queue, and each later pass starts a new
                    // file for URLs carried over from the previous one. The loop ends once the
                    // query returns an empty page.
                    WriteFile(Generate);

                    // A file begun after the last URL filled the one before finds only the empty
                    // page; it is dropped so that no empty sitemap is listed.
                    if (!_fileHasUrls && _pageSiteMaps.Count > 1)
                    {
                        File.Delete(_filePath);
                        _pageSiteMaps.RemoveAt(_pageSiteMaps.Count - 1);
                    }
                }

                // create index if necessary
                if (Sitemaps.Count > 1)
                {
                    ReportProgress("Generating sitemap index file", 100, 100);

                    string fileName = "sitemap_index.xml";
                    // The index is not added to Sitemaps, so it never lists itself.
                    _filePath = Path.Combine(Settings.SaveDirectoryPath, "sitemap", fileName);
                    WriteFile(WriteIndexFile);
                }
                
                // Reached only when at least one file was started, since StartFile creates the
                // builder.
                _builder.Clear();
                _builder = null;

                Finished?.Invoke();
            }
            catch (Exception ex)
            {
                // Any failure ends the run here; Finished is not raised, and the path is returned
                // as usual.
                Errored?.Invoke(ex.Message);
            }

            return path;
        }

        /// <summary>
        /// Builds a new list on each read, with page files first and then download files; it is
        /// safe to read before Generate, because it checks both lists for null.
        /// </summary>
        public IReadOnlyCollection<string> Sitemaps
        {
            get
            {
                List<string> sitemaps = new List<string>();

                if (_pageSiteMaps?.Count > 0)
                {
                    sitemaps.AddRange(_pageSiteMaps);
                }

                if (_downloadsSiteMaps?.Count > 0)
                {
                    sitemaps.AddRange(_downloadsSiteMaps);
                }

                return sitemaps;
            }
        }


        private void CreateChangeFrequencyDictionary()
        {
            // Depth-based frequencies are built only for the UseDepth setting; otherwise every
            // lookup falls back to the configured default.
            if (Settings.UrlChangeFrequencySetting != UrlChangeFrequencySetting.UseDepth
                || Settings.UrlDepthChangeFrequencies == null
                || Settings.UrlDepthChangeFrequencies.Count <= 0)
            {
                return;
            }

            _changeFreqForDepths = new Dictionary<int, UrlChangeFrequency>();

            int deepestPriorityDepth = 0;

            foreach (var urlDepthChangeFrequency in Settings.UrlDepthChangeFrequencies)
            {
                // For a repeated depth the first entry counts and later ones are ignored.
                if (_changeFreqForDepths.ContainsKey(urlDepthChangeFrequency.Depth))
                {
                    continue;
                }

                if (urlDepthChangeFrequency.Depth > deepestPriorityDepth)
                {
                    deepestPriorityDepth = urlDepthChangeFrequency.Depth;
                }

                _changeFreqForDepths.Add(urlDepthChangeFrequency.Depth, urlDepthChangeFrequency.ChangeFrequency);
            }

            // Tracking starts at depth 0, so if every configured depth were negative, 0 would be
            // missing and the fallback would stay null.
            if (_changeFreqForDepths.ContainsKey(deepestPriorityDepth))
            {
                _defaultDepthBasedChangeFrequency = _changeFreqForDepths[deepestPriorityDepth];
            }
        }

        private void CreatePriorityDictionary()
        {
            if (!Settings.IncludePriorityTag || Settings.UrlDepthPriorities == null || Settings.UrlDepthPriorities.Count <= 0)
            {
                return;
            }

            _prioritiesForDepths = new Dictionary<int, decimal>();

            int deepestPriorityDepth = 0;

            foreach (var urlDepthPriority in Settings.UrlDepthPriorities)
            {
                if (_prioritiesForDepths.ContainsKey(urlDepthPriority.Depth))
                {
                    continue;
                }

                if (urlDepthPriority.Depth > deepestPriorityDepth)
                {
                    deepestPriorityDepth = urlDepthPriority.Depth;
                }

                _prioritiesForDepths.Add(urlDepthPriority.Depth, urlDepthPriority.Priority);
            }

            // The deepest configured depth supplies the priority for any depth that has no entry
            // of its own.
            if (_prioritiesForDepths.ContainsKey(deepestPriorityDepth))
            {
                _defaultPriority = _prioritiesForDepths[deepestPriorityDepth];
            }
        }

        private void SetFilePath()
        {
            string filename;
            if (_queryDownloads)
            {
                // Files are numbered by the list count before adding, so the first is
                // sitemap_downloads.xml and the next is sitemap_downloads_1.xml.
                filename = _downloadsSiteMaps.Count == 0 ? "sitemap_downloads.xml" : $"sitemap_downloads_{_downloadsSiteMaps.Count}.xml";
                _downloadsSiteMaps.Add(filename);
            }
            else
            {
                // The third pages file, for example, is sitemap_pages_2.xml.
                filename = _pageSiteMaps.Count == 0 ? "sitemap_pages.xml" : $"sitemap_pages_{_pageSiteMaps.Count}.xml";
                _pageSiteMaps.Add(filename);
            }

            _filePath = Path.Combine(Settings.SaveDirectoryPath, "sitemap", filename);
        }


        private void Generate(TextWriter writer)
        {
            // True when the previous file stopped at its limit with URLs still queued; those are
            // written first, without a new query.
            bool shouldClearUrlQueue = _urlsToProcess?.Count > 0;
            
            _fileByteCount = 0;

            StartFile();

            bool finishedQuery = false;

            while (!finishedQuery)
            {
                GCManager.ForceMemoryCollection();

                // we want to make sure we are still processing the queued urls when we hit the 
                // maxurlsinsitemap limit or the sizelimit
                if (!shouldClearUrlQueue)
                {
                    // Fetches the next page of the report, Interval rows at a time, starting from
                    // _queryPage.
                    var results = _databaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(
                        "", Settings.ReportQuerySettings, _queryPage, Interval, false, true));

                    _urlsToProcess = new Queue<XmlSitemapUrl>();

                    foreach (var result in results.Items)
                    {
                        // Only rows that come back as dictionaries are used; any others are
                        // skipped.
                        if (!(result is IDictionary<string, object> urlDictionary))
                        {
                            continue;
                        }

                        DateTime? lastModified = null;
                        // A missing or "Not Set" value leaves the date null, so the default date
                        // and the dynamic frequency logic apply instead.
                        if (urlDictionary["LastModified"] != null && urlDictionary["LastModified"].ToString() != "Not Set")
                        {
                            lastModified = Convert.ToDateTime(urlDictionary["LastModified"]);
                        }

                        // Unknown depth becomes 99, so it takes the deepest-depth priority and
                        // frequency unless 99 is configured.
                        int urlDepth = 99;
                        if (urlDictionary["Depth"] != null && urlDictionary["Depth"].ToString() != "Not Set")
                        {
                            urlDepth = Convert.ToInt32(urlDictionary["Depth"]);
                        }
                        
                        _urlsToProcess.Enqueue(new XmlSitemapUrl
                        {
                            Url = urlDictionary["Url"].ToString(),
                            LastModified = lastModified,
                            Depth = urlDepth
                        });
                    }

                    // A page with no usable rows counts as the end of the report, and the current
                    // file is closed.
                    if (!_urlsToProcess.HasItems())
                    {
                        _queryExhausted = true;
                        finishedQuery = true;
                        break;
                    }
                    
                    _queryPage++;
                }

                while (_urlsToProcess.Count > 0)
                {
                    // we may have come into the fileGen loop() with URLs left over
                    //      we need to continue processing those before popping a new query and clearing the list
                    shouldClearUrlQueue = false;
                    _processedUrls++;

                    // Reports progress every 500 rows so the callbacks are not called for every
                    // URL.
                    if (_processedUrls % 500 == 0)
                    {
                        ReportProgress("Generating sitemap", _processedUrls, _totalUrls);
                    }
                    
                    XmlSitemapUrl url = _urlsToProcess.Dequeue();
                    
                    //Ensure url doesn't exceed browser limit
                    if (url.EncodedUrl?.Length >= UrlLengthLimit)
                    {
                        continue;
                    }
                    
                    _builder.Append("\t<url>\n");
                    _builder.AppendFormat("\t\t<loc>{0}</loc>\n", url.EncodedUrl);
                    
                    if (Settings.IncludePriorityTag)
                    {
                        decimal priority = _defaultPriority;

                        if (_prioritiesForDepths != null && _prioritiesForDepths.ContainsKey(url.Depth))
                        {
                            priority = _prioritiesForDepths[url.Depth];
                        }

                        // Invariant culture keeps the decimal point as a dot, for example 0.9,
                        // whatever the machine's locale.
                        _builder.AppendFormat(CultureInfo.InvariantCulture, "\t\t<priority>{0}</priority>\n", priority);
                    }

                    if (Settings.IncludeLastModifiedTag)
                    {
                        DateTime lastModifiedDate = Settings.DefaultLastModifiedDate;

                        // The header date is used only when that option is on and the crawl
                        // recorded one; otherwise every entry shows the default date.
                        if (Settings.UseHeaderForLastModified && url.LastModified.HasValue)
                        {
                            lastModifiedDate = url.LastModified.Value;    
                        }

                        _builder.AppendFormat("\t\t<lastmod>{0:yyyy-MM-dd}</lastmod>\n", lastModifiedDate);
                    }

                    if (Settings.IncludeChangeFrequencyTag)
                    {
                        UrlChangeFrequency changeFrequency = Settings.DefaultChangeFrequency;
                        if (Settings.UrlChangeFrequencySetting == UrlChangeFrequencySetting.Dynamic)
                        {
                            if (url.LastModified.HasValue && _websiteAuditCrawl.Started != null)
                            {
                                // The age is measured from the crawl's start, not from now. For
                                // example, a page modified 30 hours before the crawl started is
                                // Daily, and one modified 10 days before is Weekly.
                                TimeSpan span = (DateTime)_websiteAuditCrawl.Started - url.LastModified.Value;

                                // A date after the crawl start gives a negative span, which also
                                // lands in Hourly.
                                if (span.TotalHours < 2)
                                {
                                    changeFrequency = UrlChangeFrequency.Hourly;
                                }
                                else if (span.TotalHours < 48)
                                {
                                    changeFrequency = UrlChangeFrequency.Daily;
                                }
                                else if (span.TotalDays < 14)
                                {
                                    changeFrequency = UrlChangeFrequency.Weekly;
                                }
                                else if (span.TotalDays < 60)
                                {
                                    changeFrequency = UrlChangeFrequency.Monthly;
                                }
                                else
                                {
                                    changeFrequency = UrlChangeFrequency.Yearly;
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
                                // An unlisted depth takes the deepest depth's frequency, or the
                                // setting's default when no depths were configured.
                                changeFrequency = _defaultDepthBasedChangeFrequency ?? Settings.DefaultChangeFrequency;
                            }
                        }
                        
                        // Writes the enum name in lower case, for example Weekly becomes weekly.
                        _builder.AppendFormat("\t\t<changefreq>{0}</changefreq>\n", changeFrequency.ToString().ToLower());
                    }

                    _builder.Append("\t</url>\n");
                    _urlsInSitemap++;
                    _fileHasUrls = true;
                    
                    // The first write also carries the header that StartFile left in the builder.
                    writer.Write(_builder);
                    // GetMaxByteCount gives an upper bound of three bytes per char plus one, so
                    // the file is cut off before its real UTF-8 size reaches 50 MB.
                    _fileByteCount += Encoding.UTF8.GetMaxByteCount(_builder.Length);
                    _builder.Clear();

                    // Stopping here leaves any remaining queued URLs for the next file, and
                    // _queryExhausted stays false, so Generate starts another file.
                    if (_urlsInSitemap >= Settings.MaxUrlsPerSitemap || _fileByteCount >= FileSizeLimit)
                    {
                        finishedQuery = true;
                        break;
                    }
                }
            }

            // An empty file gets no closing tag; Generate deletes it unless it is the only file.
            if (!_fileHasUrls)
            {
                return;
            }

            EndFile(writer);
        }

        private void WriteIndexFile(TextWriter writer)
        {
            _builder = new StringBuilder();
            _builder.Append(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n");
            _builder.Append(
                "<sitemapindex xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");

            foreach (var sitemap in Sitemaps)
            {
                // Trims trailing slashes from the crawl URL so each loc joins the site root and
                // file name with exactly one slash.
                _builder.AppendFormat(
                    "\t<sitemap>\n\t\t<loc>{0}/{1}</loc>\n\t</sitemap>\n",
                    _websiteAuditCrawl.Url.TrimEnd(new char[] {'/'}),
                    sitemap
                );
            }

            _builder.Append("</sitemapindex>\n");
            
            writer.Write(_builder);
        }

        private void EndFile(TextWriter writer)
        {
            writer.WriteLine("</urlset>");
        }

        private void StartFile()
        {
            _builder = new StringBuilder();
            _builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!--Generated by Dalrotix-->\n");

            // The image namespace is declared only for page sitemaps when images are enabled.
            if (Settings.IncludeImages && !_queryDownloads)
            {
                _builder.Append(
                    "<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\" xmlns:image=\"http://www.google.com/schemas/sitemap-image/1.1\">\n");
            }
            else
            {
                _builder.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
            }

            // Resets the per-file counters; the byte count is reset separately by Generate.
            _urlsInSitemap = 0;
            _fileHasUrls = false;
        }

        /// <summary>
        /// The directory is recreated empty at the start of a run, so OpenOrCreate always starts a
        /// new file. Exceptions, cancellation included, propagate to Generate.
        /// </summary>
        private void WriteFile(Action<TextWriter> writeData)
        {
            try
            {
                using (FileStream fileStream = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                    {
                        // A StreamWriter with UTF-8 encoding and a 512-char buffer sits over the
                        // buffered file stream; disposing the three in reverse order flushes
                        // anything still held.
                        using (TextWriter textWriter = new StreamWriter(bufferedStream, Encoding.UTF8, 512))
                        {
                            writeData(textWriter);

                            bufferedStream.Flush();
                            textWriter.Flush();
                            fileStream.Flush();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }
    }
}
