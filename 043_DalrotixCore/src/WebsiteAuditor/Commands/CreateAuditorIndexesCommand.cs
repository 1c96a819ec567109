/*
 * Builds the list of index statements an audit database needs and runs them one at a time against
 * a database session, reporting progress as it goes. Execute first fills IndexSql with a core set
 * of UrlResource indexes plus groups switched on by the crawl's Settings flags, then walks that
 * list in order. Each statement is timed, and only those slower than a threshold are logged.
 * Progress text and counts go through the base command's SendMessage, and an optional
 * AnalyzeDatabase pass runs after the last statement when the analyze flag was set. Every CREATE
 * statement uses IF NOT EXISTS, so running the command again on the same database only builds
 * indexes whose names are absent.
 */
using Serilog;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

/// <summary>
/// Derives from ProcessDatabaseCommand, which receives the progress callback and cancellation
/// token. Execute is the only member here that touches the database, and the counters below hold
/// progress state on the instance across that call.
/// </summary>
public sealed class CreateAuditorIndexesCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Receives only the slow-index Information entries written by CreateIndex. The public
    /// constructor supplies the shared logger scoped to this class as source context, while the
    /// internal one lets a caller pass its own.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Per-instance cutoff compared with each statement's elapsed time. A statement is logged only
    /// when it takes strictly longer than this value.
    /// </summary>
    private readonly TimeSpan _slowIndexThreshold;
    /// <summary>
    /// Read when Execute runs, not when the command is built. Settings decides which optional index
    /// groups are queued, and Id is written into the slow-index log entry.
    /// </summary>
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    /// <summary>
    /// When true, ExecuteIndexes follows the last statement with one extra progress message and a
    /// call to AnalyzeDatabase.
    /// </summary>
    private readonly bool _analyze;
    /// <summary>
    /// Number of statements queued for this run. It is fixed by ExecuteIndexes before the loop, so
    /// every progress message carries the same denominator, DROP entries included.
    /// </summary>
    private int _total;
    /// <summary>
    /// Count of statements already executed. It is incremented only after CreateIndex returns, so a
    /// message sent before a statement reports the work finished so far, not the statement about to
    /// run.
    /// </summary>
    private int _processed;


    public bool HasErrors { get; }

    public List<string> Errors { get; }

    /// <summary>Generated index SQL statements, populated by <see cref="Execute"/>. Useful for tests.</summary>
    public List<string> IndexSql { get; set; }

    /// <summary>
    /// Indexes for the structured-data tables and the matching UrlResource lookups, kept as a
    /// public static list so callers can inspect them. AddIndexesToExecute appends them in this
    /// order only when Settings.DoSchema is true, which makes them the last statements to run.
    /// </summary>
    public static readonly IReadOnlyList<string> SchemaIndexSql = [
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_UrlHash on StructuredDataObject (UrlHash, ParentKey)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataProperty_UrlHash on StructuredDataProperty (UrlHash)",
        "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_SchemaEntities on UrlResource (UrlType, CrawlStatus, ContentType, SchemaEntities)",
        "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_SchemaValidationErrors on UrlResource (UrlType, CrawlStatus, ContentType, SchemaValidationErrors)",
        "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_GoogleSearchFeatures on UrlResource (UrlType, CrawlStatus, ContentType, GoogleSearchFeatures)",
        "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_GoogleSearchFeatureValidationErrors on UrlResource (UrlType, CrawlStatus, ContentType, GoogleSearchFeatureValidationErrors)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_Format on StructuredDataObject (Format)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_GoogleSearchFeature_Error_Format on StructuredDataObject (GoogleSearchFeature, Error, Format)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_SchemaType_UrlHash_SchemaValidationErrors on StructuredDataObject (SchemaType, UrlHash, SchemaValidationErrors)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_IsGoogleFeature_GoogleSearchFeature_UrlHash_GoogleValidationErrors on StructuredDataObject (IsGoogleFeature, GoogleSearchFeature, UrlHash, GoogleValidationErrors)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_SchemaValidationErrors on StructuredDataObject (SchemaValidationErrors)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataObject_ParentKey on StructuredDataObject (ParentKey)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataProperty_ObjectKey on StructuredDataProperty (ObjectKey)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataProperty_SchemaType_Error_Format on StructuredDataProperty (SchemaType, Error, Format)",
        "CREATE INDEX IF NOT EXISTS index_StructuredDataProperty_GoogleSearchFeature_Error_Format on StructuredDataProperty (GoogleSearchFeature, Error, Format)"
    ];

    /// <summary>
    /// Production entry point. It forwards to the internal constructor with the shared logger
    /// scoped to this class and the default slow-index threshold. The message callback and token go
    /// to the base class unchanged.
    /// </summary>
    public CreateAuditorIndexesCommand(WebsiteAuditCrawl websiteAuditCrawl, bool analyze, Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : this(websiteAuditCrawl, analyze, message,
            LoggerInstance.Logger.ForContext<CreateAuditorIndexesCommand>(),
            SlowIndexThreshold, cancellationToken)
    {
    }

    /// <summary>
    /// Full constructor that lets the caller choose the logger and threshold. For example, a test
    /// can pass TimeSpan.Zero so that any statement taking measurable time is logged. Arguments are
    /// stored as given, so a null crawl only surfaces when Execute reads its Settings.
    /// </summary>
    internal CreateAuditorIndexesCommand(WebsiteAuditCrawl websiteAuditCrawl, bool analyze, Action<string, int, int, int> message,
        ILogger logger, TimeSpan slowIndexThreshold, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _analyze = analyze;
        _logger = logger;
        _slowIndexThreshold = slowIndexThreshold;
    }

    /// <summary>
    /// Default slow-index cutoff of 60 seconds. It is declared below the constructors, but as a
    /// static field it is initialised before any instance exists, so the public constructor always
    /// sees 60 seconds and never a zero TimeSpan.
    /// </summary>
    internal static readonly TimeSpan SlowIndexThreshold = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Runs three fixed steps: reset the statement list, queue statements according to the crawl
    /// settings, then execute them. The session is used only in the last step, so nothing reaches
    /// the database until the full list is built and its count is known.
    /// </summary>
    public override void Execute(IDatabaseSession databaseSession)
    {
        // This must come first. IndexSql has no initializer, so AddIndex would fail on a null
        // list. Replacing the list on each call also keeps a second Execute from appending another
        // copy of every statement.
        IndexSql = new List<string>();
        AddIndexesToExecute();
        // Depends on the list being complete, because _total is taken from its count before the
        // first statement runs.
        ExecuteIndexes(databaseSession);
    }

    /// <summary>
    /// Queues statements in the order they will run: an unconditional core set on UrlResource,
    /// interleaved with blocks gated by Settings flags. Each flag only adds statements. A crawl
    /// with every flag off still gets the core UrlResource indexes. Order matters only where a DROP
    /// precedes a related CREATE; otherwise IF NOT EXISTS makes each statement independent of the
    /// others.
    /// </summary>
    private void AddIndexesToExecute()
    {
        // IF NOT EXISTS matches on the index name alone. Changing the columns of an existing
        // statement therefore has no effect on a database that already holds that name; the index
        // has to be renamed or dropped first.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Id on UrlResource (Id)");

        // basic index by url
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHash on UrlResource (UrlHash)");

        // index by url (for auto follow)
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Url on UrlResource (Url)");

        // index by url type
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType on UrlResource (UrlType)");

        // index by UrlType and Url (for batch url submission)
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_Url on UrlResource (UrlType, Url)");

        // index by UrlHash and IndexableStatus
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHash_IndexableStatus on UrlResource (UrlHash, IndexableStatus)");

        // index for host
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_Host ON UrlResource (UrlType, Host) WHERE UrlType = 2");

        // index by UrlType and HttpStatus
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_HttpStatus  ON UrlResource (UrlType, HttpStatus)  WHERE HttpStatus BETWEEN 100 AND 600");

        // index by UrlType, CrawlStatus, ContentType, and Indexable
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_Indexable on UrlResource (UrlType, CrawlStatus, ContentType, Indexable)");

        // index by UrlType, CrawlStatus, ContentType, and WordCount
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_WordCount on UrlResource (UrlType, CrawlStatus, ContentType, WordCount) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // index by UrlType, CrawlStatus, ContentType, and ContainsLoremIpsum
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_ContainsLoremIpsum on UrlResource (UrlType, CrawlStatus, ContentType, ContainsLoremIpsum) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // index by UrlType, CrawlStatus, ContentType, and OutgoingLinkCount
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_OutgoingLinkCount on UrlResource (UrlType, CrawlStatus, ContentType, OutgoingLinkCount) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // index by UrlType, CrawlStatus, ContentType, and IndexableStatus
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_IndexableStatus_WordCount on UrlResource (UrlType, CrawlStatus, ContentType, IndexableStatus, WordCount) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // index by UrlType, CrawlStatus, Protocol
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusProtocol on UrlResource (UrlType, CrawlStatus, Protocol)");

        // index for internal HTML lists
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHashCrawlStatusCrawlSource on UrlResource (UrlHash, CrawlStatus, CrawlSource)");

        // index for missing URL paths
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatus on UrlResource (CrawlStatus)");

        // word count ranges
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_WordCountRanges  ON UrlResource (UrlType, CrawlStatus, ContentType, WordCount) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // URL types with multiples
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeHeader1FoundMoreThanOnce on UrlResource (UrlType, Header1FoundMoreThanOnce) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
        // These partial indexes repeat the WHERE clause used throughout this method. A query can
        // use one only when its own filter implies UrlType = 0 AND CrawlStatus = 1 AND ContentType
        // = 1. A query that relaxes any of the three falls back to another index or a table scan.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeMetaDescriptionFoundMoreThanOnce on UrlResource (UrlType, MetaDescriptionFoundMoreThanOnce) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeTitleFoundMoreThanOnce on UrlResource (UrlType, TitleFoundMoreThanOnce) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // URL type with Title/MetaDescription Duplicated
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeTitleMetaDescriptionDuplicated on UrlResource (UrlType, TitleMetaDescriptionDuplicated) WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");

        // Speed up Attribute/HrefHash querying
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatusUrlHash on UrlResource (CrawlStatus, UrlHash)");

        // Session ID
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainsSessionIdParameters on UrlResource (UrlType, QueryStringContainsSessionIdParameters) WHERE UrlType = 0");
        // QueryStringParameters
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainsTrackingParameters on UrlResource (UrlType, QueryStringContainsTrackingParameters) WHERE UrlType = 0");
        // Each query-string flag gets its own two-column partial index restricted to UrlType = 0.
        // Rows of any other UrlType add no entries to these six indexes.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainRepetitiveParameters on UrlResource (UrlType, QueryStringContainRepetitiveParameters) WHERE UrlType = 0");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainsSortedParameters on UrlResource (UrlType, QueryStringContainsSortedParameters) WHERE UrlType = 0");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainsSearchParameters on UrlResource (UrlType, QueryStringContainsSearchParameters) WHERE UrlType = 0");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_QueryStringContainsPaginatedParameters on UrlResource (UrlType, QueryStringContainsPaginatedParameters) WHERE UrlType = 0");

        // The Spelling and SpellingError statements are queued only when the spell checker setting
        // is on. With it off, nothing in this method refers to those tables.
        if (_websiteAuditCrawl.Settings.SpellChecker)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_Spelling_UrlHashLocation on Spelling (UrlHash, Location)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_Spelling_Word on Spelling (Word)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_SpellingError_Word on SpellingError (Word, Urls, Count)");
        }

        // STUFF FOR DIRECTORY MAP
        // HTML SQL - note the optimisation of dropping Host from path functions
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphDirectoryNodes6 on UrlResource                (UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource, IsSubdomain) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        // Same filter and trailing columns as the statement above, but led by UrlPath, so lookups
        // by path can seek on it. The one above serves filters that start at UrlType.
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphDirectoryNodesIndexableStatus6 on UrlResource (UrlPath, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource, IsSubdomain) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphCrawlNodes6 on UrlResource                    (UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        // Leads with ParentUrlHash, so lookups by that column can use the index within the same
        // filtered set of rows.
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphCrawlNodesIndexableStatus6 on UrlResource     (ParentUrlHash, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");

        // Differentiate between http and https URLs
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_UrlHashWithoutProcotol on UrlResource (UrlType, CrawlStatus, UrlHashWithoutProcotol)");

        // These two are not partial indexes, so they cover rows of every UrlType and CrawlStatus.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Indexable_CrawlStatus on UrlResource (Indexable, ContentType)");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableStatusCrawlStatus on UrlResource (IndexableStatus, ContentType)");

        // The second statement extends the first with ContentType. A query fixing UrlType,
        // IndexableStatus and CrawlSource can use either one.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeIndexableStatusCrawlSource on UrlResource (UrlType, IndexableStatus, CrawlSource)");
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeIndexableStatusCrawlSourceContentType on UrlResource (UrlType, IndexableStatus, CrawlSource, ContentType)");

        // Not filtered, so canonical lookups by CanonicalUrlHash under a given UrlType and
        // CanonicalStatus cover every crawl status.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCanonicalStatusCanonicalUrlHash on UrlResource (UrlType, CanonicalStatus, CanonicalUrlHash)");
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlResourcePath on UrlResource (UrlType, CrawlStatus, ContentType, FoundInCrawl, Depth, IsSubdomain)");

        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlSourceCrawlStatus on UrlResource (UrlType,CrawlSource,CrawlStatus)");

        // to help "get page ids used as resources"
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlSourceIndexableStatus on UrlResource (CrawlSource,IndexableStatus)");

        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeContentTypeCanonicalStatusCanonicalIndexableStatus on UrlResource(UrlType, ContentType, CanonicalStatus, CanonicalIndexableStatus)");

        // TAG Analysis
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_TagAnalysis ON UrlResource (UrlType, CrawlStatus, ContentType, TitleLength, TitleCount, MetaDescriptionLength, MetaDescriptionCount, Header1WordCount, Header1Count)  WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
        // The three filtered columns lead, then the count and its length. A query that fixes
        // TitleCount can seek to it and scan a range of TitleLength. The next two statements
        // follow the same layout for meta descriptions and first headers.
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusContentTypeTitleCount on UrlResource (UrlType, CrawlStatus, ContentType,TitleCount,TitleLength) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusContentTypeMetaDescriptionCount on UrlResource (UrlType, CrawlStatus, ContentType,MetaDescriptionCount,MetaDescriptionLength) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusContentTypeHeader1Counton on UrlResource (UrlType, CrawlStatus, ContentType,Header1Count,Header1WordCount) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");

        // Check for Isolated Pages
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusContentTypeIsolatedReason on UrlResource (UrlType, CrawlStatus, ContentType, IsolatedReason) WHERE UrlType = 0 AND ContentType = 1");

        // Check for Soft 404 Phrases
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_ContainsSoft404Phrase on UrlResource (UrlType, ContentType, ContainsSoft404Phrase) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");

        // Duplicate-content lookups. Each index ends with the hash being compared, after the
        // status and pagination columns, so rows that share a hash sit next to each other within
        // each IndexableStatus and IsPartOfPaginationSeries group.
        if (_websiteAuditCrawl.Settings.DoDuplicateContent)
        {
            // This and the following hash indexes share the same first five columns and filter;
            // only the trailing hash differs. A query on those five columns alone can use any of
            // them.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableNormalisedUrlHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,NormalisedUrlHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableTitleHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,TitleHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableMetaDescriptionHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,MetaDescriptionHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableTitleHashMetaDescriptionHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,TitleHash,MetaDescriptionHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableHeader1HashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,Header1Hash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableHtmlTextHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,HtmlTextHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableBodyTextHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,BodyTextHash) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        }

        // A single-column partial index, so only rows inside the usual UrlType, ContentType and
        // CrawlStatus filter are stored.
        if (_websiteAuditCrawl.Settings.DoSecurity)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_HasSecurityIssues on UrlResource (HasSecurityIssues) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1");
        }

        // Besides the usual filter, this excludes rows whose AutoTemplateName is NULL, so the
        // index holds only pages that have a template name.
        AddIndex(
            "CREATE INDEX IF NOT EXISTS index_UrlResource_TemplateNumber_AutoTemplateName on UrlResource (TemplateNumber, AutoTemplateName) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND AutoTemplateName IS NOT NULL");

        // The IS NOT NULL conditions keep rows without a value out of these three indexes, so each
        // index's size tracks only the pages that have one.
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_BreadcrumbEnd ON UrlResource (BreadcrumbEnd ASC) WHERE BreadcrumbEnd IS NOT NULL");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Breadcrumb ON UrlResource (Breadcrumb ASC) WHERE Breadcrumb IS NOT NULL");
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PageGroupName ON UrlResource (CmsTemplateName ASC) WHERE CmsTemplateName IS NOT NULL");

        // URL SPEED INDEXES
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_TimeToFirstByte on UrlResource (TimeToFirstByte)");
        // The metric indexes below are queued only under DoFrontend, and each skips NULL values.
        // The TimeToFirstByte index above is queued regardless of this flag.
        if (_websiteAuditCrawl.Settings.DoFrontend)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_PerformanceScore on UrlResource (PerformanceScore) WHERE PerformanceScore IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_LargestContentfulPaint on UrlResource (LargestContentfulPaint) WHERE LargestContentfulPaint IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CumulativeLayoutShift on UrlResource (CumulativeLayoutShift) WHERE CumulativeLayoutShift IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_TimeToInteractive on UrlResource (TimeToInteractive) WHERE TimeToInteractive IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_FirstContentfulPaint on UrlResource (FirstContentfulPaint) WHERE FirstContentfulPaint IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_TotalBlockingTime on UrlResource (TotalBlockingTime) WHERE TotalBlockingTime IS NOT NULL");
        }

        // Duplicate Content Hashes
        if (_websiteAuditCrawl.Settings.DoDuplicateContent)
        {
            // Second DoDuplicateContent block: single-column indexes on each hash, skipping NULLs.
            // They are queued alongside the composite hash indexes added earlier under the same
            // flag.
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTextHash on UrlResource (HtmlTextHash) WHERE HtmlTextHash IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_BodyTextHash on UrlResource (BodyTextHash) WHERE BodyTextHash IS NOT NULL");

            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Header1Hash on UrlResource (Header1Hash) WHERE Header1Hash IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_MetaDescriptionHash on UrlResource (MetaDescriptionHash) WHERE MetaDescriptionHash IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_TitleHash on UrlResource (TitleHash) WHERE TitleHash IS NOT NULL");

            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_NormalisedUrlHash on UrlResource (NormalisedUrlHash) WHERE NormalisedUrlHash IS NOT NULL");
        }

        // Link Redirects/Chains/Loops
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatusRedirectUrlHash on UrlResource (CrawlStatus,RedirectUrlHash) WHERE RedirectUrlHash IS NOT NULL");

        // Both readability indexes skip NULL scores, so pages without a computed value add no
        // entries.
        if (_websiteAuditCrawl.Settings.DoReadability)
        {
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_FleschKincaidReadingEase on UrlResource (FleschKincaidReadingEase) WHERE FleschKincaidReadingEase IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_Sentiment on UrlResource (Sentiment) WHERE Sentiment IS NOT NULL");
        }

        // AmpUrlPointsToSelf - only applicable when AmpUrlHash is set.
        // IsAmp - needed for IsCanonicalSpecified SQL query.
        // CanonicalUrlHash - needed for IsCanonicalSpecified SQL query.
        if (_websiteAuditCrawl.Settings.DoAmpAnalysis)
        {
            // Each WHERE clause requires the leading nullable columns to be set, so rows without
            // AMP data add nothing to these indexes.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusAmpUrlHash on UrlResource (UrlType,CrawlStatus,AmpUrlHash,AmpUrlPointsToSelf) WHERE AmpUrlHash IS NOT NULL");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeCrawlStatusIsAmpCanonicalUrlHash on UrlResource (UrlType,CrawlStatus,IsAmp,CanonicalUrlHash) WHERE IsAmp IS NOT NULL AND CanonicalUrlHash IS NOT NULL");
        }

        // International analysis adds HreflangAnnotation lookups plus UrlResource indexes ending
        // in Hreflang. None of the UrlResource ones here is partial, so they cover every UrlType.
        if (_websiteAuditCrawl.Settings.DoInternationalAnalysis)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_HreflangAnnotation_UrlHash_WebsiteAuditCrawlId on HreflangAnnotation (UrlHash)");

            // index for direction (required in large audits)
            AddIndex("CREATE INDEX IF NOT EXISTS index_HreflangAnnotation_ParentUrlHash_WebsiteAuditCrawlId on HreflangAnnotation (ParentUrlHash)");

            // hreflang web performance
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResourcen_UrlType_CrawlStatus_ContentType_IndexableStatus_HreflangReciprocalStatus on UrlResource(UrlType, CrawlStatus, ContentType, IndexableStatus, HreflangReciprocalStatus)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResourcen_UrlType_CrawlStatus_ContentType_IndexableStatus_OutgoingBrokenHreflangCount on UrlResource(UrlType, CrawlStatus, ContentType, IndexableStatus, OutgoingBrokenHreflangCount)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResourcen_UrlType_CrawlStatus_ContentType_IndexableStatus_Hreflang on UrlResource(UrlType, CrawlStatus, ContentType, IndexableStatus, Hreflang)");

            // duplication and hreflang
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangNormalisedUrlHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,NormalisedUrlHash,Hreflang)");
            // Same column lists as the duplicate-content indexes with Hreflang appended, so rows
            // sharing a hash are further grouped by Hreflang. These are queued even when
            // DoDuplicateContent is off.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangTitleHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,TitleHash, Hreflang)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangMetaDescriptionHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,MetaDescriptionHash, Hreflang)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangMetaDescriptionHash_TitleHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,TitleHash, MetaDescriptionHash, Hreflang)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangHreflangHtmlTextHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,HtmlTextHash, Hreflang)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangHreflangHeader1HashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,Header1Hash, Hreflang)");
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlResource_HreflangHreflangBodyTextHashHashIndexableStatus on UrlResource (UrlType,CrawlStatus,ContentType,IndexableStatus,IsPartOfPaginationSeries,BodyTextHash, Hreflang)");
        }

        // Resource indexes are queued only under DoResourceAnalysis, including the DROP that
        // precedes the composite UrlHash index.
        if (_websiteAuditCrawl.Settings.DoResourceAnalysis)
        {
            // Serves lookups by ParentUrlHash alone, which the composite index below cannot serve
            // because UrlHash leads it.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Resource_ParentUrlHash on Resource (ParentUrlHash)");

            // added ParentUrlHash
            AddIndex("DROP INDEX IF EXISTS index_Resource_UrlHash");
            // Runs after the DROP queued just above, which removes index_Resource_UrlHash; UrlHash
            // also leads this composite index. That DROP counts toward _total like any other
            // entry. Because it lacks the CREATE prefix, IndexName returns its full text if it is
            // slow enough to be logged.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Resource_UrlHash_ParentUrlHash on Resource (UrlHash, ParentUrlHash)");

            // Both AltText indexes put AltText second, so they serve queries that fix UrlHash or
            // Source first.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Resource_UrlHash_AltText on Resource (UrlHash, AltText)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_Resource_Source_AltText on Resource (Source, AltText)");
        }

        // Two GaUrlData lookups, one by UrlHash and one by UrlHashWithoutProcotol, plus a
        // UrlResource flag index restricted to UrlType = 0.
        if (_websiteAuditCrawl.Settings.DoGoogleAnalytics)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_GaUrlDataUrlHash on GaUrlData (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_GaUrlDataUrlHashWithoutProcotol on GaUrlData (UrlHashWithoutProcotol)");

            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_FoundInGoogleAnalytics on UrlResource (FoundInGoogleAnalytics) WHERE UrlType = 0");
        }

        // Indexes on the UnusedPercentage column of the script and stylesheet tables, queued only
        // when code coverage analysis is on.
        if (_websiteAuditCrawl.Settings.DoCodeCoverageAnalysis)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_ParsedScriptUnusedPercentage on ParsedScript (UnusedPercentage)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_ParsedStyleSheetUnusedPercentage on ParsedStyleSheet (UnusedPercentage)");
        }

        // The UrlResource flag index is restricted to UrlType = 0. The three
        // GoogleSearchConsoleData indexes are single-column and unfiltered.
        if (_websiteAuditCrawl.Settings.DoGoogleSearchConsole)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_FoundInGoogleSearchConsole on UrlResource (FoundInGoogleSearchConsole) WHERE UrlType = 0");
            AddIndex("CREATE INDEX IF NOT EXISTS index_GoogleSearchConsoleDataUrlHash on GoogleSearchConsoleData (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_GoogleSearchConsoleDataKeyword on GoogleSearchConsoleData (Keyword)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_GoogleSearchConsoleDataPosition on GoogleSearchConsoleData (Position)");
        }

        // Queued when either Search Console or Analytics is enabled. With both on it is still
        // added once, because the two conditions share a single test. Rows with NULL OrganicVisits
        // are left out.
        if (_websiteAuditCrawl.Settings.DoGoogleSearchConsole || _websiteAuditCrawl.Settings.DoGoogleAnalytics)
        {
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_UrlTypeContentTypeOrganicVisits on UrlResource (UrlType, ContentType, OrganicVisits, IndexableStatus, CrawlStatus, UrlSource, IsOrphaned) WHERE UrlType = 0 AND OrganicVisits NOT NULL");
        }

        // left join with parent url hash (in tabular sitemap and unindexable pages)
        AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlTypeIndexableStatusParentUrlHash on UrlResource (UrlType,IndexableStatus,ParentUrlHash)");

        // Either sitemap analysis or sitemap crawling queues these, since both conditions share
        // one test.
        if (_websiteAuditCrawl.Settings.DoSitemapAnalysis || _websiteAuditCrawl.Settings.CrawlSitemaps)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_IndexableStatus_FoundInSitemap on UrlResource (UrlType, CrawlStatus, ContentType, IndexableStatus, FoundInSitemap)");

            AddIndex("CREATE INDEX IF NOT EXISTS index_XmlSitemapSitemapUrlHash on XmlSitemap (SitemapUrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_XmlSitemapUrlSitemapUrlHash on XmlSitemap (SitemapUrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_XmlSitemapUrlSitemapUrlHashUrlHash on XmlSitemapUrl (SitemapUrlHash, UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_XmlSitemapUrlUrlHash on XmlSitemapUrl (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_XmlSitemapUrlUrlHashCrawlStatus on XmlSitemapUrl (CrawlStatus)");
        }

        // LINK ANALYSIS SQL (LinkStatsCmbHrefHash)
        if (_websiteAuditCrawl.Settings.DoLinkAnalysis)
        {
            // The first DoLinkAnalysis block covers the Link table. The three-column index serves
            // HrefHash lookups that also fix ParentUrlHash and IsInternal.
            AddIndex(
                "CREATE INDEX IF NOT EXISTS index_Link_HrefHash_ParentUrlHash_IsInternal  ON Link (HrefHash, ParentUrlHash, IsInternal)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_ParentUrlHash on Link (ParentUrlHash)");

            // used for richtextlinks feature.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_IsInternal_IsNofollow on Link(IsInternal, IsNofollow)");

            // ForceLinkStatsCmbHrefHash
            // Drives the heavy GROUP BY internalHrefHash + MAX(Location) aggregation.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_IsInternal_Location on Link(IsInternal, Location)");

            // ForceLinkStatsInternalInlinks
            // The LEFT JOIN "soft-link" form is the slow branch; make the branch cheap to evaluate by turning the partial index into a key-only index.
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_IsInternal_HtmlNodeUrlTextHash ON Link (IsInternal, HtmlNodeUrlTextHash)  WHERE IsInternal = 1");

            // Indexes for CmbParentChildHtmlNodeHash
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_HtmlNodeHash_UrlHash_Text on Link(HtmlNodeUrlTextHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_Link_HtmlNodeHash_ParentUrlHash_Text on Link(HtmlNodeParentUrlTextHash)");
        }

        // LINK ANALYSIS SQL (LinkStatsCmbHrefHash)
        if (_websiteAuditCrawl.Settings.DoLinkAnalysis)
        {
            // The second DoLinkAnalysis block is queued right after the first. With the flag on,
            // the Link, LinkStats and UrlResourceLink statements run one after another.
            AddIndex("CREATE INDEX IF NOT EXISTS index_LinkStats_HrefHash on LinkStats (HrefHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_LinkStats_InternalFollowInlinkCount on LinkStats (InternalFollowInlinkCount)");

            // index for UrlResource Links table
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResourceLink_HtmlNodeUrlTextHash ON UrlResourceLink(HtmlNodeUrlTextHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResourceLink_ParentUrlHash ON UrlResourceLink(ParentUrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResourceLink_HrefHash ON UrlResourceLink (HrefHash)");
        }

        // Cookies indexing
        if (_websiteAuditCrawl.Settings.DoFrontend)
        {
            // Cookie indexes share the DoFrontend flag with the performance metrics. This block
            // also adds an unfiltered UrlResource index on ResponseBodyHash, FileByteSize and
            // NormalisedUrlHash.
            AddIndex("CREATE INDEX IF NOT EXISTS index_CookieInfo_NameHash on CookieInfo (NameHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlCookieInfo_NameHash on UrlCookieInfo (NameHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlCookieInfo_UrlHash on UrlCookieInfo (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlResource_ResponseBodyHash_FileByteSize_NormalisedUrlHash on UrlResource (ResponseBodyHash, FileByteSize, NormalisedUrlHash)");
        }

        // Wappalyzer indexing
        if (CrawlerType.Browser == _websiteAuditCrawl.Settings.CrawlerType)
        {
            // Queued only when Settings.CrawlerType is Browser; any other crawler type skips both
            // UrlWappalyzerApplication indexes.
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlWappalyzerApplication_UrlHash on UrlWappalyzerApplication (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_UrlWappalyzerApplication_ApplicationNameHash on UrlWappalyzerApplication (ApplicationNameHash)");
        }

        // Content Extraction Indexes
        if (_websiteAuditCrawl.Settings.DoContentExtraction)
        {
            // Two single-column indexes plus a composite on (KeyHash, UrlHash). The
            // ContentSearchData block below repeats the same three-statement pattern.
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentExtractionData_UrlHash on ContentExtractionData (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentExtractionData_KeyHash on ContentExtractionData (KeyHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentExtractionData_KeyHash_UrlHash on ContentExtractionData (KeyHash, UrlHash)");
        }

        // Content Search indexes
        if (_websiteAuditCrawl.Settings.DoContentSearch)
        {
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentSearchData_UrlHash on ContentSearchData (UrlHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentSearchData_KeyHash on ContentSearchData (KeyHash)");
            AddIndex("CREATE INDEX IF NOT EXISTS index_ContentSearchData_KeyHash_UrlHash on ContentSearchData (KeyHash, UrlHash)");
        }

        if (_websiteAuditCrawl.Settings.DoSchema)
        {
            // Appended in SchemaIndexSql order, after every other statement. With DoSchema off,
            // none of these run.
            foreach (var indexSql in SchemaIndexSql)
            {
                AddIndex(indexSql);
            }
        }
    }

    /// <summary>
    /// Executes IndexSql in list order on the given session. Progress is reported before each
    /// statement. On a new instance with three statements, the messages read 0 of 3, 1 of 3 and 2
    /// of 3, and the optional analysis message then carries 3 of 3.
    /// </summary>
    private void ExecuteIndexes(IDatabaseSession databaseSession)
    {
        // Fixed before the loop. The list must not change while the foreach runs, or the
        // enumerator throws.
        _total = IndexSql.Count;

        foreach (var indexSql in IndexSql)
        {
            SendMessage($"Indexing database tables {_processed} of {_total}", _processed, _total);

            // Nothing in this method catches an exception from here. If a statement throws, the
            // loop stops, _processed keeps the count of statements that finished, and no analysis
            // runs.
            CreateIndex(databaseSession, indexSql);

            // Incremented only after CreateIndex returns, so it never counts a statement that
            // threw.
            _processed++;
        }

        // Reached only after every statement has returned without throwing.
        if (_analyze)
        {
            // On a full run, _processed equals _total here, so this message reports all statements
            // as done.
            SendMessage("Analysing database statistics", _processed, _total);

            Core.WebsiteAuditor.Processes.ProcessDatabaseCommand.AnalyzeDatabase(databaseSession);
        }
    }

    /// <summary>
    /// Only appends. Order and duplicates are kept exactly as the caller adds them, and nothing is
    /// sent to the database until ExecuteIndexes runs.
    /// </summary>
    private void AddIndex(string indexSql)
    {
        IndexSql.Add(indexSql);
    }

    /// <summary>
    /// Times one statement and logs it only when it runs longer than _slowIndexThreshold. With the
    /// 60-second default, a statement taking 75 seconds is logged as 75000 ms. One taking exactly
    /// 60 seconds is not logged, because the test is strictly greater than.
    /// </summary>
    private void CreateIndex(IDatabaseSession databaseSession, string indexSql)
    {
        var stopwatch = ValueStopwatch.StartNew();
        Core.WebsiteAuditor.Processes.ProcessDatabaseCommand.ExecuteIndex(databaseSession, indexSql, null);

        var elapsed = stopwatch.GetElapsedTime();
        if (elapsed > _slowIndexThreshold)
        {
            // Serilog message template. IndexName, WebsiteAuditCrawlId and ElapsedMs become
            // structured properties, and the long cast truncates the elapsed time to whole
            // milliseconds.
            _logger.Information(
                "Created index {IndexName} for {WebsiteAuditCrawlId} in {ElapsedMs}ms",
                IndexName(indexSql),
                _websiteAuditCrawl.Id,
                (long)elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Extracts the index name from a <c>CREATE INDEX [IF NOT EXISTS] name on table (cols)</c> statement.
    /// Falls back to the whole SQL if it doesn't match that shape.
    /// </summary>
    public static string IndexName(string indexSql)
    {
        // Works on a span, so the prefix test and slicing allocate nothing; only the final
        // ToString creates a string.
        var span = indexSql.AsSpan();
        // The prefix includes its trailing space and is compared ignoring case, so lower-case SQL
        // matches too. A plain CREATE INDEX without IF NOT EXISTS does not match, and DROP entries
        // such as the one in the Resource block return here unchanged.
        if (!span.StartsWith("CREATE INDEX IF NOT EXISTS ".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return indexSql;
        }

        // Slices by the literal prefix length, which is the same whatever the case of the matched
        // text.
        var rest = span[("CREATE INDEX IF NOT EXISTS ".Length)..];
        // The name ends at the first space. For example, with "CREATE INDEX IF NOT EXISTS
        // index_Spelling_Word on Spelling (Word)", the remainder starts "index_Spelling_Word on",
        // the space is at position 19, and the result is index_Spelling_Word.
        var space = rest.IndexOf(' ');
        // When no space follows the name, the whole remainder is returned, so a statement that is
        // only the prefix and a name still yields that name.
        return (space < 0 ? rest : rest[..space]).ToString();
    }

    public static void Validate()
    {
    }
}
