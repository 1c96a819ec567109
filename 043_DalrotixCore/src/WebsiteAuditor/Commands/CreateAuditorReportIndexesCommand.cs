/*
 * Builds a list of CREATE INDEX IF NOT EXISTS statements for one audit crawl's report tables, then
 * runs them one at a time against a database session with progress messages, and can finish with
 * ANALYZE. Execute clears IndexSql, fills it through the public ProcessIndexes(), then hands it to
 * the private overload, which takes the progress total from the list size and runs each statement
 * through CreateIndex. The crawl's settings decide which groups of indexes are added. The count
 * ranges from 19, with every option off and a non-browser crawler, to 58, with every option on and
 * the browser crawler. The counters _total and _processed are shared between the execution loop
 * and the final analyze message.
 */
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class CreateAuditorReportIndexesCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Used only by CreateIndex, to record unusually long index builds with this class as the log
    /// context.
    /// </summary>
    private readonly Serilog.ILogger _logger = Logging.LoggerInstance.Logger.ForContext<CreateAuditorReportIndexesCommand>();

    /// <summary>
    /// Supplies the Settings flags that choose which indexes are added, plus the CacheType and the
    /// audit and crawl ids used when logging slow builds.
    /// </summary>
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    /// <summary>
    /// When true, Execute calls AnalyzeDatabase after every index has been created.
    /// </summary>
    private readonly bool _analyze;
    
    public bool HasErrors { get; }

    public List<string> Errors { get; }

    /// <summary>
    /// Statements run in the order they are added here. The setter is public, and Execute replaces
    /// the list with an empty one before filling it again.
    /// </summary>
    public List<string> IndexSql { get; set; } = [];

    /// <summary>
    /// Set from IndexSql.Count just before the loop, so it is the denominator for every progress
    /// message, including the analyze one.
    /// </summary>
    private int _total;

    /// <summary>
    /// Counts indexes already created. It goes up after each CreateIndex returns, so while a
    /// statement runs it equals that statement's zero-based position.
    /// </summary>
    private int _processed;
    
    /// <summary>
    /// The message callback and the cancellation token go to the base class; the crawl and the
    /// analyze flag are only stored here.
    /// </summary>
    public CreateAuditorReportIndexesCommand(WebsiteAuditCrawl websiteAuditCrawl, bool analyze, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _analyze = analyze;
    }
    
    /// <summary>
    /// The list must be built before the loop, because the total comes from its count. ANALYZE runs
    /// last so that the statistics cover the indexes just created.
    /// </summary>
    public override void Execute(IDatabaseSession databaseSession)
    {
        // ProcessIndexes only appends, so without this reset a second Execute would run the
        // previous call's statements again as well.
        IndexSql = [];
        
        // so there are some indexes that sit on tables individual to each audit, and these can be created upfront
        // all other indexes sit on hash tables that need to be created during the audit, thus we need to store them
        // so they can be created after the audit has finished though gah
        
        ProcessIndexes();
        
        // Each statement uses IF NOT EXISTS, so the database skips indexes that already exist
        // instead of failing. An exception from CreateIndex leaves the loop, so the later
        // statements and ANALYZE are not reached.
        ProcessIndexes(databaseSession);

        if (_analyze)
        {
            // ANALYZE is necessary to recalculate statistics on indexes, otherwise
            // queries will likely need hints to access those indexes
            SendMessage("Analysing database statistics", _processed, _total);
            // Sent with _processed equal to _total, for example 39 of 39 when, of the optional
            // groups, only duplicate-content checks are on.
            AnalyzeDatabase(databaseSession);
        }
    }

    /// <summary>
    /// Only appends to IndexSql and touches no database, so it can be called alone to collect the
    /// SQL. Calling it twice without clearing the list adds every statement a second time.
    /// </summary>
    public void ProcessIndexes()
    {
        // for use by other queries that reference the crawl_source
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_InternalFollowInlinkCount on UrlResource (UrlType, CrawlStatus, ContentType, InternalFollowInlinkCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
                
        // for UrlRank by inlinks calculation
        AddIndex("CREATE INDEX IF NOT EXISTS IX_UrlResource_InlinkPercentile\r\nON UrlResource (UrlType, InternalFollowedInlinkUrlCount)\r\nWHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0");
        
        // for HelperHints
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_CrawlStatusIsInternalLocation on Link (CrawlStatus,IsInternal,Location)");
        
        // Shares the leading CrawlStatus and IsInternal columns with the Location index above and
        // with the next one; the three differ only in their third column.
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_CrawlStatusIsInternalIsMalformed on Link (CrawlStatus,IsInternal,IsMalformed)");
        
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_CrawlStatusIsInternalIsJavaScript on Link (CrawlStatus,IsInternal,IsJavaScript)");
        
        AddIndex("CREATE INDEX IF NOT EXISTS index_CrawlStatusDepth on UrlResource (CrawlStatus, Depth)");

        // Partial index: only internal links with a bookmark where BookmarkToSelf is 0 are stored,
        // keyed by the three hash columns and the bookmark.
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_ContainsBookmarksToInternalUrl on Link (ParentUrlHash, HrefHash, HtmlNodeParentUrlTextHash, Bookmark) WHERE IsInternal = 1 AND ContainsBookmark = 1 AND BookmarkToSelf = 0");
        
        // BookmarkFound IS NOT NULL keeps every row that has any BookmarkFound value and leaves
        // out rows where it was never set.
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_ContainsBrokenBookmarks on Link (ParentUrlHash, HrefHash, HtmlNodeParentUrlTextHash, Bookmark, BookmarkFound) WHERE IsInternal = 1 AND BookmarkFound IS NOT NULL");
        
        // on things like error pages
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatus_UrlRank on UrlResource (UrlType, CrawlStatus, InternalFollowedInlinkUrlPercentile) WHERE UrlType = 0 AND InternalFollowedInlinkUrlPercentile IS NOT NULL");
        
        // primarily for depth lists
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Depth_UrlRank on UrlResource (UrlType, Depth, InternalFollowedInlinkUrlPercentile) WHERE UrlType = 0 AND InternalFollowedInlinkUrlPercentile IS NOT NULL");
        
        // for various
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Indexable_UrlRank on UrlResource (UrlType, Indexable, InternalFollowedInlinkUrlPercentile) WHERE UrlType = 0 AND InternalFollowedInlinkUrlPercentile IS NOT NULL");
        
        // Adds a single index, and only when accessibility checks are on.
        if (_websiteAuditCrawl.Settings.DoAccessibility)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_AccessibilityViolations on UrlResource (AccessibilityViolations) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        }
        
        // This block adds 20 indexes. The near-duplicate indexes are nested inside it, so they
        // also need this flag.
        if (_websiteAuditCrawl.Settings.DoDuplicateContent)
        {
            // Each kind of duplicate gets a count-only index that drops negative counts (>= 0),
            // paired with the hash, count, Id index on the next line.
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateUrlCount on UrlResource (DuplicateUrlCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateUrlCount >= 0");
            // Leads with the hash column and stores only rows whose hash is not null, with the
            // count and Id carried alongside.
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdNormalisedUrlHashDuplicateUrlCount on UrlResource (NormalisedUrlHash, DuplicateUrlCount, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND NormalisedUrlHash IS NOT NULL");

            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateTitleAndMetaDescriptionCount on UrlResource (DuplicateTitleAndMetaDescriptionCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateTitleAndMetaDescriptionCount >= 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdMetaDescriptionHashDuplicateTitleAndMetaDescriptionCount on UrlResource (MetaDescriptionHash, DuplicateTitleAndMetaDescriptionCount, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND MetaDescriptionHash IS NOT NULL");
            
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateTitleCount on UrlResource (DuplicateTitleCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateTitleCount >= 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdTitleHashDuplicateTitleCount on UrlResource (TitleHash, DuplicateTitleCount, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TitleHash IS NOT NULL");
            
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateMetaDescriptionCount on UrlResource (DuplicateMetaDescriptionCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateMetaDescriptionCount >= 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdMetaDescriptionHashDuplicateMetaDescriptionCount on UrlResource (MetaDescriptionHash, DuplicateMetaDescriptionCount, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND MetaDescriptionHash IS NOT NULL");
            
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateH1Count on UrlResource (DuplicateH1Count) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateH1Count >= 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdHeader1HashDuplicateH1Count on UrlResource (Header1Hash, DuplicateH1Count, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND Header1Hash IS NOT NULL");
            
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateContentCount on UrlResource (DuplicateContentCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateContentCount >= 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IdHtmlTextHashDuplicateContentCount on UrlResource (HtmlTextHash, DuplicateContentCount, Id) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND HtmlTextHash IS NOT NULL");
            
            // The same duplicate counts are indexed again with UrlType as the leading column and
            // the same partial filter.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateContentCount on UrlResource (UrlType, DuplicateContentCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateContentCount >= 0");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateH1Count on UrlResource (UrlType, DuplicateH1Count) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateH1Count >= 0");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateMetaDescriptionCount on UrlResource (UrlType, DuplicateMetaDescriptionCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateMetaDescriptionCount >= 0");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateTitleAndMetaDescriptionCount on UrlResource (UrlType, DuplicateTitleAndMetaDescriptionCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateTitleAndMetaDescriptionCount >= 0");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateTitleCount on UrlResource (UrlType, DuplicateTitleCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateTitleCount >= 0");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeDuplicateUrlCount on UrlResource (UrlType, DuplicateUrlCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND DuplicateUrlCount >= 0");
            
            // for observation check
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HasDuplicateContent on UrlResource (HasDuplicateContent) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND HasDuplicateContent = 1");

            // Unlike the HtmlTextHash pair above, this one leads with the count and is keyed on
            // BodyTextHash.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_DuplicateContentCount_BodyTextHash  ON UrlResource (DuplicateContentCount, BodyTextHash, Id) WHERE DuplicateContentCount >= 0 AND UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            
            // Needs DoDuplicateContent, DoNearDuplicateContent and SkipLargeSiteChecks false
            // together. Turning on large-site skipping drops these three indexes even when
            // near-duplicate checks are enabled.
            if (_websiteAuditCrawl.Settings.DoNearDuplicateContent && !_websiteAuditCrawl.Settings.SkipLargeSiteChecks)
            {
                AddIndex(
                    "CREATE INDEX IF NOT EXISTS index_UrlResource_NearDuplicateContent on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,Minhash,DuplicateContentCount,DuplicateTextCount,WordCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
                // These two index the NearDuplicateContent table rather than UrlResource.
                AddIndex(
                    "CREATE INDEX IF NOT EXISTS index_NearDuplicateContent_Hash on NearDuplicateContent (Hash)");
                AddIndex(
                    "CREATE INDEX IF NOT EXISTS index_NearDuplicateContent_UrlId on NearDuplicateContent (UrlId)");
            }
        }
        
        // From here to the frontend block, indexes are added for every crawl whatever the
        // settings.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeRedirectStatusUrlType on UrlResource (UrlType, RedirectStatus, RedirectUrlStatusCode)");
            
        // for proactively affects consistency check
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlSourceInternalFollowInlinkCount on UrlResource (UrlType,CrawlSource,InternalFollowInlinkCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");

        // for canonicals consistency check
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeUrlSourceInternalInlinkCountCrawlSource on UrlResource (UrlType, UrlSource, InternalInlinkCount, CrawlSource) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        
        // for titles and H1s consistency check
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeContentTypeIndexableInternalFollowedInlinkUrlCount on UrlResource (UrlType, ContentType, Indexable, InternalFollowedInlinkUrlCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND InternalFollowedInlinkUrlCount >= 0");
        AddIndex("CREATE INDEX IF NOT EXISTS index_Link_CrawlStatus_IsInternal_ParentUrlHash on Link(CrawlStatus, IsInternal, ParentUrlHash)");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatusRedirectFromUrlHashRedirectStatus on UrlResource (CrawlStatus, RedirectFromUrlHash, RedirectStatus)");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHashRedirectStatus on UrlResource (UrlHash, RedirectStatus)");
        // Nine frontend indexes. Each is partial on its own column being NOT NULL, so rows without
        // that budget value take no space in it.
        if (_websiteAuditCrawl.Settings.DoFrontend)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetDocument on UrlResource (PerformanceBudgetDocument) WHERE PerformanceBudgetDocument IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetStyleSheet on UrlResource (PerformanceBudgetStyleSheet) WHERE PerformanceBudgetStyleSheet IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetScript on UrlResource (PerformanceBudgetScript) WHERE PerformanceBudgetScript IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetImage on UrlResource (PerformanceBudgetImage) WHERE PerformanceBudgetImage IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetMedia on UrlResource (PerformanceBudgetMedia) WHERE PerformanceBudgetMedia IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetFont on UrlResource (PerformanceBudgetFont) WHERE PerformanceBudgetFont IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetThirdParty on UrlResource (PerformanceBudgetThirdParty) WHERE PerformanceBudgetThirdParty IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetOther on UrlResource (PerformanceBudgetOther) WHERE PerformanceBudgetOther IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceBudgetTotal on UrlResource (PerformanceBudgetTotal) WHERE PerformanceBudgetTotal IS NOT NULL");
        }
        
        // Added for every crawl, on the HtmlTemplate table.
        AddIndex("CREATE INDEX IF NOT EXISTS index_HtmlTemplate_TemplateNumber on HtmlTemplate(TemplateNumber)");
        
        // For RenderedRobots checks

        if (_websiteAuditCrawl.Settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Browser)
        {
            // Render status columns matter only to the browser crawler, so other crawler types skip
            // these indexes.
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CanonicalRenderStatus on UrlResource (UrlType, ContentType, CanonicalRenderStatus) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangRenderStatus on UrlResource (UrlType, ContentType, HreflangRenderStatus) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_TitleRenderStatus on UrlResource (UrlType, ContentType, TitleRenderStatus) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_MetaDescriptionRenderedStatus on UrlResource (UrlType, ContentType, MetaDescriptionRenderedStatus) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_MetaRobotsRenderStatus on UrlResource (UrlType, ContentType, MetaRobotsRenderStatus) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_IsJavaScript_IsInternal_CrawlStatus on Link (IsJavaScript, IsInternal, CrawlStatus)");
        }
    }
    
    private void ProcessIndexes(IDatabaseSession databaseSession)
    {
        // Taken from whatever IndexSql holds at this point, which includes anything a caller put
        // there through the public setter.
        _total = IndexSql.Count;

        foreach (var indexSql in IndexSql)
        {
            // The message shows the count before the current index is built, so with 39 statements
            // it runs from 0 of 39 to 38 of 39.
            SendMessage($"Re-indexing database tables {_processed} of {_total}", _processed, _total);
            CreateIndex(databaseSession, indexSql);
            // Incremented only when CreateIndex returns without an exception.
            _processed++;
        }
    }
    
    private void AddIndex(string indexSql) => IndexSql.Add(indexSql);

    /// <summary>
    /// Times one statement and logs it only when slow. The statement itself runs through
    /// ExecuteIndex with null as its third argument.
    /// </summary>
    private void CreateIndex(IDatabaseSession databaseSession, string indexSql)
    {
        var watch = ValueStopwatch.StartNew();

        ExecuteIndex(databaseSession, indexSql, null);

        var elapsed = watch.GetElapsedTime();
        // The threshold below is compared in minutes, while the log line reports milliseconds.
        var elapsedMinutes = elapsed.TotalMinutes;

        // Log for long indexes, at least for resource pressure debug mode
        if (_websiteAuditCrawl.CacheType != Dalrotix.Core.Crawler.PageScheduler.PageSchedulerCacheType.InMemory && elapsedMinutes > 1800d)
        {
            // Logged only when the crawl's cache type is not InMemory and the build took more than
            // 1800 minutes. IndexCount is _processed, this statement's zero-based position,
            // because the increment comes after the return. The elapsed time is read again here,
            // so the logged value can be slightly larger than elapsedMinutes.
            _logger.Information(
                "Finished index {IndexCount} for {WebsiteAuditId}/{WebsiteAuditCrawlId} in {ElapsedMs}ms",
                _processed, _websiteAuditCrawl.WebsiteAuditId, _websiteAuditCrawl.Id,
                (long)watch.GetElapsedTime().TotalMilliseconds);
        }
    }}
