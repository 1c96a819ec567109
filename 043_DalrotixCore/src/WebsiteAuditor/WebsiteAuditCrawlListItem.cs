/*
 * Holds one crawl row for list display: QueryColumns names the columns to select, the properties
 * receive them, and DeserializeBasicUIData then turns the two stored JSON columns into Settings
 * and HintStatistics. When hint statistics are present, their URL counters overwrite the counters
 * read from the columns. WebsiteAuditCrawlListItemSettings parses the settings JSON for either a
 * crawl item or an audit list item, and falls back to constructor defaults on empty or failing
 * input. Each failing id is logged at most once per process through a shared static dictionary.
 * EmptySerializedFields drops the raw JSON, so it has to run after deserialization.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Represents a crawl as shown in a list of crawls.
/// </summary>
public sealed class WebsiteAuditCrawlListItem
{
    #region ** constants **
    
    /// <summary>
    /// Column list for a select over WebsiteAuditCrawl. ArchiveState is aliased so the column
    /// carries the AwsArchiveState property's name; the other columns already share their property
    /// names. Settings and HintStatistics have no column of their own and are built from the two
    /// Serialized* columns by DeserializeBasicUIData.
    /// </summary>
    public const string QueryColumns =
        @"
                                    WebsiteAuditCrawl.Id,
                                    WebsiteAuditCrawl.WebsiteAuditId,
                                    WebsiteAuditCrawl.Url,
                                    WebsiteAuditCrawl.Created,
                                    WebsiteAuditCrawl.Status,
                                    WebsiteAuditCrawl.ArchiveState AS AwsArchiveState,
                                    WebsiteAuditCrawl.CrawledDisallowedUrls,
                                    WebsiteAuditCrawl.CrawledErrorUrls,
                                    WebsiteAuditCrawl.CrawledNotFoundUrls,
                                    WebsiteAuditCrawl.CrawledRedirectedUrls,
                                    WebsiteAuditCrawl.CrawledSuccessUrls,
                                    WebsiteAuditCrawl.CrawledTimedOutUrls,
                                    WebsiteAuditCrawl.CrawledUrls,
                                    WebsiteAuditCrawl.ExternalUrls,
                                    WebsiteAuditCrawl.InternalUrls,
                                    WebsiteAuditCrawl.ResourceUrls,
                                    WebsiteAuditCrawl.NumberOfAuditedUrls,
                                    WebsiteAuditCrawl.NumberOfQueuedUrls,
                                    WebsiteAuditCrawl.SerializedSettings,
                                    WebsiteAuditCrawl.SerializedHintStatistics,
                                    WebsiteAuditCrawl.DataDirectoryPath,
                                    WebsiteAuditCrawl.CompletionPercentage,
                                    WebsiteAuditCrawl.Notes,
                                    WebsiteAuditCrawl.DataSize,
                                    WebsiteAuditCrawl.ScheduledDateTime,
                                    WebsiteAuditCrawl.CloudArchiveState";
    
    #endregion

    public AwsArchiveState AwsArchiveState { get; set; }

    /// <summary>The persisted cloud archive state, when one has been recorded.</summary>
    public CloudArchiveState CloudArchiveState { get; set; }
    
    public long Id { get; set; }

    public int CrawledDisallowedUrls { get; set; }

    public int CrawledErrorUrls { get; set; }

    public int CrawledNotFoundUrls { get; set; }

    public int CrawledRedirectedUrls { get; set; }

    public int CrawledSuccessUrls { get; set; }

    public int CrawledTimedOutUrls { get; set; }

    public int CrawledUrls { get; set; }

    public DateTime Created { get; set; }

    public int InternalUrls { get; set; }

    public int ResourceUrls { get; set; }

    public int ExternalUrls { get; set; }

    public int NumberOfAuditedUrls { get; set; }

    public WebsiteAuditorStatus Status { get; set; }

    public string Url { get; set; }

    public long WebsiteAuditId { get; set; }

    public string WebsiteAuditName { get; set; }

    public WebsiteAuditCrawlListItemSettings Settings { get; set; } = new WebsiteAuditCrawlListItemSettings();

    public string SerializedSettings { get; set; }

    public long? DataSize { get; set; }

    public string DataDirectoryPath { get; set; }

    private int _completion;

    /// <summary>
    /// The setter stores the raw value and the getter clamps it, so a stored 120 reads as 100 and
    /// -5 reads as 0.
    /// </summary>
    public int CompletionPercentage
    {
        get => Math.Clamp(_completion, 0, 100);
        set => _completion = value;
    }

    public int NumberOfQueuedUrls { get; set; }

    public ListItemHintStatistics HintStatistics { get; set; } = new ListItemHintStatistics();

    public string SerializedHintStatistics { get; set; }

    public string Notes { get; set; }

    public DateTime? ScheduledDateTime { get; set; }

    /// <summary>
    /// After this, DeserializeBasicUIData has nothing to parse: Settings falls back to constructor
    /// defaults and HintStatistics is left as it was.
    /// </summary>
    public void EmptySerializedFields()
    {
        this.SerializedSettings = null;
        this.SerializedHintStatistics = null;
    }

    /// <summary>
    /// Settings is always replaced, with defaults when SerializedSettings is empty or cannot be
    /// parsed. HintStatistics is replaced only when its JSON is non-empty. A parsed object
    /// overwrites the column counters through FillCompletedData, while a JSON null result leaves
    /// HintStatistics null and keeps the column counters. Errors while deserializing the hint
    /// statistics are not caught here.
    /// </summary>
    public void DeserializeBasicUIData()
    {
        this.Settings = WebsiteAuditCrawlListItemSettings.Create(this);
        
        if (SerializedHintStatistics.IsNotNullOrEmpty())
        {
            this.HintStatistics = JsonHelper.Deserialize<ListItemHintStatistics>(SerializedHintStatistics.AsMemory(), null);

            if (this.HintStatistics != null)
            {
                this.FillCompletedData(this.HintStatistics);
            }
        }
    }
    
    /// <summary>
    /// Copies the ten URL counters from the hint statistics over the column values;
    /// NumberOfAuditedUrls, NumberOfQueuedUrls and CompletionPercentage keep the values read from
    /// the columns.
    /// </summary>
    private void FillCompletedData(ListItemHintStatistics hintStatistics)
    {
        this.CrawledUrls = hintStatistics.CrawledUrls;
        this.CrawledSuccessUrls = hintStatistics.CrawledSuccessUrls;
        this.CrawledNotFoundUrls = hintStatistics.CrawledNotFoundUrls;
        this.CrawledRedirectedUrls = hintStatistics.CrawledRedirectedUrls;
        this.CrawledDisallowedUrls = hintStatistics.CrawledDisallowedUrls;
        this.CrawledTimedOutUrls = hintStatistics.CrawledTimedOutUrls;
        this.CrawledErrorUrls = hintStatistics.CrawledErrorUrls;
        this.InternalUrls = hintStatistics.InternalUrls;
        this.ResourceUrls = hintStatistics.ResourceUrls;
        this.ExternalUrls = hintStatistics.ExternalUrls;
    }
}
    
/// <summary>
/// Subset of crawl settings shown in lists, parsed from a list item's SerializedSettings JSON.
/// </summary>
public sealed class WebsiteAuditCrawlListItemSettings
{
    public bool CrawlPagesOutsideOfDirectory { get; set; }
    
    public bool RequiresCookies { get; set; }
    
    public bool IsFormsAuthentication { get; set; }
    
    public bool IsMobile { get; set; }

    public WebsiteAuditType AuditType { get; set; }
        
    public int SampleCrawlMaximumPagesPerDepth { get; set; }

    public int SampleCrawlMaximumCrawlDepth { get; set; }

    public Dalrotix.Configuration.Crawler.CrawlerType CrawlerType { get; set; }

    public string AcceptLanguage { get; set; }
    
    public string UserAgentString { get; set; }

    public string CustomUserAgent { get; set; }

    public string CustomBotUserAgent { get; set; }
    
    public List<CustomHeader> CustomHeaders { get; set; }
    
    /// <summary>
    /// These values are what Create returns when there is no stored JSON, when the JSON is null, or
    /// when parsing fails; CustomHeaders starts empty rather than null.
    /// </summary>
    public WebsiteAuditCrawlListItemSettings()
    {
        this.CrawlerType = Dalrotix.Configuration.Crawler.CrawlerType.Bot;
        this.CrawlPagesOutsideOfDirectory = true;
        this.AcceptLanguage = "en-US";
        this.RequiresCookies = false;
        this.SampleCrawlMaximumCrawlDepth = 5;
        this.SampleCrawlMaximumPagesPerDepth = 50;
        this.UserAgentString = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)");
        this.CustomUserAgent = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)");
        this.CustomBotUserAgent = string.Intern("dalrotix");
        this.CustomHeaders = new();
    }

    /// <summary>
    /// Keys of failures already logged. The flag separates crawl ids from audit ids, so crawl 5 and
    /// audit 5 are logged independently; the byte value is unused. Being static, it lives for the
    /// whole process and only grows.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(bool HasCrawlId, long? Id), byte> LoggedFailures = new();

    /// <summary>
    /// Audit list-item entry point: the id is passed as an audit id, so its failures are keyed with
    /// HasCrawlId false. Empty JSON returns defaults without any attempt to parse.
    /// </summary>
    public static WebsiteAuditCrawlListItemSettings Create(WebsiteAuditListItem websiteAudit)
    {
        if (websiteAudit is null)
        {
            throw new ArgumentNullException(nameof(websiteAudit));
        }

        if (websiteAudit.SerializedSettings.IsNullOrEmpty())
        {
            return new WebsiteAuditCrawlListItemSettings();
        }

        return Create(websiteAudit.SerializedSettings, nameof(Create), null, websiteAudit.Id);
    }

    /// <summary>
    /// Crawl list-item entry point: the id is passed as a crawl id, so its failures are keyed with
    /// HasCrawlId true.
    /// </summary>
    public static WebsiteAuditCrawlListItemSettings Create(WebsiteAuditCrawlListItem websiteAuditCrawl)
    {
        if (websiteAuditCrawl is null)
        {
            throw new ArgumentNullException(nameof(websiteAuditCrawl));
        }

        if (websiteAuditCrawl.SerializedSettings.IsNullOrEmpty())
        {
            return new WebsiteAuditCrawlListItemSettings();
        }

        return Create(websiteAuditCrawl.SerializedSettings, nameof(Create), websiteAuditCrawl.Id, null);
    }

    /// <summary>
    /// Parses with default serializer options. A parsed object is returned after its user agent is
    /// normalized. A JSON null falls through to defaults without logging, and an exception is
    /// logged once per id key and also yields defaults.
    /// </summary>
    private static WebsiteAuditCrawlListItemSettings Create(string serializedConfiguration, string operation, long? websiteAuditCrawlId, long? websiteAuditId)
    {
        try
        {
            var settings = JsonHelper.Deserialize<WebsiteAuditCrawlListItemSettings>(serializedConfiguration.AsMemory(), null);

            if (settings is not null)
            {
                // A stored user agent that contains the marker checked here is replaced by the
                // current built-in desktop or mobile string, chosen by IsMobile. Any other user
                // agent, including an empty one, is kept as stored.
                if (!string.IsNullOrEmpty(settings.UserAgentString) &&
                    settings.UserAgentString.IndexOf("+https://dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    settings.UserAgentString = !settings.IsMobile
                        ? "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)"
                        : "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
                }

                return settings;
            }
        }
        catch (Exception ex)
        {
            var logger = LoggerInstance.LokiLogger.ForContext<WebsiteAuditCrawlListItemSettings>();

            // TryAdd fails when this key was already logged, so later failures for the same crawl
            // or audit return defaults silently.
            if (!LoggedFailures.TryAdd((websiteAuditCrawlId.HasValue, websiteAuditCrawlId ?? websiteAuditId), default))
            {
                return new WebsiteAuditCrawlListItemSettings();
            }

            if (websiteAuditCrawlId.HasValue)
            {
                logger.Error(ex, "Failed to deserialize the crawl list-item configuration for {WebsiteAuditCrawlId}; falling back to defaults in {Operation}", websiteAuditCrawlId.Value, operation);
            }
            else
            {
                logger.Error(ex, "Failed to deserialize the crawl list-item configuration for {WebsiteAuditId}; falling back to defaults in {Operation}", websiteAuditId, operation);
            }
        }
        
        return new WebsiteAuditCrawlListItemSettings();
    }
}
