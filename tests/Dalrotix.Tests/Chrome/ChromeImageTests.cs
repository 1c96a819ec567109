/*
 * Checks that ChromeImage.IsLazy returns false when Loading is "auto", in any letter casing.
 */
using Dalrotix.Core.Chrome;
using Xunit;

namespace Dalrotix.Tests.Chrome;

public sealed class ChromeImageTests
{
    [Theory]
    [InlineData("auto")]
    [InlineData("AUTO")]
    public void An_image_loading_auto_in_any_casing_is_not_lazy(string loading)
    {
        Assert.False(new ChromeImage { Loading = loading }.IsLazy());
    }
}
