using Dalrotix.Core.Crawler.Scheduling;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// Provides link scheduling and caching functionality using a Redis backend to deduplicate crawled links.
/// </summary>
public sealed partial class LinkSchedulerRedisCache : ILinkScheduler, IDisposable
{
}
