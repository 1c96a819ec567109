using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Licensing;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class UrlRewriterTests
{
    // Removing one parameter keeps the others as they were: an encoded '&' stays inside its value.
    [Fact]
    public void A_kept_value_with_an_encoded_ampersand_stays_one_value()
    {
        var rewriter = new UrlRewriter(new WebsiteAuditorConfiguration { ParametersToRemove = "utm_source" });

        var (uri, _) = rewriter.Rewrite(new Uri("https://a.test/search?q=fish%26chips&utm_source=mail&page=2"));

        Assert.Equal("?q=fish%26chips&page=2", uri.Query);
    }
}
