/*
 * Applies license-based crawler limits to audit settings and moves signature headers out of an
 * audit's custom headers. The limits come from the global settings' license type through
 * CrawlerLimitsClient, using the HTML limits for the Bot crawler type and the Chrome limits for
 * any other type. SetDefaults and MaximumThreadsAvailable build on those lookups.
 * ExtractShopifyHeaders changes the audit in place and reports whether any signature value was
 * newly captured.
 */
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.WebsiteAuditor.Queries;

using WebsiteAuditCrawlSettings = Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.Crawler;

public static class CrawlerHelper
{
    public static void SetDefaults(WebsiteAuditCrawlSettings settings)
    {
        var maximumThreads = MaximumThreads(settings.CrawlerType);
        var maximumUrlsPerSecond = MaximumUrlsPerSecond(settings.CrawlerType);

        // A thread count of 0 or above the cap resets both threads and URLs per second to the cap;
        // e.g. cap 10 with 25 requested gives 10, while 5 requested keeps 5 and leaves the URL
        // rate untouched.
        if (settings.MaximumNumberThreads > maximumThreads || settings.MaximumNumberThreads == 0)
        {
            settings.MaximumNumberThreads = maximumThreads;
            settings.MaximumNumberUrlsPerSecond = maximumUrlsPerSecond;
        }
    }
    
    /// <summary>
    /// Signature headers are a bit special - they are moved out of the custom headers
    /// and kept on the audit itself.
    /// </summary>
    public static bool ExtractShopifyHeaders(WebsiteAudit audit)
    {
        // Becomes true only when an empty signature slot on the audit receives a value; a
        // signature header whose slot is already filled is dropped without any change.
        var hasCapturedNewHeader = false;
        
        var otherCustomHeaders = new List<CustomHeader>();
        
        foreach (var header in audit.Settings.CustomHeaders)
        {
            // Names match case-insensitively; if the same signature header occurs twice, the first
            // one fills the empty slot and later ones are dropped.
            if (header.Name.Equals("Signature", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(audit.ShopifySignature))
                {
                    hasCapturedNewHeader = true;
                    audit.ShopifySignature = header.Value;
                }
            }
            else if (header.Name.Equals("Signature-Input", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(audit.ShopifySignatureInput))
                {
                    hasCapturedNewHeader = true;
                    audit.ShopifySignatureInput = header.Value;
                }
            }
            else if (header.Name.Equals("Signature-Agent", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(audit.ShopifySignatureAgent))
                {
                    hasCapturedNewHeader = true;
                    audit.ShopifySignatureAgent = header.Value;
                }
            }
            else
            {
                otherCustomHeaders.Add(header);
            }
        }
        
        // The expiry comes from the stored input, whether it was just captured or already present;
        // when no expiry can be extracted, it defaults to 90 days from local now.
        if (!string.IsNullOrEmpty(audit.ShopifySignatureInput))
        {
            var (_, expires) = Dalrotix.Common.Cryptography.SignatureHelpers.ExtractDateTimes(audit.ShopifySignatureInput);
            
            audit.ShopifySignatureExpiresDate = expires ?? DateTime.Now.AddDays(90);
        }
        else
        {
            audit.ShopifySignatureExpiresDate = null;
        }
        
        // Replacing the list removes every signature header from the settings, including ones that
        // were not captured.
        audit.Settings.CustomHeaders = otherCustomHeaders;

        return hasCapturedNewHeader;
    }

    public static int MaximumThreads(CrawlerType crawlerType)
    {
        // Both limit lookups read the license type from the global settings on each call, so their
        // results follow the current license.
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        var limits = StaticServiceProvider.Common.CrawlerLimitsClient.GetLimits(settings.LicenseType);
        
        // Any type other than Bot falls through to the Chrome instance limit.
        if (crawlerType == CrawlerType.Bot)
        {
            return limits.MaximumHtmlThreads;
        }
        
        return limits.MaximumChromeInstances;
    }
    
    public static int MaximumUrlsPerSecond(CrawlerType crawlerType)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        var limits = StaticServiceProvider.Common.CrawlerLimitsClient.GetLimits(settings.LicenseType);

        if (crawlerType == CrawlerType.Bot)
        {
            return limits.MaximumHtmlUrlsPerSecond;
        }

        return limits.MaximumChromeUrlsPerSecond;
    }

    public static int MaximumThreadsAvailable(IMainDatabaseSession mainDatabaseSession, CrawlerType crawlerType = CrawlerType.Bot)
    {
        // Defaults to the Bot crawler type, so callers get the HTML thread cap unless they say
        // otherwise.
        var allowThreads = MaximumThreads(crawlerType);

        var currentThreads = GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(mainDatabaseSession);

        // Can be negative when more threads are running than allowed; e.g. a cap of 8 with 10
        // running gives -2.
        return allowThreads - currentThreads;
    }
}
