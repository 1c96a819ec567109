/*
 * Holds which report sections to include when printing a crawl, with every section on by default.
 * Create parses the crawl's SerializedPrintSettings and uses Pascal-case serializer options only
 * when the crawl's version allows Pascal casing and the JSON's own property casing is detected as
 * Pascal. Empty input returns all-on defaults, and so does a parse failure once it has been
 * logged.
 */
using System.Text.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditCrawlPrintSettings
{
    public bool Overview { get; set; } = true;

    public bool Seo { get; set; } = true;

    public bool Internal { get; set; } = true;

    public bool Links { get; set; } = true;

    public bool Indexability { get; set; } = true;

    public bool Redirects { get; set; } = true;

    public bool OnPage { get; set; } = true;

    public bool Social { get; set; } = true;

    public bool DuplicateContent { get; set; } = true;

    public bool XmlSitemaps { get; set; } = true;

    public bool Security { get; set; } = true;

    public bool PageResources { get; set; } = true;

    public bool Performance { get; set; } = true;

    public bool PageSpeed { get; set; } = true;

    public bool MobileFriendly { get; set; } = true;

    public bool FrontEnd { get; set; } = true;

    public bool CodeCoverage { get; set; } = true;

    public bool Accessibility { get; set; } = true;

    public bool International { get; set; } = true;

    public bool Amp { get; set; } = true;

    public bool SearchTraffic { get; set; } = true;

    public bool Keywords { get; set; } = true;

    public bool External { get; set; } = true;

    public bool StructuredData { get; set; } = true;

    public bool Rendered { get; set; } = true;

    /// <summary>
    /// Written with JsonHelper's default options; Create reads the JSON back with null options,
    /// that is those defaults, unless both Pascal checks pass.
    /// </summary>
    internal string Serialize()
    {
        return JsonHelper.Serialize(this);
    }

    public static WebsiteAuditCrawlPrintSettings Create(WebsiteAuditCrawl websiteAuditCrawl)
    {
        if (websiteAuditCrawl is null)
        {
            throw new ArgumentNullException(nameof(websiteAuditCrawl));
        }

        if (websiteAuditCrawl.SerializedPrintSettings.IsNullOrEmpty())
        {
            return new WebsiteAuditCrawlPrintSettings();
        }

        if (websiteAuditCrawl.SerializedPrintSettings.IsNotNullOrEmpty())
        {
            try
            {
                var isPascal = JsonHelper.SerializationIsPossiblyPascalCased(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);

                JsonSerializerOptions serializerOptions = null;

                // Both conditions must hold: a crawl whose version rules out Pascal casing is
                // parsed with default options even if its JSON looks Pascal-cased.
                if (isPascal && JsonHelper.GetJsonDocumentPropertyCasing(websiteAuditCrawl.SerializedPrintSettings.AsMemory()) == JsonPropertyCasing.PascalCase)
                {
                    serializerOptions = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
                }

                // The result is returned as is, so a stored JSON null yields null rather than
                // defaults.
                return JsonHelper.Deserialize<WebsiteAuditCrawlPrintSettings>(websiteAuditCrawl.SerializedPrintSettings.AsMemory(), serializerOptions);
            }
            catch (Exception ex)
            {
                // Every failure is logged, with no once-per-crawl suppression, and the method then
                // returns all-on defaults.
                var logger = LoggerInstance.LokiLogger.ForContext<WebsiteAuditCrawlPrintSettings>();

                logger.Error(ex, "An error occurred whilst deserializing the WebsiteAudit configuration for {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        }

        return new WebsiteAuditCrawlPrintSettings();
    }
}
