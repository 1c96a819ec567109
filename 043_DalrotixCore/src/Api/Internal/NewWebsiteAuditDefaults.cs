/*
 * Copies global default settings onto a new audit's crawl settings. Most target values are
 * overwritten only when the matching setting is non-empty, so blank settings leave the target's
 * existing values in place.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Api.Internal;

public static class NewWebsiteAuditDefaults
{
    public static void Apply(WebsiteAuditCrawlSettings target, Settings settings)
    {
        if (settings.DefaultUserAgent.IsNotNullOrEmpty())
        {
            target.UserAgentString = settings.DefaultUserAgent;
        }

        if (settings.CustomUserAgent.IsNotNullOrEmpty())
        {
            target.CustomUserAgent = settings.CustomUserAgent;
        }

        if (settings.CustomBotUserAgent.IsNotNullOrEmpty())
        {
            target.CustomBotUserAgent = settings.CustomBotUserAgent;
        }
        else
        {
            // A missing bot user agent falls back to the wildcard "*" rather than keeping the
            // target's previous value.
            target.CustomBotUserAgent = "*";
        }

        if (settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
        {
            target.AcceptLanguage = settings.DefaultAcceptLanguage;
        }

        target.LimitUrlsPerSecond = true;
        target.IgnoredHints = settings.IgnoredHints;
        // An unset nullable default turns template analysis on.
        target.DoHtmlTemplateAnalysis = settings.DefaultDoHtmlTemplateAnalysis.GetValueOrDefault(true);
    }
}
