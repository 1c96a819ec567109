/*
 * Throttles requests per domain, each domain registered with a minimum delay in milliseconds.
 */
using System;

namespace Dalrotix.Core.Crawler
{
    internal interface IDomainRateLimiter
    {
        void RateLimit(Uri uri);

        void AddDomain(Uri uri, long minCrawlDelayInMillisecs);
    }
}
