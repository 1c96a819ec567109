using Dalrotix.Core.WebsiteAuditor.UrlList;
using Xunit;

namespace Dalrotix.Tests.Engine;

public class UrlListSeedTests
{
    // A URL-list crawl schedules each pasted line after this normalisation: bare hosts (with or without a port)
    // get https, protocol-relative ones get "https:", and anything that is not a host is left as it was.
    [Theory]
    [InlineData("  example.com/a?b=1 ", "https://example.com/a?b=1")]
    [InlineData("localhost:8080/x", "https://localhost:8080/x")]
    [InlineData("//cdn.example.com/p", "https://cdn.example.com/p")]
    [InlineData("HTTP://Example.com", "HTTP://Example.com")]
    [InlineData("/relative/path", "/relative/path")]
    [InlineData("user@example.com", "user@example.com")]
    [InlineData("ftp:files", "ftp:files")]
    [InlineData("example.com:70000", "example.com:70000")]
    public void PastedLinesAreNormalisedBeforeScheduling(string line, string expected)
    {
        Assert.Equal(expected, UrlListUrlNormalizer.Normalize(line));
    }
}
