/*
 * Builds the hint statistics for one website audit crawl by reading UrlResource rows through
 * Dapper and adding them up into a single HintStatistics object. Execute queues async steps in two
 * batches, and ProcessCommands runs each batch one step at a time over the same connection, so
 * every step can write into the shared _statistics without locking. The per-URL steps page through
 * rows by Id range, 50000 Ids at a time, rather than reading the whole table in one query. When
 * the SEO audit runs under a trial license, the rows are also counted per HTML template, and those
 * per-template statistics are scored and written back to the HtmlTemplate table inside the
 * caller's transaction. An exception from any step is logged, and whatever was counted before it
 * is still returned.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using static Dapper.SqlMapper;


namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Only the settings are read in CollectPerformanceUrlData; DoFrontend gates every
        /// performance counter there.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly WebsiteAuditCrawlSettings _settings;
        private readonly IWebsiteAuditorConfiguration _configuration;
        /// <summary>
        /// Computed once here from the crawler type so the steps do not have to read the settings
        /// again.
        /// </summary>
        private readonly bool _isChromeCrawl;
        /// <summary>
        /// The one result object that every queued step writes into. Steps never run at the same
        /// time, so its counters are incremented without locks.
        /// </summary>
        private readonly HintStatistics _statistics;
        /// <summary>
        /// Keyed by TemplateNumber and filled only by FetchHtmlTemplates. It stays empty unless the
        /// SEO audit runs under a trial license, and that turns off all per-template counting
        /// further down.
        /// </summary>
        private Dictionary<int, HtmlTemplate> _htmlTemplates;
        private int _urlsWithAmpHash;
        private int _internalUrlsExcludingAmp;
        private int _internalSuccessfulHtmlAndResourceUrls;
        /// <summary>
        /// Starts as Internal, InternalResource and ExternalResource. It is public and settable, so
        /// callers can replace the list before Execute runs.
        /// </summary>
        public List<UrlType> PerformanceUrlTypes { get; set; }

        /// <summary>
        /// The queue of pending steps. Each step takes the shared connection and returns a Task,
        /// and ProcessCommands runs the queue and then empties it, so it holds one batch at a time.
        /// </summary>
        private List<Func<IDbConnection, Task>> _actions = new List<Func<IDbConnection, Task>>();

        public HintStatisticsQuery4(
            WebsiteAuditCrawl websiteAuditCrawl, 
            IWebsiteAuditorConfiguration configuration, 
            ILogger auditLogger) : base(auditLogger)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _settings = websiteAuditCrawl.Settings;
            _configuration = configuration;
            _isChromeCrawl = _websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Chrome;
            // The crawl id is copied onto the statistics so the returned object identifies the
            // crawl it describes.
            _statistics = new HintStatistics { WebsiteAuditCrawlId = websiteAuditCrawl.Id };
            PerformanceUrlTypes = new List<UrlType>{ UrlType.Internal, UrlType.InternalResource, UrlType.ExternalResource };
            _htmlTemplates = new Dictionary<int, HtmlTemplate>();
        }

        /// <summary>
        /// The transaction is passed only to UpdateHtmlTemplates. The counting queries run on the
        /// bare connection. Execute blocks the calling thread until both batches are done, and it
        /// never throws, because the catch below logs any failure and the method still returns
        /// _statistics.
        /// </summary>
        public HintStatistics Execute(IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                // This must run before the first batch, because IntneralHtmlUrls reads
                // _htmlTemplates to decide whether to count per template. If it is called later,
                // the template counts stay at zero.
                FetchHtmlTemplates(connection);

                // The first batch does not depend on any settings flag. All eight steps run, one
                // at a time in the order they are added.
                _actions.Add(IntneralHtmlUrls);
                _actions.Add(ExternalUrls);                
                _actions.Add(Amp);
                _actions.Add(International);

                _actions.Add(ResourceUrls);
                _actions.Add(RedirectedUrls);

                _actions.Add(InternalUrls);
                _actions.Add(InternalAndInternalResoucesUrls);

                // Runs and clears the first batch. The second batch is only queued after this
                // returns, so its steps can read whatever the first batch left in _statistics.
                ProcessCommands(connection);

                // Google Analytics speed figures need both Google Analytics and frontend analysis
                // switched on. If either flag is off, the step is skipped.
                if (_settings.DoGoogleAnalytics && _settings.DoFrontend)
                {
                    _actions.Add(GoogleAnalyticsSpeedStatistics);
                }

                if (_settings.DoFrontend)
                {
                    _actions.Add(ResponseAndDownloadTimes);
                }

                // CrawlData is the only step in the second batch that is queued whatever the
                // settings say.
                _actions.Add(CrawlData);

                if (_settings.DoKeywordsAnalysis && _settings.DoGoogleSearchConsole)
                {
                    _actions.Add(KeywordTotals);
                }

                if (_settings.DoGoogleAnalytics || _settings.DoGoogleSearchConsole)
                {
                    _actions.Add(TotalOrganicVisits);
                }

                // Either crawling sitemaps or analysing them is enough to queue the sitemap step.
                if (_settings.CrawlSitemaps || _settings.DoSitemapAnalysis)
                {
                    _actions.Add(Sitemaps);
                }

                if (_settings.DoLinkAnalysis)
                {
                    _actions.Add(Links);
                }

                if (_settings.DoFrontend)
                {
                    _actions.Add(PerformanceScore);
                }

                // Only the steps whose flags passed above are in the queue here. With every flag
                // off, this batch runs CrawlData alone.
                ProcessCommands(connection);

                // Coverages and scores are computed after both batches have finished, so they see
                // every count the steps produced.
                BuildCoverages(_statistics);

                HintScoreCalculator.Scores(_statistics, _settings);

                // These are the same conditions FetchHtmlTemplates checks, plus a non-empty
                // dictionary, so this block only runs when templates were actually loaded.
                if (_configuration.DoSeoAudit && Application.Instance.Settings.LicenseType == LicenseType.Trial && _htmlTemplates.Count > 0)
                {
                    foreach (KeyValuePair<int, HtmlTemplate> pair in _htmlTemplates)
                    {
                        // A template whose HintStatistics is null was never counted into, so it is
                        // neither scored nor given coverages.
                        if (pair.Value?.HintStatistics != null)
                        {
                            BuildCoverages(pair.Value.HintStatistics);
                            HintScoreCalculator.Scores(pair.Value.HintStatistics, _settings);
                        }
                    }
                    // Writes every loaded template back, including those skipped just above
                    // because their statistics were null.
                    UpdateHtmlTemplates(connection, transaction);
                }      
            }
            catch (Exception e)
            {
                // A failing step reaches here as the AggregateException from Task.WaitAll. The
                // rest of that batch still runs, but any later batch, the coverages, the scores
                // and the template update are skipped.
                Logger.Fatal(e, "An error occurred whilst build hint statistics");
            }
            
            return _statistics;
        }

        /// <summary>
        /// Runs every queued step one at a time, then empties the queue.
        /// Execute calls this twice, and the second batch only starts once every step of the first
        /// batch has completed.
        /// </summary>
        private void ProcessCommands(IDbConnection connection)
        {
            // The steps share one connection and one statistics object, so only one may run at a time.
            int maxDegreeOfConcurrency = 1;
            // The semaphore is disposed only after Task.WaitAll returns, so no step can call
            // Release on a disposed semaphore.
            using (var concurrencySemaphore = new SemaphoreSlim(maxDegreeOfConcurrency))
            {
                List<Task> tasks = new List<Task>();
                foreach (Func<IDbConnection, Task> action in _actions)
                {
                    // Blocks the calling thread until the previous step has released the slot, so
                    // no more than one step ever runs at once.
                    concurrencySemaphore.Wait();

                    // StartNew with an async lambda returns a Task<Task>, and the outer task
                    // completes as soon as the lambda reaches its first await.
                    var t = Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            await action.Invoke(connection).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Releasing in finally frees the slot even when a step throws. Without
                            // it, a failed step would hold the slot and the Wait above could block
                            // forever.
                            concurrencySemaphore.Release();
                        }
                    });

                    // Unwrap gives a task that completes only when the step itself has finished.
                    // Without it, WaitAll could return while steps are still querying, and the
                    // second batch or the scoring would read incomplete counts.
                    tasks.Add(t.Unwrap());
                }

                // If several steps fail, WaitAll waits for all of them and then throws one
                // AggregateException that holds every failure.
                Task.WaitAll(tasks.ToArray());
            }

            // Clearing here means the second call in Execute runs only the newly queued steps and
            // does not repeat the first batch.
            _actions?.Clear();
        }

        /// <summary>
        /// Persists per-template statistics in two steps: each template is serialized first, so its
        /// SerializedHintStatistics holds the latest counts, and then the rows are updated inside
        /// the caller's transaction.
        /// </summary>
        private void UpdateHtmlTemplates(IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                // serialize
                foreach (HtmlTemplate template in _htmlTemplates.Values)
                {
                    // Serialize is called on every loaded template, including those whose
                    // HintStatistics is null.
                    template.Serialize();
                }

                // save
                connection.Execute("UPDATE HtmlTemplate SET SerializedHintStatistics = @SerializedHintStatistics WHERE Id = @Id",
                    _htmlTemplates.Values,
                    transaction);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads every HtmlTemplate row into _htmlTemplates, but only when the SEO audit runs under
        /// a trial license. Any error is swallowed and leaves the dictionary as far as it got,
        /// which can be empty, and that only turns off per-template counting.
        /// </summary>
        private void FetchHtmlTemplates(IDbConnection connection)
        { 
            if (!_configuration.DoSeoAudit || Application.Instance.Settings.LicenseType != LicenseType.Trial)
            {
                return;
            }

            try
            {
                // SELECT * maps every column onto HtmlTemplate. Deserialize is then called on each
                // template before it is stored.
                var templates = connection.Query<HtmlTemplate>("SELECT * FROM HtmlTemplate");
                foreach (HtmlTemplate template in templates)
                {
                    template.Deserialize();
                    // When two rows share a TemplateNumber, only the first one read is kept, so
                    // the dictionary never throws on a duplicate key.
                    if (!_htmlTemplates.ContainsKey(template.TemplateNumber))
                    {
                        _htmlTemplates.Add(template.TemplateNumber, template);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts every UrlResource row with UrlType 1, 2 or 5. It then pages through those rows to
        /// break the count down by subdomain, content type and crawl status, but only when the
        /// configuration asks for external or subdomain URLs.
        /// </summary>
        private async Task ExternalUrls(IDbConnection connection)
        {
            // External
            _statistics.ExternalUrls = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (1,2,5)").ConfigureAwait(false);

            // With no matching rows, the MIN and MAX queries below would have no Id to return, so
            // the step stops here and leaves every breakdown counter at zero.
            if (_statistics.ExternalUrls == 0)
            {
                return;
            }

            // Only the total is kept when neither external nor subdomain URLs are configured. The
            // breakdown counters then stay at zero.
            if (!(_configuration.ExternalUrls || _configuration.SubDomainUrls))
            {
                return;
            }
            
            // chunked fetching
            var interval = 50000;
            // MIN and MAX use the same filter as the count, so the paging walks only the Id span
            // that holds matching rows.
            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (1,2,5)").ConfigureAwait(false);
            int i = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (1,2,5)").ConfigureAwait(false);
            // Each page covers the half-open range from startId up to, but not including,
            // queryEndId. Consecutive pages share no Id and leave no gap between them.
            int endId = i + interval;

            while (true)
            {
                var startId = i;
                var queryEndId = endId;

                var urls = await connection.QueryAsync<UrlResource>(
                    $@"SELECT 
                                                                ContentType,
                                                                CrawlStatus,
                                                                IsSubDomain,
                                                                UrlSource
                                                                FROM UrlResource WHERE  Id >= {startId} AND Id < {queryEndId} AND UrlType IN (1,2,5)").ConfigureAwait(false);

                // The window moves forward before the empty check, so the continue below goes on
                // to the next range instead of querying the same one again.
                i = endId;
                endId = i + interval;

                // Gaps in the Ids can leave a page empty while higher Ids still match, so the loop
                // stops only at an empty page whose end has reached maxId. For example, with MIN 1
                // and MAX 120000, the pages are [1,50001), [50001,100001) and [100001,150001), and
                // then [150001,200001) comes back empty with 200001 >= 120000, so the loop ends.
                if (!urls.HasItems())
                {
                    if (queryEndId >= maxId)
                    {
                        break;
                    }
                    continue;
                }

                foreach (var url in urls)
                {
                    // Only rows whose IsSubDomain equals true are counted as subdomain URLs.
                    if(url.IsSubDomain == true)
                    {
                        _statistics.SubDomainUrls ++;
                    }

                    // HTML rows are counted whatever their crawl status, but non-HTML rows are
                    // counted only when they are downloads that crawled successfully. A failed
                    // download therefore appears in neither content counter.
                    if (url.ContentType == ContentType.HTML)
                    {
                        _statistics.ExternalHtmlUrls++;
                    }
                    else if (url.CrawlStatus == CrawlStatus.Success && url.ContentType == ContentType.Download)
                    {
                        _statistics.ExternalNonHtmlUrls++;
                    }

                    // NotFound, Error, Forbidden and Timeout each add to their own counter and to
                    // ExternalBrokenUrls, and also to AllBrokenLinks when the URL came from an
                    // anchor. For example, a Forbidden anchor adds one to ExternalForbiddenUrls,
                    // ExternalBrokenUrls and AllBrokenLinks. Any other status adds to none of
                    // these counters.
                    switch (url.CrawlStatus)
                    {
                        case CrawlStatus.Success:
                            _statistics.ExternalSuccessfulUrls++;
                            break;
                        case CrawlStatus.NotFound:
                            _statistics.ExternalNotFoundUrls++;
                            _statistics.ExternalBrokenUrls++;
                            if (url.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                        case CrawlStatus.Error:
                            _statistics.ExternalBrokenUrls++;
                            _statistics.ExternalErrorUrls++;
                            if (url.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                        case CrawlStatus.Forbidden:
                            _statistics.ExternalForbiddenUrls++;
                            _statistics.ExternalBrokenUrls++;
                            if (url.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                        case CrawlStatus.Timeout:
                            _statistics.ExternalTimedOutUrls++;
                            _statistics.ExternalBrokenUrls++;
                            if (url.UrlSource == UriSource.Anchor)
                            {
                                _statistics.AllBrokenLinks++;
                            }
                            break;
                    }
                }
            }
        }

        
        /// <summary>
        /// Counts UrlResource rows with UrlType 0, CrawlStatus 1 and ContentType 1, both overall
        /// and per loaded template. It then pages through the same rows and passes each one to six
        /// collectors, which write into the crawl's statistics and, where the row names a template,
        /// into that template's statistics as well.
        /// </summary>
        private async Task IntneralHtmlUrls(IDbConnection connection)
        {
            _statistics.InternalSuccessfulHtmlUrls = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0" + 
                    " AND CrawlStatus = 1" + 
                    " AND ContentType = 1").ConfigureAwait(false);

            // With no matching rows, there is nothing to page through, and the template counts are
            // left unset.
            if (_statistics.InternalSuccessfulHtmlUrls == 0)
            {
                return;
            }


            // Each template gets its own COUNT query, run one after another, with the template
            // number bound as a parameter.
            if (_htmlTemplates.Count > 0)
            {
                foreach (var pair in _htmlTemplates)
                {
                    // Templates without HintStatistics get no count, and they are skipped again
                    // during the row walk below.
                    if (pair.Value?.HintStatistics != null)
                    {
                        pair.Value.HintStatistics.InternalSuccessfulHtmlUrls = await connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0" +
                                " AND CrawlStatus = 1" +
                                " AND ContentType = 1" + 
                                " AND TemplateNumber == @TemplateNumber", new { TemplateNumber = pair.Key }).ConfigureAwait(false);
                    }
                }
            }

            // chunked fetching            
            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0" +
                                " AND CrawlStatus = 1" +
                                " AND ContentType = 1").ConfigureAwait(false);

            // The MIN and MAX here use the same filter as the count. The paging works like
            // ExternalUrls, with the 50000 interval written out inline.
            int i = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0" +
                                " AND CrawlStatus = 1" +
                                " AND ContentType = 1").ConfigureAwait(false);
            int endId = i + 50000;

            while (true)
            {
                var startId = i;
                var queryEndId = endId;

                // Only the columns named here are filled on each UrlResource, and every other
                // property keeps its default. Any column a collector reads must be added to this
                // list, or that collector will see only defaults.
                var urls = await connection.QueryAsync<UrlResource>(
                    $@"SELECT 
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
                                                                EfficientlyEncodeImages,
                                                                EfficientAnimatedContentSavings,
                                                                NextGenFormatSaving,
                                                                ProperlySizeImages,
                                                                DeferOffscreenImages,
                                                                FailedFontDisplayUrls,
                                                                UnCompressedTextResources,
                                                                UnMinifiedCss,
                                                                UnMinifiedJs,
                                                                ScriptsWithUnusedJs,
                                                                StyleSheetsWithUnusedCss,
                                                                ImagesWithoutDimensions,
                                                                ServeStaticAssetsWithAnEfficientCachePolicy,
                                                                TotalResourcesTransferSize,
                                                                PerformanceBudgetDocument,
                                                                PerformanceBudgetStyleSheet,
                                                                PerformanceBudgetScript,
                                                                PerformanceBudgetImage,
                                                                PerformanceBudgetMedia,
                                                                PerformanceBudgetFont,
                                                                PerformanceBudgetThirdParty,
                                                                PerformanceBudgetOther,
                                                                PerformanceBudgetTotal
                                                                FROM UrlResource WHERE Id >= {startId} AND Id < {queryEndId} AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1").ConfigureAwait(false);

                // The window moves forward before the empty check, for the same reason as in
                // ExternalUrls.
                i = endId;
                endId = i + 50000;

                if (!urls.HasItems())
                {
                    // An empty page inside the Id span is skipped, and the loop ends only at an
                    // empty page that reaches maxId.
                    if (queryEndId >= maxId)
                    {
                        break;
                    }
                    continue;
                }

                foreach (var url in urls)
                {
                    // Every matching row passes through all six collectors, always into the
                    // crawl-wide statistics first.
                    CollectOnPageUrlData(url, _statistics);
                    CollectFrontendUrlData(url, _statistics);
                    CollectDuplicateContentData(url, _statistics);
                    CollectAccessibilityUrlData(url, _statistics);
                    CollectStructuredData(url, _statistics);
                    CollectPerformanceUrlData(url, _statistics);
                    
                    // A missing template number, or a value of 0, means the row is counted only in
                    // the crawl-wide statistics. An empty template dictionary turns off this
                    // branch completely.
                    if (_htmlTemplates.Count > 0 && url.TemplateNumber.HasValue && url.TemplateNumber.Value != 0)
                    {
                        // Template Hints have a reference
                        var ts = _htmlTemplates[url.TemplateNumber.Value].HintStatistics;
                        // Rows are added to the template's statistics only when that template
                        // loaded with statistics, which matches the null checks used when the
                        // template counts were taken.
                        if (ts != null)
                        {
                            CollectOnPageUrlData(url, ts);
                            CollectFrontendUrlData(url, ts);
                            CollectDuplicateContentData(url, ts);
                            CollectAccessibilityUrlData(url, ts);
                            CollectStructuredData(url, ts);
                            CollectPerformanceUrlData(url, ts);
                        }
                    }
                }
            }
        }
    }
}
