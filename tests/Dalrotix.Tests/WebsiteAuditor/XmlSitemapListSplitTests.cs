using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public sealed class XmlSitemapListSplitTests
{
    // A sitemap list typed with Windows line endings and a blank line gives the bare addresses.
    [Fact]
    public void WindowsLineEndingsWithABlankLine_GiveTrimmedAddresses()
    {
        Assert.Equal(
            ["https://a.test/1.xml", "https://a.test/2.xml", "https://a.test/3.xml"],
            XmlSitemapPageCrawler.SplitXmlSitemapList("https://a.test/1.xml\r\nhttps://a.test/2.xml\r\n\r\nhttps://a.test/3.xml\r\n"));
    }
}
