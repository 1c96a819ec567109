/*
 * Calls the static hreflang validator on single values and checks how it splits language from
 * region, the names it looks up for them, and which values count as valid. One test swaps the
 * current culture and restores it in finally, so later tests keep the culture they started with.
 */
using System.Globalization;
using Dalrotix.Core.WebsiteAuditor.International;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class HreflangValidatorTests
{
    [Fact]
    public void LanguageAndRegionAreSplitAtTheLastDash()
    {
        var result = HreflangValidator.Validate("en-GB");

        Assert.True(result.Valid);
        Assert.Equal("en", result.LanguageCode);
        Assert.Equal("GB", result.RegionCode);
        Assert.Equal("United Kingdom", result.Region);
        Assert.False(string.IsNullOrEmpty(result.Language));
    }

    [Fact]
    public void LowercaseRegionIsFoundUnderATurkishCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Turkish casing maps 'i' to a dotted capital I, so a culture-sensitive uppercase of "it"
        // does not give "IT". The region lookup must still find Italy.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            var result = HreflangValidator.Validate("it-it");

            Assert.True(result.Valid);
            Assert.Equal("Italy", result.Region);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("x-default")]
    [InlineData("zh-hant")]
    public void XDefaultAndChineseScriptsNeedNoRegion(string hreflang)
    {
        // x-default and the Chinese script subtag hant are both accepted without any region code.
        var result = HreflangValidator.Validate(hreflang);

        Assert.True(result.Valid);
        Assert.Null(result.RegionCode);
    }

    [Theory]
    [InlineData("en-QQ")]
    [InlineData("qq-GB")]
    [InlineData("qq")]
    public void UnknownLanguageOrRegionIsInvalid(string hreflang)
    {
        Assert.False(HreflangValidator.Validate(hreflang).Valid);
    }
}
