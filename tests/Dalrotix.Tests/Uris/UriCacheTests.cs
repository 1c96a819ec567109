/*
 * Parses the same relative link from two different pages through one UriCache, so the second call
 * can reuse the first call's cache entry.
 */
using Dalrotix.Core.Uris;
using Xunit;

namespace Dalrotix.Tests.Uris;

public class UriCacheTests
{
    [Fact]
    public void CachedEntryReusedByAnotherPageKeepsTheFirstCallersSelf()
    {
        var uriCache = new UriCache(new UriCacheOptions { RootUri = new Uri("https://a.test/"), DomainUrl = "https://a.test" });

        var (_, fromPageA) = uriCache.TryParse(UriType.Link, new Uri("https://a.test/a"), "/b");
        var (_, fromPageB) = uriCache.TryParse(UriType.Link, new Uri("https://a.test/b"), "/b");

        Assert.True(fromPageB.Self);
        Assert.False(fromPageA.Self);
    }
}
