/*
 * Holds the record for a single website audit crawl: database ids, status and timing, settings,
 * results, archiving and export state, and counters. Complex parts exist twice, as live objects
 * and as JSON text in the matching Serialized properties. Serialize writes the objects into that
 * text before saving. After loading, DeserializeAll, DeserializeBasicUIData and
 * DeserializeListUIData rebuild smaller and smaller subsets, switching to PascalCase options when
 * older stored JSON uses that casing. The constructor stamps the running assembly version, which
 * later drives that casing check and CanResumeAudit. Pooled parsed scripts and stylesheets go back
 * to their pools through ReturnPooledObjectsToPools.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Strings;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Security;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor;

public sealed class WebsiteAuditCrawl : IDatabasePath, IWebsiteAuditCrawlIds
{
    // background pooled objects
    private ConcurrentDictionary<long, ParsedStyleSheet>? _parsedStyleSheets;
    private ConcurrentDictionary<long, ParsedScript>? _parsedScripts;

    //
    // Propeties for use when creating WebsiteAuditCrawl object
    //

    // database tracking
    public long Id { get; set; } // don't make this a string, it will lead to EF joining issues.
    /// <summary>
    /// Assigned a fresh hyphen-free value in the constructor, so every new instance starts with its
    /// own identifier even before Id is assigned.
    /// </summary>
    public string Uuid { get; set; }
    public long JobId { get; set; }
    public long WebsiteAuditId { get; set; }
    [MigrationIgnore]
    public string WebsiteAuditName { get; set; }  // needs removing, just here as the job is quicker at access to it

    // required in database to get to work properly, UI, regeneration of data etc
    public string? DatabasePath { get; set; }

    // errors
    public string? Error { get; set; }
    public WebsiteAuditError ErrorType { get; set; }
    public long? DataSize { get; set; }

    // external data pulls
    public WebsiteAuditType AuditType { get; set; }
    public string? Url { get; set; }
    public string? ShortName { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Started { get; set; }
    private DateTime? _finished;
    /// <summary>
    /// Once a finish time is recorded, assigning null is ignored, so the time survives a later
    /// write of null. A non-null value always replaces the old one, and null is accepted only while
    /// nothing is stored.
    /// </summary>
    public DateTime? Finished
    {
        get => _finished;
        set
        {
            // Don't "override" if the new value is null and the old one isn't
            if (value == null && _finished != null)
            {
                return;
            }

            _finished = value;
        }
    }
    public DateTime? InterruptedDate { get; set; }
    public WebsiteAuditorStatus Status { get; set; }
    public string? ReasonForQueued { get; set; }

    private int _completion;

    /// <summary>
    /// The raw value is stored unchanged and clamped only on read, so 140 reads as 100 and -5 reads
    /// as 0.
    /// </summary>
    public int CompletionPercentage
    {
        get => Math.Clamp(_completion, 0, 100);
        set => _completion = value;
    }

    public int NumberOfAuditedUrls { get; set; }
    public int NumberOfQueuedUrls { get; set; }

    public bool ReAuditFailedUrls { get; set; }

    // settings stuff
    public WebsiteAuditCrawlSettings Settings { get; set; }
    public string? SerializedSettings { get; set; }
    public PreAuditResults PreAuditResults { get; set; }
    public string? SerializedPreAuditResults { get; set; }

    public HintStatistics? HintStatistics { get; set; }
    public Dictionary<string, SparklineData>? HistoricalHintData { get; set; }
    public string? SerializedHintStatistics { get; set; }
    public HintStatistics? PreviousHintStatistics { get; set; }
    public string? SerializedPreviousHintStatistics { get; set; }

    public CrawledLog? CrawledLog { get; set; } // don't re-create this for each instance, the individual sub models need to be created with each instance
    public string? SerializedCrawledLog { get; set; }
    public WebsiteAuditProgress WebsiteAuditProgress { get; set; }
    public string? SerializedWebsiteAuditProgress { get; set; }
    public string? StoppedReason { get; set; }

    public string? DataDirectoryPath { get; set; }
    public bool DataDirectoryExists { get; set; }

    public string FileDirectoryPath { get; set; }

    public bool Imported { get; set; }
    public long ImportedId { get; set; }
    public long WebsiteAuditLogId { get; set; }
    public string? TimeStamp { get; set; }

    public int GoogleAnalyticsAccountId { get; set; }
    public int GoogleSearchConsoleAccountId { get; set; }

    // version stuff
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public int VersionBuild { get; set; }

    [MigrationIgnore]
    public bool CanResumeAudit => VersionMajor > 7 || VersionMajor == 0;

    public ConcurrentDictionary<long, ParsedStyleSheet>? ParsedStyleSheets
    {
        get => _parsedStyleSheets;
        set => _parsedStyleSheets = value;
    }

    public ConcurrentDictionary<long, ParsedScript>? ParsedScripts
    {
        get => _parsedScripts;
        set => _parsedScripts = value;
    }

    public WebsiteAuditorProcessStatistics WebsiteAuditorProcessStatistics { get; set; }
    public string? SerializedJobProcessStatistics { get; set; }

    public int ProcessCompletion { get; set; }

    public bool XmlSitemapsUrlsScheduled { get; set; }
    public bool GooogleSearchConsoleUrlsScheduled { get; set; }
    public bool GooogleAnalyticsUrlsScheduled { get; set; }
    public bool UrlListUrlsScheduled { get; set; }


    // our mechanism for dealing with the new state version which is stored separate to the job process.
    public object? State { get; set; }

    public WebsiteAuditCrawlPrintSettings PrintSettings { get; set; }
    public string? SerializedPrintSettings { get; set; }

    public SslValidatorResult SslValidatorResult { get; set; }
    public string? SerializedSslValidatorResult { get; set; }

    // scheduling
    public bool Scheduled { get; set; }
    public bool ScheduledStartNow { get; set; }
    public DateTime? ScheduledDateTime { get; set; }
    public RecurrentAuditInterval? ScheduledInterval { get; set; }

    // re-audit
    public Dictionary<string, string> FixedHintMessages { get; set; }
    public string? SerializedFixedHintMessages { get; set; }
    /// <summary>
    /// Builds a new array from the dictionary keys on each access, so callers get a snapshot that
    /// later edits to FixedHintMessages do not change.
    /// </summary>
    public string[] FixedHintIds => FixedHintMessages.Keys.ToArray();

    // manual notes
    public string? Notes { get; set; }

    // archiving
    public bool? IsArchived { get; set; }
    public ArchiveLocation ArchiveLocation { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public DateTime? ArchiveAt { get; set; }
    public CloudArchiveState CloudArchiveState { get; set; }
    public DateTime? ArchivingStartedAt { get; set; }
    public string? ArchiveError { get; set; }
    public DateTime? ArchiveSourceDeleteAt { get; set; }
    public ArchiveSourceDeletionStatus ArchiveSourceDeletionStatus { get; set; }

    // AWS archiving
    public bool Archived { get; set; }
    public AwsArchiveState ArchiveState { get; set; }
    public int AwsArchivePercentageDone { get; set; }
    public bool AwsArchived { get; set; }
    public bool AwsUnArchived { get; set; }
    public DateTime? AwsArchivedDateTime { get; set; }
    public DateTime? AwsArchiveDateTime { get; set; }
    public string? AwsDirectoryPath { get; set; }
    public double AwsUploadTime { get; set; }
    public string? AwsError { get; set; }
    public bool LegacyAwsArchiveDataChecked { get; set; }


    public DateTime? DeleteAt { get; set; }
    public string PausedReason { get; set; } = string.Empty;
    public string LowMemoryReason { get; set; } = string.Empty;

    public DateTime? SavedStatusAt { get; set; }

    #region Crawled Log stuff

    public int CrawledUrls { get; set; }
    public int CrawledSuccessUrls { get; set; }
    public int CrawledNotFoundUrls { get; set; }
    public int CrawledRedirectedUrls { get; set; }
    public int CrawledDisallowedUrls { get; set; }
    public int CrawledTimedOutUrls { get; set; }
    public int CrawledErrorUrls { get; set; }

    public int InternalUrls { get; set; }
    public int ResourceUrls { get; set; }
    public int ExternalUrls { get; set; }

    #endregion


    [MigrationIgnore]
    [JsonIgnore]
    public RenderWaitLedger RenderWaitLedger { get; set; } = new RenderWaitLedger();

    private PageSchedulerCacheType _cacheType;
    private HtmlStorageFormat _htmlStorageFormat;

    // Telemetry
    public bool IsProxy { get; set; }
    public bool IsVpn { get; set; }

    public bool UseRedisCaching { get; set; }

    /// <summary>
    /// The setter keeps InMemory and FrontierSqlite as they are and maps any other value, including
    /// unnamed enum values, to Sqlite.
    /// </summary>
    public PageSchedulerCacheType CacheType
    {
        get
        {
            return _cacheType;
        }
        set
        {
            _cacheType = value switch
            {
                PageSchedulerCacheType.InMemory  => PageSchedulerCacheType.InMemory,
                PageSchedulerCacheType.FrontierSqlite => PageSchedulerCacheType.FrontierSqlite,
                _ => PageSchedulerCacheType.Sqlite
            };
        }
    }

    /// <summary>
    /// Only BrotliUtf8 is kept as given; every other value, including unnamed ones, is stored as
    /// BrotliUtf16.
    /// </summary>
    public HtmlStorageFormat HtmlStorageFormat
    {
        get
        {
            return _htmlStorageFormat;
        }
        set
        {
            _htmlStorageFormat = value == HtmlStorageFormat.BrotliUtf8
                ? HtmlStorageFormat.BrotliUtf8
                : HtmlStorageFormat.BrotliUtf16;
        }
    }

    public bool PerformanceInsightsEnabled { get; set; }

    // S3 export
    public string? S3ExportError { get; set; }
    public S3ExportStatus S3ExportStatus { get; set; }
    
    public string? ShopifySignatureInput { get; set; }
    public string? ShopifySignature { get; set; }
    public string? ShopifySignatureAgent { get; set; }
    public string? ShopifyPassword { get; set; }

    
    /// <summary>
    /// Creates default instances of every object Serialize reads, so a new crawl can be serialized
    /// before anything else has been set.
    /// </summary>
    public WebsiteAuditCrawl()
    {
        Uuid = UuidFactory.NewNoHyphens();
        Settings = new WebsiteAuditCrawlSettings();
        PrintSettings = new WebsiteAuditCrawlPrintSettings();
        HintStatistics = new HintStatistics(); // must be set for the website audit create to see if all is done
        PreAuditResults = new PreAuditResults();
        WebsiteAuditProgress = new WebsiteAuditProgress();
        SslValidatorResult = new SslValidatorResult();
        CrawledLog = new CrawledLog(0);
        FixedHintMessages = new Dictionary<string, string>(StringComparer.Ordinal);

        // set this one to latest!

        var version = Assembly.GetAssembly(typeof(IApplicationMarker))!.GetName()!.Version!;
        VersionMajor = version.Major;
        VersionMinor = version.Minor;
        VersionBuild = version.Build;
    }

    /// <summary>
    /// Copies the live objects into their Serialized string properties before saving. Most blocks
    /// are skipped when their object is null, and the old string is then kept.
    /// PreviousHintStatistics is the exception: when it is null its string is cleared.
    /// WebsiteAuditorProcessStatistics is not written here.
    /// </summary>
    public void Serialize()
    {
        if (Settings != null)
        {
            // The Google account ids are copied out of the settings into plain properties, and
            // only when the matching settings object is present; otherwise the earlier ids stay.
            SerializedSettings = Settings.Serialize();

            // if we can extract, then set them
            if (Settings.GoogleAnalyticsSettings != null)
            {
                GoogleAnalyticsAccountId = Settings.GoogleAnalyticsSettings.GoogleAccountId;
            }

            if (Settings.GoogleSearchConsoleSettings != null)
            {
                GoogleSearchConsoleAccountId = Settings.GoogleSearchConsoleSettings.GoogleAccountId;
            }
        }

        // These two calls have no null guard, so PreAuditResults and PrintSettings must not be
        // null when Serialize runs.
        SerializedPreAuditResults = PreAuditResults.Serialize();
        SerializedPrintSettings = PrintSettings.Serialize();

        if (HintStatistics != null)
        {
            SerializedHintStatistics = JsonHelper.Serialize(HintStatistics);
        }

        if (WebsiteAuditProgress != null)
        {
            SerializedWebsiteAuditProgress = JsonHelper.Serialize(WebsiteAuditProgress);
        }

        if (SslValidatorResult != null)
        {
            SerializedSslValidatorResult = JsonHelper.Serialize(SslValidatorResult);
        }

        if (FixedHintMessages != null)
        {
            SerializedFixedHintMessages = JsonHelper.Serialize(FixedHintMessages);
        }

        if (PreviousHintStatistics != null)
        {
            SerializedPreviousHintStatistics = JsonHelper.Serialize(PreviousHintStatistics);
        }
        else
        {
            SerializedPreviousHintStatistics = null;
        }

        if (CrawledLog != null)
        {
            SerializedCrawledLog = JsonHelper.Serialize(CrawledLog);
        }
    }

    /// <summary>
    /// Rebuilds the full set of live objects after a load. ShortName, Settings, PrintSettings and
    /// PreAuditResults come first. Each stored JSON text is then read back, and finally the user
    /// agent is normalised. Any object whose text is null or empty keeps its current value.
    /// </summary>
    public void DeserializeAll()
    {
        // Base WebsiteAuditCrawl info is already set
        if (ShortName.IsNullOrEmpty() && Url.IsNotNullOrEmpty())
        {
            // ShortName is filled only when empty: dots in the URL host become underscores and a
            // date is appended. For example host a.b.c gives "a_b_c_" followed by the finish date,
            // or the creation date if the crawl has not finished.
            var uri = UriHelper.TryCreate(Url);
            ShortName = uri.Host.Replace(".", "_").Trim() + "_";

            if (Finished.HasValue)
            {
                ShortName += Finished.Value.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
            else
            {
                ShortName += Created.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
        }

        // create these empty ones as they will need some setting up!
        Settings = WebsiteAuditCrawlSettings.Create(this);
        PrintSettings = WebsiteAuditCrawlPrintSettings.Create(this);
        PreAuditResults = PreAuditResults.Create(this);

        // Worked out once from the stored version. Each block below then chooses PascalCase
        // options only when this flag is set and its own document actually uses PascalCase;
        // otherwise it passes null options.
        var deserializePossibleDifferentCase = JsonHelper.SerializationIsPossiblyPascalCased(VersionMajor, VersionMinor);

        // Hint statistics need creation
        if (SerializedHintStatistics.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedHintStatistics.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            // The deserialized result replaces the current object, even when it is null.
            HintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedHintStatistics.AsMemory(), options);
        }

        if (SerializedCrawledLog.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedCrawledLog.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }
            
            CrawledLog = JsonHelper.Deserialize<CrawledLog>(SerializedCrawledLog.AsMemory(), options);
        }

        if (SerializedWebsiteAuditProgress.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedWebsiteAuditProgress.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            WebsiteAuditProgress =
                JsonHelper.Deserialize<WebsiteAuditProgress>(SerializedWebsiteAuditProgress.AsMemory(), options);
        }

        if (SerializedPreviousHintStatistics.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedPreviousHintStatistics.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            PreviousHintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedPreviousHintStatistics.AsMemory(), options);
        }

        if (SerializedSslValidatorResult.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedSslValidatorResult.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            SslValidatorResult = JsonHelper.Deserialize<SslValidatorResult>(SerializedSslValidatorResult.AsMemory(), options);
        }

        if (SerializedFixedHintMessages.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedFixedHintMessages.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            FixedHintMessages =  JsonHelper.Deserialize<Dictionary<string, string>>(SerializedFixedHintMessages.AsMemory(), options);
        }

        // Any value other than "custom", compared without regard to case, is passed through
        // UserAgentFixer. Settings.UserAgentString must therefore be non-null at this point.
        if (Settings.UserAgentString.Equals("custom", StringComparison.OrdinalIgnoreCase) == false)
        {
            // If we don't have a fixed user agent, fall back to the default one
            var fixedUa = UserAgentFixer.FixAuditUserAgent(Settings.UserAgentString);
            // When the fixer returns null, one of two built-in default strings is used, the mobile
            // one or the desktop one, chosen by Settings.IsMobile.
            if (fixedUa == null)
            {
                Settings.UserAgentString = Settings.IsMobile
                    ? "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com"
                    : "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
            }
            else
            {
                Settings.UserAgentString = fixedUa;
            }
        }
    }

    // Basically need to deserialise:
    // Settings, Basic HintStatistics
    public void DeserializeBasicUIData()
    {
        // Base WebsiteAuditCrawl info is already set
        if (ShortName.IsNullOrEmpty() && Url.IsNotNullOrEmpty())
        {
            var uri = UriHelper.TryCreate(Url);
            ShortName = uri.Host.Replace(".", "_").Trim() + "_";

            if (Finished.HasValue)
            {
                ShortName += Finished.Value.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
            else
            {
                ShortName += Created.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
        }

        // create these empty ones as they will need some setting up!
        Settings = WebsiteAuditCrawlSettings.Create(this);
        PrintSettings = WebsiteAuditCrawlPrintSettings.Create(this);

        var deserializePossibleDifferentCase = JsonHelper.SerializationIsPossiblyPascalCased(VersionMajor, VersionMinor);
        
        // Hint statistics need creation
        if (SerializedHintStatistics.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedHintStatistics.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }
            
            HintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedHintStatistics.AsMemory(), options);

            if (HintStatistics != null)
            {
                // Guarded because deserialization can return null. The counters are copied only
                // when statistics were actually read; otherwise they keep their earlier values.
                FillCompletedData(HintStatistics);
            }
        }

        if (SerializedFixedHintMessages.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;

            if (deserializePossibleDifferentCase &&
                SerializedFixedHintMessages.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            FixedHintMessages =  JsonHelper.Deserialize<Dictionary<string, string>>(SerializedFixedHintMessages.AsMemory(), options);
        }
    }

    // Basically need to deserialise:
    // Settings, HintStatistics
    public void DeserializeListUIData()
    {
        // Base WebsiteAuditCrawl info is already set
        if (ShortName.IsNullOrEmpty() && Url.IsNotNullOrEmpty())
        {
            var uri = UriHelper.TryCreate(Url);
            ShortName = uri.Host.Replace(".", "_").Trim() + "_";

            if (Finished.HasValue)
            {
                ShortName += Finished.Value.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
            else
            {
                ShortName += Created.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
            }
        }

        // create these empty ones as they will need some setting up!
        Settings = WebsiteAuditCrawlSettings.Create(this);

        var deserializePossibleDifferentCase = JsonHelper.SerializationIsPossiblyPascalCased(VersionMajor, VersionMinor);
        
        // Hint statistics need creation
        if (SerializedHintStatistics.IsNotNullOrEmpty())
        {
            JsonSerializerOptions? options = null;
            if (deserializePossibleDifferentCase &&
                SerializedHintStatistics.AsMemory().GetJsonDocumentPropertyCasing() == JsonPropertyCasing.PascalCase)
            {
                options = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }
            
            HintStatistics = JsonHelper.Deserialize<HintStatistics>(SerializedHintStatistics.AsMemory(), options);

            if (HintStatistics != null)
            {
                FillCompletedData(HintStatistics);
            }
        }
    }

    /// <summary>
    /// Copies the ten counters from the hint statistics into the flat properties of the crawled log
    /// region, so list views can show counts without holding the statistics object.
    /// </summary>
    private void FillCompletedData(HintStatistics hintStatistics)
    {
        CrawledUrls = hintStatistics.CrawledUrls;
        CrawledSuccessUrls = hintStatistics.CrawledSuccessUrls;
        CrawledNotFoundUrls = hintStatistics.CrawledNotFoundUrls;
        CrawledRedirectedUrls = hintStatistics.CrawledRedirectedUrls;
        CrawledDisallowedUrls = hintStatistics.CrawledDisallowedUrls;
        CrawledTimedOutUrls = hintStatistics.CrawledTimedOutUrls;
        CrawledErrorUrls = hintStatistics.CrawledErrorUrls;
        InternalUrls = hintStatistics.InternalUrls;
        ResourceUrls = hintStatistics.ResourceUrls;
        ExternalUrls = hintStatistics.ExternalUrls;
    }


    /// <summary>
    /// Nulls the ten Serialized string properties and leaves the live objects as they are.
    /// Serialize refills all of them except SerializedJobProcessStatistics, which it never writes.
    /// </summary>
    public void EmptySerializedFields()
    {
        SerializedCrawledLog = null;
        SerializedFixedHintMessages = null;
        SerializedHintStatistics = null;
        SerializedJobProcessStatistics = null;
        SerializedPreAuditResults = null;
        SerializedPreviousHintStatistics = null;
        SerializedPrintSettings = null;
        SerializedSettings = null;
        SerializedSslValidatorResult = null;
        SerializedWebsiteAuditProgress = null;
    }

    public bool IsVersionLessThan3Dot4()
    {
        // Only major version 3 is checked: 3.3 gives true, 3.4 gives false, and 2.9 also gives
        // false.
        return VersionMajor == 3 && VersionMinor < 4;
    }

    /// <summary>
    /// Hands every pooled parsed script and stylesheet back to its registry pool. Afterwards both
    /// ParsedScripts and ParsedStyleSheets read null until new dictionaries are assigned.
    /// </summary>
    public void ReturnPooledObjectsToPools()
    {
        // Exchange detaches the dictionary and nulls the field in one atomic step. If this runs
        // twice, or on two threads at once, only one caller gets the dictionary, so no object goes
        // back to its pool twice.
        var parsedScripts = Interlocked.Exchange(ref _parsedScripts, null);

        if (parsedScripts != null)
        {
            foreach (var parsedScript in parsedScripts.Values)
            {
                ObjectPoolRegistry.ParsedScriptPool.Return(parsedScript); // Back to the pool it came from
            }

            // Clearing after the returns drops this dictionary's references to objects the pool
            // now owns.
            parsedScripts.Clear();
        }

        // Same detach, return and clear sequence as for the scripts, applied to the stylesheet
        // pool.
        var parsedStyleSheets = Interlocked.Exchange(ref _parsedStyleSheets, null);

        if (parsedStyleSheets != null)
        {
            foreach (var parsedStyleSheet in parsedStyleSheets.Values)
            {
                ObjectPoolRegistry.ParsedStyleSheetPool.Return(parsedStyleSheet); // Back to the pool it came from
            }

            parsedStyleSheets.Clear();
        }
    }
}
