using Dalrotix.Core.Seo;
using Dalrotix.WebsiteAuditor.Licensing;
using Xunit;

namespace Dalrotix.Tests.Seo;

public class ResponseVsRenderUiBuilderTests
{
    // A heading repeated in the response but rendered once, then one the render dropped: the
    // comparison still shows, with the dropped heading on the response side.
    [Fact]
    public void RepeatedHeadingBeforeAMissingOneStillGivesTheComparison()
    {
        var html = ResponseVsRenderUiBuilder.GetDiffTabs(new WebsiteAuditorConfiguration(), new Uri("https://example.test/"),
            "<html><body><h2>Cakes</h2><h2>Cakes</h2><h2>Pies</h2></body></html>",
            "<html><body><h2>Cakes</h2></body></html>");

        Assert.Contains("Pies", html);
    }
}
