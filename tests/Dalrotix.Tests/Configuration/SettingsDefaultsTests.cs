/*
 * Checks SetupDefaults on a Settings object built in memory, with no database. One call has to
 * bring oversized, zero, null and undefined values back into range. It also has to set values this
 * test never assigns and reset LicenseChecked.
 */
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Xunit;

namespace Dalrotix.Tests.Configuration;

// Settings are loaded from the database and then run through SetupDefaults, which fills unset
// values and brings stored values back into range before the crawler and reports read them.
public class SettingsDefaultsTests
{
    [Fact]
    public void SetupDefaults_fills_unset_values_and_clamps_stored_ones()
    {
        // Each value here is out of range or unset. After the call, 999 reads 250 and the two
        // zeros read 230 and 40. The null cooldown takes the class default, and the enum cast from
        // 42 becomes Pause.
        var settings = new Settings
        {
            PageSize = 999,
            MetaDescriptionTooLong = 0,
            TitleTooShort = 0,
            MaxRateLimitAttemptsPerUrl = 1,
            RateLimitInitialCooldownSeconds = null,
            RateLimitExhaustionAction = (RateLimitExhaustionAction)42,
            ExcludedPaths = "/share/",
            LicenseChecked = true,
        };

        settings.SetupDefaults();

        Assert.Equal(250, settings.PageSize);
        Assert.Equal(230, settings.MetaDescriptionTooLong);
        Assert.Equal(40, settings.TitleTooShort);
        Assert.Equal(Settings.MinRateLimitAttemptsPerUrl, settings.MaxRateLimitAttemptsPerUrl);
        Assert.Equal(Settings.DefaultRateLimitInitialCooldownSeconds, settings.RateLimitInitialCooldownSeconds);
        Assert.Equal(RateLimitExhaustionAction.Pause, settings.RateLimitExhaustionAction);
        Assert.DoesNotContain("/share/", settings.ExcludedPaths);
        Assert.Equal(CrawlerType.Bot, settings.DefaultCrawlerType);
        Assert.True(settings.IsDefaultDeviceMobile);
        // LicenseChecked is set true above but must read false afterwards, so SetupDefaults resets
        // it rather than keeping the stored value.
        Assert.False(settings.LicenseChecked);
    }
}
