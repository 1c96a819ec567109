/*
 * Loads and normalizes the full crawl settings stored as JSON on a crawl or an audit. Both public
 * Create overloads return defaults for empty JSON and otherwise hand off to the private Create.
 * That method picks Pascal-case options when they are allowed and detected, deserializes, fills
 * absent nested objects and the user agent, turns analytics flags on when their settings are
 * usable, and derives a spell-checker dictionary. JSON errors are logged at most once per crawl or
 * audit id and yield fresh defaults. SetLiteDefaults and SetBotUserAgent are separate adjustments
 * a caller applies to an instance that is already loaded.
 */
using System.Text.Json;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Extensions;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditCrawlSettings : Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings
{
    internal string Serialize()
    {
        return JsonHelper.Serialize(this);
    }
    
    public static WebsiteAuditCrawlSettings Create(WebsiteAuditCrawl websiteAuditCrawl)
    {
        if (websiteAuditCrawl is null)
        {
            throw new ArgumentNullException(nameof(websiteAuditCrawl));
        }

        if (websiteAuditCrawl.SerializedSettings.IsNullOrEmpty())
        {
            return new WebsiteAuditCrawlSettings();
        }
        
        // Crawl settings are checked for Pascal casing only if the crawl's version permits it.
        var isPascal = JsonHelper.SerializationIsPossiblyPascalCased(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);

        var settings = Create(websiteAuditCrawl.SerializedSettings, isPascal, "Create", websiteAuditCrawl.Id, null);
        
        // added in version 7, so before that, it was always disabled
        if (websiteAuditCrawl.VersionMajor < 7)
        {
            settings.DoCompressedLinkAnalysis = false;
        }

        return settings;
    }

    public static WebsiteAuditCrawlSettings Create(WebsiteAudit websiteAudit)
    {
        if (websiteAudit is null)
        {
            throw new ArgumentNullException(nameof(websiteAudit));
        }

        if (websiteAudit.SerializedSettings.IsNullOrEmpty())
        {
            return new WebsiteAuditCrawlSettings();
        }

        // possiblePascalCase is always true here, so for audits the JSON's detected casing alone
        // decides the options.
        return Create(websiteAudit.SerializedSettings, true, "Create", null, websiteAudit.Id);
    }

    private static WebsiteAuditCrawlSettings Create(string serializedConfiguration, bool possiblePascalCase, string operation, long? websiteAuditCrawlId, long? websiteAuditId)
    {
        try
        {
            JsonSerializerOptions serializerOptions = null;

            if (possiblePascalCase && JsonHelper.GetJsonDocumentPropertyCasing(serializedConfiguration.AsMemory()) == JsonPropertyCasing.PascalCase)
            {
                serializerOptions = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
            }

            var settings = JsonHelper.Deserialize<WebsiteAuditCrawlSettings>(serializedConfiguration.AsMemory(), serializerOptions);

            if (settings is not null)
            {
                // Default DoHtmlTemplateAnalysis to true whenever the property is absent
                // from the persisted JSON; honour an explicit "false".
                if (!JsonRootHasProperty(serializedConfiguration, "DoHtmlTemplateAnalysis"))
                {
                    settings.DoHtmlTemplateAnalysis = true;
                }

                // Nested objects absent from the JSON are replaced with empty instances so later
                // code can use them without null checks. A missing user agent becomes the built-in
                // desktop or mobile string, chosen by IsMobile.
                settings.AxeSettings ??= new AxeSettings();
                
                settings.UserAgentString ??= settings.IsMobile
                    ? "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com"
                    : "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";

                settings.GoogleSheetsSettings ??= new GoogleSheetsSettings();
                
                settings.ContentExtractionItems ??= new List<ContentExtractionItem>();
                
                // Analytics flags are only ever switched on here, never off: a disabled Google
                // Analytics flag is enabled when its settings report enabled and valid.
                if (!settings.DoGoogleAnalytics &&
                    settings.GoogleAnalyticsSettings != null && 
                    settings.GoogleAnalyticsSettings.IsEnabledAndValid())
                {
                    settings.DoGoogleAnalytics = true;
                }

                // Search Console counts as configured when it has a positive account id and a
                // non-empty site URL; an account id of 0, for example, leaves the flag as stored.
                if (!settings.DoGoogleSearchConsole &&
                    settings.GoogleSearchConsoleSettings != null &&
                    settings.GoogleSearchConsoleSettings.GoogleAccountId > 0 &&
                    settings.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty())
                {
                    settings.DoGoogleSearchConsole = true;
                }

                // UserAgentString is non-null here because of the ??= above. A value containing
                // the marker is swapped for the current built-in string, discarding any other text
                // stored around it.
                if (settings.UserAgentString.IndexOf("+https://dalrotix.com", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    settings.UserAgentString =
                        !settings.IsMobile
                            ? "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)"
                            : "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
                }

                // For user agents that mention bing in any case, narrow no-break space characters
                // (U+202F) are removed.
                if (settings.UserAgentString.IndexOf("bing", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    settings.UserAgentString = settings.UserAgentString.Replace("\u202f", string.Empty).Replace("\u202f", string.Empty);
                }

                // SyncSettings and CleanUpContentExtractionItems run after the defaults above, so
                // ContentExtractionItems is never null when it is cleaned.
                settings.SyncSettings();

                settings.CleanUpContentExtractionItems();

                // A spell-checker code is derived only when it is empty. AcceptLanguage, or en-US
                // when that is empty too, is written back to AcceptLanguage, and its lower-cased
                // form picks the nearest dictionary, for example en-gb for en-GB.
                if (settings.SpellCheckerLanguageCode.IsNullOrEmpty())
                {
                    var languageCode = settings.AcceptLanguage.IsNullOrEmpty() ? "en-US" : settings.AcceptLanguage;

                    settings.AcceptLanguage = languageCode;
                    
                    settings.SpellCheckerLanguageCode = SpellingChecker.GetNearestDictionary(languageCode.ToLower());
                }

                return settings;
            }
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught, so any other exception from deserialization or
            // normalization reaches the caller. A JSON null result falls through to the defaults
            // below without being logged.
            TryLogSettingsFailure(ex, operation, websiteAuditCrawlId, websiteAuditId);
        }
            
        // Do not try to repair settings, just create an empty set
        // of default crawlsettings and let the user sort out any 
        // issues in the UI.  The repair process might mess
        // with the config in a way we wouldn't expect - it's not
        // worth it.
        return new WebsiteAuditCrawlSettings();
    }

    /// <summary>
    /// Shared once-per-id log record; the flag keeps crawl and audit ids apart, and entries stay
    /// for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(bool HasCrawlId, long? Id), byte> LoggedSettingsFailures = new();

    /// <summary>
    /// Internal, so other loaders in the assembly can share the same suppression. A key already
    /// present means the failure was logged before, so nothing is written, and any error raised
    /// while logging is swallowed.
    /// </summary>
    internal static void TryLogSettingsFailure(Exception exception, string operation, long? websiteAuditCrawlId, long? websiteAuditId)
    {
        try
        {
            var logger = StaticServiceProvider.Common.Logger.ForContext<WebsiteAuditCrawlSettings>();

            if (!LoggedSettingsFailures.TryAdd((websiteAuditCrawlId.HasValue, websiteAuditCrawlId ?? websiteAuditId), default))
            {
                return;
            }

            if (websiteAuditCrawlId.HasValue)
            {
                logger.Error(exception, "Could not load stored crawl settings for {WebsiteAuditCrawlId}; falling back to defaults in {Operation}", websiteAuditCrawlId.Value, operation);
            }
            else
            {
                logger.Error(exception, "Could not load stored crawl settings for {WebsiteAuditId}; falling back to defaults in {Operation}", websiteAuditId, operation);
            }
        }
        catch
        {
            // Logging must never interfere with settings fallback.
        }
    }

    /// <summary>
    /// Determines whether a single JSON document has a top-level property with the
    /// given case-insensitive name.
    /// </summary>
    private static bool JsonRootHasProperty(string json, string propertyName)
    {
        // Parses the JSON a second time, apart from the deserializer, so the check sees whether
        // the key was written at all; a camel-cased doHtmlTemplateAnalysis key also counts. A
        // non-object root or unparsable text returns false.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable JSON is treated as not having the property.
        }

        return false;
    }

    /// <summary>
    /// Caps throughput: zero or values above the cap become the cap, while smaller positive values
    /// stay. For example, 8 threads becomes 4, 2 stays 2 and 0 becomes 4, and 25000 pages becomes
    /// 10000. The listed analyses are then switched off whatever the stored settings say.
    /// </summary>
    public void SetLiteDefaults()
    {
        if (this.MaximumNumberThreads == 0 || this.MaximumNumberThreads > 4)
        {
            this.MaximumNumberThreads = 4;
        }

        if (this.MaximumNumberUrlsPerSecond == 0 || this.MaximumNumberUrlsPerSecond > 4)
        {
            this.MaximumNumberUrlsPerSecond = 4;
        }

        if (this.MaximumPagesToCrawl == 0 || this.MaximumPagesToCrawl > 10000)
        {
            this.MaximumPagesToCrawl = 10000;
        }

        this.DoFrontend = false;
        this.DoAccessibility = false;
        this.DoAmpAnalysis = false;
        this.DoCodeCoverageAnalysis = false;
        this.DoKeywordsAnalysis = false;
        this.DoTechnologies = false;
        this.DoInternationalAnalysis = false;
    }

    /// <summary>
    /// The first domain found in the user agent, checked in this order, decides the robots token;
    /// with no match the previous BotUserAgentString is kept. A null or empty result then falls
    /// back to *, as when a custom match has an empty CustomBotUserAgent.
    /// </summary>
    public void SetBotUserAgent()
    {
        if (this.UserAgentString.IndexOf("www.google.com", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = "Googlebot";
        }
        else if (this.UserAgentString.IndexOf("www.bing.com", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = "Bingbot";
        }
        else if (this.UserAgentString.IndexOf("yandex.com", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = "YandexBot";
        }
        else if (this.UserAgentString.IndexOf("www.baidu.com", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = "Baiduspider";
        }
        else if (this.UserAgentString.IndexOf("duckduckgo.com", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = "DuckDuckBot";
        }
        else if (this.UserAgentString.IndexOf("custom", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.BotUserAgentString = this.CustomBotUserAgent;
        }

        if (string.IsNullOrEmpty(this.BotUserAgentString))
        {
            this.BotUserAgentString = "*";
        }
    }
}
