/*
 * Names three kinds of rule change: path rule, sitemap and crawl delay.
 */
using Dalrotix.Common.Uris;
using Dalrotix.Core.Robots.Caching;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Robots;

public enum RuleChangeType
{
    PathRule,
    Sitemap,
    CrawlDelay
}
