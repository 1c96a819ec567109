/*
 * Builds a HintStatistics summary for one website audit crawl by running a fixed series of
 * counting queries against the crawl database. Execute first loads every HTML template into a
 * dictionary keyed by template number, then queues the URL-counting actions and runs them one at a
 * time through ProcessCommands, and then runs further steps gated by the crawl settings. The two
 * large-table readers page through UrlResource in Id windows of 50,000 rows and add to counters on
 * the shared _statistics object, or on a per-template statistics object. The last steps build
 * coverages and then pass the filled statistics and settings to HintScoreCalculator.Scores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System.Threading;
using Serilog;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// The crawl whose Id is stamped on the result and whose settings are copied into
        /// _settings.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Holds the crawl settings that Execute reads to decide which optional steps run.
        /// </summary>
        private readonly WebsiteAuditCrawlSettings _settings;
        /// <summary>
        /// Auditor configuration; ExternalUrls reads its ExternalUrls and SubDomainUrls flags to
        /// decide whether external rows are counted in detail.
        /// </summary>
        private readonly IWebsiteAuditorConfiguration _configuration;
        /// <summary>
        /// True only when the crawl settings name the Chrome crawler type; it is fixed at
        /// construction.
        /// </summary>
        private readonly bool _isChromeCrawl;
        /// <summary>
        /// The single result object that every step writes into and that Execute returns, even when
        /// a step throws.
        /// </summary>
        private readonly HintStatistics _statistics;
        /// <summary>
        /// Filled by FetchHtmlTemplates and read by IntneralHtmlUrls, so it must be loaded before
        /// any queued action runs.
        /// </summary>
        private Dictionary<int, HtmlTemplate> _htmlTemplates;
        private int _urlsWithAmpHash;
        private int _internalUrlsExcludingAmp;
        private int _internalSuccessfulHtmlAndResourceUrls;

        /// <summary>
        /// Public and settable, so a caller can replace the three default types after construction.
        /// </summary>
        public List<UrlType> PerformanceUrlTypes { get; set; }

        /// <summary>
        /// 负责保存所有的异步model
        /// </summary>
        private List<Action<IDbConnection>> _actions = new List<Action<IDbConnection>>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="websiteAuditCrawl"></param>
        /// <param name="configuration"></param>
        /// <param name="auditLogger"></param>
        public HintStatisticsQuery2(WebsiteAuditCrawl websiteAuditCrawl, IWebsiteAuditorConfiguration configuration, ILogger auditLogger) : base(auditLogger)
        {
            // No null check is made here; a null crawl fails at the next line when Settings is
            // read.
            _websiteAuditCrawl = websiteAuditCrawl;
            _settings = websiteAuditCrawl.Settings;
            _configuration = configuration;
            _isChromeCrawl = _websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Chrome;
            // The crawl Id is the only value set up front; every count starts at its default and
            // is filled in by Execute.
            _statistics = new HintStatistics()
            {
                WebsiteAuditCrawlId = websiteAuditCrawl.Id
            };

            // Starts with three URL types: Internal, InternalResource and ExternalResource.
            PerformanceUrlTypes = new List<UrlType>
            {
                UrlType.Internal,
                UrlType.InternalResource,
                UrlType.ExternalResource
            };

            // Stays empty until Execute calls FetchHtmlTemplates.
            _htmlTemplates = new Dictionary<int, HtmlTemplate>();
        }

        /// <summary>
        /// Executes the query, returning all statistics for hints.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public HintStatistics Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Every step runs inside this try, so the first exception skips all later steps and
            // the partly filled statistics are still returned.
            try
            {
                // Runs before the actions are queued because IntneralHtmlUrls looks up templates
                // by number and would throw KeyNotFoundException on an empty dictionary.
                FetchHtmlTemplates(connection);
                // Actions are only queued here; none of them touches the connection until
                // ProcessCommands runs them in the order they were added.
                _actions.Add(IntneralHtmlUrls);

                _actions.Add(ExternalUrls);

                _actions.Add(Amp);
                _actions.Add(International);
                _actions.Add(ResourceUrls);
                _actions.Add(RedirectedUrls);
                _actions.Add(InternalUrls);
                _actions.Add(InternalAndInternalResoucesUrls);
                // Runs the queued actions on the passed connection and clears the queue, so
                // calling Execute again queues the same actions afresh.
                ProcessCommands(connection);

                // Google Analytics speed figures are gathered only when both analytics and
                // frontend collection were enabled for the crawl.
                if (_settings.DoGoogleAnalytics && _settings.DoFrontend)
                {
                    GoogleAnalyticsSpeedStatistics(connection);
                }

                // Response and download times depend only on the frontend flag.
                if (_settings.DoFrontend)
                {
                    ResponseAndDownloadTimes(connection);
                }

                CrawlData(connection);

                // Keyword totals need both keyword analysis and Search Console enabled, while
                // organic visits below need only one of the two sources.
                if (_settings.DoKeywordsAnalysis && _settings.DoGoogleSearchConsole)
                {
                    KeywordTotals(connection);
                }

                if (_settings.DoGoogleAnalytics || _settings.DoGoogleSearchConsole)
                {
                    TotalOrganicVisits(connection);
                }

                Sitemaps(connection);
                Links(connection);
                // Runs after every counting step, so coverages are built from the complete
                // counters.
                BuildCoverages();
                // Scoring comes last and receives the same statistics object that Execute returns.
                HintScoreCalculator.Scores(_statistics, _settings);
            }
            catch (Exception ex)
            {
                // The exception is logged at fatal level and not rethrown, so the caller gets back
                // a statistics object that may be only partly filled.
                Logger.Fatal(ex, "An error occurred whilst build hint statistics");
            }

            // The same instance is returned on success and on failure.
            return _statistics;
        }

        /// <summary>
        /// Runs every queued action one at a time, then empties the queue.
        /// </summary>
        private void ProcessCommands(IDbConnection connection)
        {
            // The actions share one connection and one statistics object, so only one may run at a
            // time; the loop below blocks on Wait until the running action releases its slot.
            var max = 1;
            // The semaphore is disposed only after Task.WaitAll returns, so no running task can
            // release it after disposal.
            using (var concurrencySemaphore = new SemaphoreSlim(max))
            {
                //存储所有启动的Task
                var docTask = new List<Task>();
                foreach (var action in _actions)
                {
                    // Waiting before the task starts, rather than inside it, means no more than
                    // max tasks are ever created ahead of a free slot.
                    concurrencySemaphore.Wait();
                    // Each action runs on a thread-pool task, but the Wait above keeps at most one
                    // of them running, so the actions run one after another in queue order.
                    var t = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // An action may throw; the finally block still frees the slot, and the
                            // exception comes back wrapped in an AggregateException from
                            // Task.WaitAll, which the catch in Execute logs.
                            action(connection);
                        }
                        finally
                        {
                            concurrencySemaphore.Release();
                        }
                    });
                    docTask.Add(t);
                }
                // Blocks until every started task has finished, so nothing after ProcessCommands
                // in Execute overlaps a queued action.
                Task.WaitAll(docTask.ToArray());
            }
            // Emptying the list means the same actions are not run a second time if
            // ProcessCommands is called again.
            _actions?.Clear();
        }

        private void FetchHtmlTemplates(IDbConnection connection)
        {
            // Reads every template row with no filter.
            var templates = connection.Query<HtmlTemplate>("SELECT * FROM HtmlTemplate");
            foreach (var template in templates)
            {
                // Each template is deserialized before it is stored, so IntneralHtmlUrls gets
                // templates that have already been deserialized.
                template.Deserialize();

                // Dictionary.Add throws ArgumentException if two rows share a TemplateNumber; that
                // exception is caught and logged in Execute.
                _htmlTemplates.Add(template.TemplateNumber, template);
            }
        }

        private void ExternalUrls(IDbConnection connection)
        {
            // The total count is recorded before the configuration check below, so ExternalUrls is
            // reported even when the detailed counters are skipped.
            _statistics.ExternalUrls = connection.ExecuteScalar<int>(
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (1,2,5)");

            // With no matching rows there is nothing to page through, so the MIN and MAX queries
            // below are never run.
            if (_statistics.ExternalUrls == 0)
            {
                return;
            }

            // if this crawl was not set to crawl external URLs then we just skip all the stats for external
            if (!_configuration.ExternalUrls && !_configuration.SubDomainUrls)
            {
                return;
            }

            // Window size for the paging loop; each query reads at most this many Ids.
            var eachRows = 50000;

            // Upper bound used only to decide when an empty window means the end of the data.
            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (1,2,5)");

            // Despite its name, pageCount holds the lower Id of the current window, starting at
            // the smallest matching Id.
            var pageCount = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (1,2,5)");
            // Exclusive upper bound of the first window, for example 10 + 50000 = 50010 when the
            // smallest Id is 10.
            var max = pageCount + eachRows;

            //查询外部URL
            while (true)
            {
                // The bounds are copied before being advanced below, so the query and the end
                // check both use the window that was actually read.
                var tempId = pageCount;
                var tempMaxId = max;
                // Only the four columns used by the counters are selected; the Ids are integers
                // read from the database, not user text.
                var externalUrls = connection.Query<UrlResource>($@"SELECT 
                                                                ContentType,
                                                                CrawlStatus,
                                                                IsSubDomain,
                                                                UrlSource
                                                                FROM UrlResource WHERE  Id >= {tempId} AND Id < {tempMaxId} AND UrlType IN (1,2,5)");

                // The window advances before the empty check, so the continue below moves on to
                // the next window instead of repeating this one.
                pageCount = max;
                max = pageCount + eachRows;

                // Ids may have gaps, so an empty window does not by itself mean the end. With
                // smallest Id 10 and largest 120000, the windows are [10,50010), [50010,100010),
                // [100010,150010) and then [150010,200010). The loop stops at the first empty
                // window whose end is at or beyond 120000.
                if (!externalUrls.HasItems())
                {
                    if (tempMaxId >= maxId)
                        break;
                    continue;
                }

                #region add statistics details

                //将所有的值循环添加进去
                foreach (var urlResources in externalUrls)
                {
                    // Subdomain rows are counted whatever their content type or crawl status.
                    if (urlResources.IsSubDomain == true)
                    {
                        _statistics.SubDomainUrls++;
                    }

                    // HTML rows are counted whatever their status, while downloads are counted as
                    // non-HTML only when their crawl succeeded; other content types add to neither
                    // counter.
                    if (urlResources.ContentType == ContentType.HTML)
                    {
                        _statistics.ExternalHtmlUrls++;
                    }
                    else if (urlResources.CrawlStatus == CrawlStatus.Success && urlResources.ContentType == ContentType.Download)
                    {
                        _statistics.ExternalNonHtmlUrls++;
                    }

                    // Statuses not listed here add to no status counter. Each broken status adds
                    // to its own counter and to ExternalBrokenUrls. For example, a not-found row
                    // found through an anchor adds one to ExternalNotFoundUrls, ExternalBrokenUrls
                    // and AllBrokenLinks.
                    switch (urlResources.CrawlStatus)
                    {
                        case CrawlStatus.Success:
                            _statistics.ExternalSuccessfulUrls++;
                            break;
                        case CrawlStatus.NotFound:
                            _statistics.ExternalNotFoundUrls++;
                            _statistics.ExternalBrokenUrls++;

                            // AllBrokenLinks counts only broken rows whose source is an anchor,
                            // not broken rows found through other sources.
                            if (urlResources.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }

                            break;
                        case CrawlStatus.Error:
                            _statistics.ExternalBrokenUrls++;
                            _statistics.ExternalErrorUrls++;

                            if (urlResources.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }

                            break;
                        case CrawlStatus.Forbidden:
                            _statistics.ExternalForbiddenUrls++;
                            _statistics.ExternalBrokenUrls++;

                            if (urlResources.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                        case CrawlStatus.Timeout:
                            _statistics.ExternalTimedOutUrls++;
                            _statistics.ExternalBrokenUrls++;

                            if (urlResources.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// 对含有Internal类型的内部url统计
        /// </summary>
        /// <param name="connection"></param>
        private void IntneralHtmlUrls(IDbConnection connection)
        {
            // The same three filters are repeated in the MAX, MIN and page queries, so all four
            // queries cover the same set of rows.
            _statistics.InternalSuccessfulHtmlUrls = connection.ExecuteScalar<int>(
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

            // Returning here skips the MIN and MAX queries and all per-URL collection when no rows
            // match.
            if (_statistics.InternalSuccessfulHtmlUrls == 0)
            {
                return;
            }

            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

            // 由于数据库可能有上千万的数据，所以分批次处理，保证效率
            var tempPageCount = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
            // The first window covers Ids from the smallest matching Id up to 50,000 past it, with
            // the upper bound exclusive.
            var tempPageCountMax = tempPageCount + 50000;

            while (true)
            {
                var tempId = tempPageCount;
                var tempMaxId = tempPageCountMax;
                // The query runs with no transaction, and buffered: true loads the whole window
                // into memory, so the HasItems check and the foreach below read the same list
                // without querying again.
                var urls = connection.Query<UrlResource>($@"SELECT 
                                                                TemplateNumber,
                                                                AccessibilityViolations,
                                                                AccessKeys,
                                                                AriaAllowedAttr,
                                                                AriaHiddenBody,
                                                                AriaRequiredAttr,
                                                                AriaRequiredChildren,
                                                                AriaRequiredParent,
                                                                AriaRoles,
                                                                AriaValidAttr,
                                                                AriaValidAttrValue,
                                                                AttributeHasDoubleQuotes,
                                                                AttributeHasUnsafeCharacter,
                                                                AudioCaption,
                                                                BaseFontSize,
                                                                BaseFoundMoreThanOnce,
                                                                BaseFoundMoreThanOnceAndDiffers,
                                                                BaseUrlMalformedOrEmpty,
                                                                BodyElementContainsNoScript,
                                                                BrokenResourceCount,
                                                                ButtonName,
                                                                Bypass,
                                                                CharSetIsUtf8,
                                                                CharSetLocation,
                                                                CharSetMetaPositionInvalid,
                                                                ColorContrast,
                                                                Compression,
                                                                ConsoleMessages,
                                                                ContainPaginationsHtmlElementWithoutCanonical,
                                                                ContainsFormWithGetMethod,
                                                                ContainsInvalidHeadElements,
                                                                DefinitionList,
                                                                Dlitem,
                                                                DocumentCompatibilityModeInHeadAndHeadersDiffer,
                                                                DocumentCompatibilityModeLocation,
                                                                DocumentCompatibilityModeMetaPositionInvalid,
                                                                DocumentTitle,
                                                                DuplicateAttribute,
                                                                DuplicateContentCount,
                                                                DuplicateH1Count,
                                                                DuplicateHtmlIds,
                                                                DuplicateId,
                                                                DuplicateMetaDescriptionCount,
                                                                DuplicateTitleAndMetaDescriptionCount,
                                                                DuplicateTitleCount,
                                                                DuplicateUrlCount,
                                                                FileByteSize,
                                                                GoogleAnalyticsCodeCount,
                                                                GoogleTagManagerCount,
                                                                HasMultipleViewports,
                                                                HeadElementContainsNoScript,
                                                                HeadElementContainsNoScriptWithImage,
                                                                Header1Count,
                                                                Header1FoundMoreThanOnce,
                                                                Header1Length,
                                                                Header1WordCount,
                                                                HiddenImageCount,
                                                                HtmlHasLang,
                                                                HtmlLangValid,
                                                                HtmlResponseContainsContent,
                                                                IdenticalCssResources,
                                                                IdenticalJsResources,
                                                                ImageAlt,
                                                                ImageMapsCount,
                                                                ImageCount,
                                                                ImagesWithoutAltText,
                                                                IndexableStatus,
                                                                InputImageAlt,
                                                                IsMinified,
                                                                IsPartOfPaginationSeries,
                                                                JavaScriptErrors,
                                                                JavaScriptFileCount,
                                                                JavaScriptSyncFileCount,
                                                                Label,
                                                                LayoutTable,
                                                                LinkName,
                                                                List,
                                                                ListItem,
                                                                LoadsCriticalCssInHead,
                                                                LoadsCriticalCssInHeadFirst,
                                                                Marquee,
                                                                MaxNodeDepth,
                                                                MaxNodeWidth,
                                                                MetaDescriptionCount,
                                                                MetaDescriptionFoundMoreThanOnce,
                                                                MetaDescriptionLength,
                                                                MetaRefresh,
                                                                MetaViewport,
                                                                MissingViewport,
                                                                NearDuplicateCount,
                                                                ObjectAlt,
                                                                OffScreenImageCount,
                                                                OutgoingBrokenLinkCount,
                                                                OutgoingRedirectLinkCount,
                                                                OverWeightedWebfonts,
                                                                PageByteSize,
                                                                ResourcesWithEmptySrcOrHref,
                                                                ScaledImageCount,
                                                                SinglePointOfFailures,
                                                                SizeContentToViewport,
                                                                SkipLink,
                                                                SpecialCharacterNotEscaped,
                                                                StyleSheetsLoadedBeforeJavascript,
                                                                Tabindex,
                                                                TableFakeCaption,
                                                                TagPairMissing,
                                                                TapTargetsTooSmall,
                                                                TdHasHeader,
                                                                TdHeadersAttr,
                                                                ThHasDataCells,
                                                                TimeToFirstByte,
                                                                TitleCount,
                                                                TitleFoundMoreThanOnce,
                                                                TitleLength,
                                                                TitleMetaDescriptionDuplicated,
                                                                TooManyRequestsPerDomain,
                                                                TotalCssSize,
                                                                TotalImageSize,
                                                                TotalJsSize,
                                                                TotalNodes,
                                                                TotalWebfontSize,
                                                                TwitterCardCount,
                                                                UppercaseAttribute,
                                                                UppercaseTagName,
                                                                ValidHtml,
                                                                ValidLang,
                                                                VideoCaption,
                                                                VideoDescription,
                                                                ViewportError,
                                                                ViewportInitialScale,
                                                                ViewportMaximumScale,
                                                                ViewportMinimumScale,
                                                                ViewportUserScalable,
                                                                ViewportWidth,
                                                                WebfontCount,
                                                                SchemaEntities,
                                                                FailedSchemaEntities,
                                                                PassedSchemaEntities,
                                                                GoogleSearchFeatures,
                                                                FailedGoogleSearchFeatures,
                                                                PassedGoogleSearchFeatures,
                                                                SchemaValidationErrors,
                                                                GoogleSearchFeatureValidationErrors,
                                                                GoogleSearchFeatureValidationWarnings,
                                                                RenderBlockingSavings,
                                                                ResourcesDoNotUseHTTP2,
                                                                NextGenFormatSaving,
                                                                ProperlySizeImages,
                                                                DeferOffscreenImages
                                                                FROM UrlResource WHERE  Id >= {tempId} AND Id < {tempMaxId} AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1", transaction: null, buffered: true);

                // The bounds advance before the empty check so that skipping an empty window moves
                // forward; the same stop rule as in ExternalUrls applies, using the copied
                // tempMaxId.
                tempPageCount = tempPageCountMax;
                tempPageCountMax = tempPageCount + 50000;

                // An empty window ends the loop only once its upper bound has reached the largest
                // matching Id; otherwise the loop moves on to the next window.
                if (!urls.HasItems())
                {
                    if (tempMaxId >= maxId)
                        break;
                    continue;
                }

                // Each row is handed to six collectors in a fixed order, all given the same
                // statistics object for that row.
                foreach (var url in urls)
                {
                    HintStatistics statistics = null;

                    // A null or zero template number means the row has no template.
                    if (url.TemplateNumber.HasValue && url.TemplateNumber.Value != 0)
                    {
                        // Rows that share a template add to the same template-level statistics
                        // object, so its counts build up across every window of the loop. A
                        // template number missing from the dictionary throws KeyNotFoundException
                        // here.
                        statistics = _htmlTemplates[url.TemplateNumber.Value].HintStatistics;
                    }
                    else
                    {
                        // A row without a template gets a new object of its own, so its figures
                        // are not added to any template's statistics.
                        statistics =  new HintStatistics();
                    }

                    CollectOnPageUrlData(url, statistics);
                    CollectFrontendUrlData(url, statistics);
                    CollectDuplicateContentData(url, statistics);
                    CollectAccessibilityUrlData(url, statistics);
                    CollectStructuredData(url, statistics);
                    CollectPerformanceUrlData(url, statistics);
                }
            }
        }
    }
}
