/*
 * Pulls Search Console performance rows through a collector, turns each row into a data record for
 * DataReceived subscribers, and can also queue the row's URL for crawling. ScheduleUrls builds a
 * client and collector from the crawl's Search Console settings, subscribes RowsReceived to the
 * collector's row batches, then calls Fetch. RowsReceived hashes each row's full URL into a 64-bit
 * key. _urls remembers keys already offered to the scheduler, so each URL is considered for
 * scheduling at most once per crawler. Brand keywords parsed in the constructor set the Branded
 * flag on each record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google.GoogleSearchConsole.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    internal class GoogleSearchConsoleCrawler : ScheduledCrawler
    {
        private readonly GoogleAccount _googleAccount;
        /// <summary>
        /// Invoked once per batch of rows, with an empty list when the batch has no items; with no
        /// subscriber the batch's records are dropped.
        /// </summary>
        public Action<List<GoogleSearchConsoleData>> DataReceived;

        /// <summary>
        /// Keys are the 64-bit hashes of full URLs already considered for scheduling; the value is
        /// always 0 and only the key matters.
        /// </summary>
        private readonly Dictionary<long, byte> _urls;
        /// <summary>
        /// Stays null unless keyword processing is enabled and brand keywords are configured;
        /// otherwise holds one entry per non-blank line.
        /// </summary>
        private string[] _brandKeywords;

        public GoogleSearchConsoleCrawler(
            CrawlContext crawlContext,
            WebsiteAuditCrawl websiteAuditCrawl,
            ChromeClient chromeClient,
            ILogger logger,
            IWebsiteAuditorConfiguration crawlConfiguration,
            SchedulerRobotsDotText robotsDotText,
            IScheduler scheduler,
            Settings settings,
            GoogleAccount googleAccount)
            : base(
                crawlContext,
                websiteAuditCrawl,
                chromeClient,
                logger,
                crawlConfiguration,
                robotsDotText,
                scheduler,
                700000000,
                settings,
                null)
        {
            _googleAccount = googleAccount;

            if (crawlConfiguration.DoKeywords && crawlConfiguration.BrandKeywords.IsNotNullOrEmpty())
            {
                // Splits on each newline character, so with "\r\n" separators the empty pieces
                // between '\r' and '\n' are removed, and the Where also drops lines made only of
                // whitespace.
                this._brandKeywords = crawlConfiguration.BrandKeywords.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            }

            _urls = new Dictionary<long, byte>();
        }

        /// <summary>
        /// Fetch failures are logged rather than rethrown, and the method reports true either way.
        /// </summary>
        protected override bool ScheduleUrls()
        {
            try
            {
                GoogleSearchConsoleSettings gsc = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings;
                var client = new GoogleSearchConsoleClient(Settings, null, _googleAccount, Logger);
                var searchDataCollector = new GoogleSearchConsoleDataCollector(client, gsc, CancellationTokenSource);
                searchDataCollector.RowsReceived += RowsReceived;
                
                searchDataCollector.Fetch();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred whilst fetching Google Search Console data.");
            }

            return true;
        }

        private void RowsReceived(List<Row> rows)
        {
            // Cancellation is checked before each batch and each row; throwing leaves the handler
            // mid-batch, so DataReceived is not invoked for that batch.
            this.ThrowIfCancellationRequested();

            var gscData = new List<GoogleSearchConsoleData>();

            if (!rows.HasItems())
            {
                DataReceived?.Invoke(gscData);
                return;
            }
            
            foreach (var dataRow in rows)
            {
                this.ThrowIfCancellationRequested();

                // Rows without a URL, or whose URL UriUtilities.Create turns into null, yield no
                // data record at all.
                if (dataRow == null || dataRow.Url.IsNullOrEmpty())
                {
                    continue;
                }
                
                var uri = UriUtilities.Create(dataRow.Url);
                
                if (uri == null)
                {
                    continue;
                }

                // The same hash keys _urls and becomes the record's UrlHash, which ties Search
                // Console data to a URL.
                var hashCode = uri.ToFullUrl().GetInt64HashCode();
                
                try
                {
                    // URLs not currently in the crawl can be added to the scheduler, provided
                    // they're within the crawl screens constraints.
                    if (this._crawlContext.CrawlConfiguration.CrawlGoogleSearchConsole && !this._urls.ContainsKey(hashCode))
                    {
                        // Once the page limit is reached the hash is not recorded, so later
                        // batches check this URL again but are stopped by the same limit.
                        if (!this.MaximumPagesToCrawlLimitReached)
                        {
                            // Recorded before the scheduler and filter checks, so a URL that is
                            // already crawled or filtered out is not evaluated again in later
                            // batches.
                            this._urls.Add(hashCode, 0);

                            var pageToCrawl = new PageToCrawl(uri)
                            {
                                CrawlDepth = this._crawlDepth,
                                IsInternal = true,
                                IsRoot = false,
                                Source = UriSource.GoogleSearchAnalytics
                            };

                            // A URL that is already queued or crawled raises the already-crawled
                            // event instead of being added a second time.
                            if (this._scheduler.DoesExist(pageToCrawl) || this._scheduler.IsAlreadyCrawled(pageToCrawl))
                            {
                                this.FirePageAlreadyCrawledEvent(pageToCrawl);
                            }
                            else
                            {
                                if (!this.ShouldCrawlParameterizedUrl(pageToCrawl))
                                {
                                    // Filtered-out URLs are not scheduled, but their data
                                    // record is still reported.
                                }
                                else if (!this.ShouldCrawlIncludeOrExcluedUrl(pageToCrawl))
                                {
                                }
                                else if (this.ShouldCrawlPage(pageToCrawl, null))
                                {
                                    this._scheduler.Add(pageToCrawl, true);
                                }
                            }
                        }
                    }

                    // A record is built for every usable row, whether or not its URL was
                    // scheduled; the empty catch below means an exception costs only that row's
                    // record.
                    var data = new GoogleSearchConsoleData() { UrlHash = hashCode, Clicks = dataRow.Clicks, Ctr = dataRow.Ctr, Impressions = dataRow.Impressions, Position = dataRow.Position };

                    // Any device value other than "MOBILE" or "DESKTOP" is reported as "Tablet".
                    data.Device = dataRow.Device == "MOBILE" ? "Mobile" : dataRow.Device == "DESKTOP" ? "Desktop" : "Tablet";

                    data.Keyword = dataRow.Keyword;
                    // Counts space-separated words, e.g. " red  shoes " trims to "red  shoes" and
                    // splits into 2 non-empty parts.
                    data.KeywordCount = dataRow.Keyword.Trim().Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries).Length;
                    
                    if (this._brandKeywords != null)
                    {
                        for (int i = 0; i < this._brandKeywords.Length; i++)
                        {
                            var brandKeyword = this._brandKeywords[i];

                            // Case-insensitive substring match, so brand "acme" marks both "Acme
                            // shoes" and "acmeshop"; the first match ends the loop.
                            if (data.Keyword.IndexOf(brandKeyword, StringComparison.InvariantCultureIgnoreCase) != -1)
                            {
                                data.Branded = true;
                                break;
                            }
                        }
                    }

                    gscData.Add(data);
                }
                catch
                {
                }
            }

            DataReceived?.Invoke(gscData);
        }
    }
}
