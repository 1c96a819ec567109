/*
 * Sample-URL provider that ignores the crawl, the hint and max, and always returns an empty list.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

public sealed class EmptySampleUrlsProvider : ISampleUrlsProvider
{
    public IReadOnlyList<string> GetSampleUrls(WebsiteAuditCrawl crawl, Hint hint, int max = 5)
    {
        return Array.Empty<string>();
    }
}
