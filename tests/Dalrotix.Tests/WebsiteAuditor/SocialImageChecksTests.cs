using Dalrotix.Core.WebsiteAuditor.Social;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public sealed class SocialImageChecksTests
{
    // A GIF social image is a usable image: not flagged invalid, and its size is judged like any other.
    [Fact]
    public void GifImage_IsValidAndItsSizeIsChecked()
    {
        var gif = new SocialImageResult(200, false, SocialImageChecks.NormaliseContentType("image/gif"), 1000, 1000, 1000);

        Assert.False(SocialImageChecks.Invalid(gif));
        Assert.True(SocialImageChecks.IncorrectSize(gif));
    }
}
