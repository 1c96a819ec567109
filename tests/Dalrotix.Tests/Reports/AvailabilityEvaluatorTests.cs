/*
 * Tests AvailabilityEvaluator.Evaluate, which takes a report manifest, the crawl's settings and a
 * licence tier and returns whether the report is enabled and, if not, a reason. The first test
 * moves one input at a time away from a passing combination, so each false result is pinned to one
 * gate. The second test feeds a missing setting, a setting that is not a flag and an unknown tier,
 * and each of these must throw rather than merely disable.
 */
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// Whether a report of a crawl is offered: every required setting, one of the any-of settings, then
/// the minimum licence tier, in that order; a manifest naming what does not exist is an error.
/// </summary>
public sealed class AvailabilityEvaluatorTests
{
    /// <summary>
    /// One shared instance serves every case, since each Evaluate call receives all its inputs as
    /// arguments.
    /// </summary>
    private static readonly AvailabilityEvaluator Evaluator = new();

    private static ReportManifest Manifest(ManifestAvailability availability) =>
        new() { Report = "test", Availability = availability };

    [Fact]
    public void SettingsAndTierGates_DisableWithTheManifestsReason_AndAHigherTierSatisfiesALowerOne()
    {
        var manifest = Manifest(new ManifestAvailability
        {
            RequiresSettings = ["doSeoAudit"],
            RequiresAnyOfSettings = ["DoMobileAnalysis", "DoFrontend"],
            MinLicense = "site",
            DisabledReason = "Needs an SEO audit with rendering on a Site licence.",
        });
        // DoMobileAnalysis stays off and DoFrontend is on: one flag of the any-of pair is enough.
        var settings = new WebsiteAuditCrawlSettings { DoSeoAudit = true, DoFrontend = true };

        Assert.True(Evaluator.Evaluate(manifest, settings, LicenseType.Enterprise).Enabled);
        Assert.True(Evaluator.Evaluate(manifest, settings, LicenseType.Site).Enabled);

        // StarterPlus passes both settings gates and fails only on tier, so the manifest's
        // DisabledReason is returned word for word.
        var lowTier = Evaluator.Evaluate(manifest, settings, LicenseType.StarterPlus);
        Assert.False(lowTier.Enabled);
        Assert.Equal("Needs an SEO audit with rendering on a Site licence.", lowTier.Reason);
        // A tier outside the ordering ranks as None.
        Assert.False(Evaluator.Evaluate(manifest, settings, LicenseType.Pro).Enabled);

        // Neither any-of flag is set, so the report is off even on the highest tier.
        Assert.False(Evaluator.Evaluate(manifest, new WebsiteAuditCrawlSettings { DoSeoAudit = true }, LicenseType.Enterprise).Enabled);
        // The any-of gate is met, but the required flag is off.
        Assert.False(Evaluator.Evaluate(manifest, new WebsiteAuditCrawlSettings { DoSeoAudit = false, DoFrontend = true }, LicenseType.Enterprise).Enabled);
        // With no Availability at all nothing is gated, even for LicenseType.None.
        Assert.True(Evaluator.Evaluate(new ReportManifest { Report = "open" }, new WebsiteAuditCrawlSettings(), LicenseType.None).Enabled);
    }

    [Fact]
    public void UnknownOrNonFlagSettingAndUnknownTier_Throw()
    {
        var settings = new WebsiteAuditCrawlSettings { DoSeoAudit = true };

        Assert.Throws<InvalidOperationException>(() => Evaluator.Evaluate(Manifest(new ManifestAvailability { RequiresSettings = ["DoNoSuchThing"] }), settings, LicenseType.Enterprise));
        // UserAgentString exists on the settings but is not a flag, so it cannot count as on or
        // off.
        Assert.Throws<InvalidOperationException>(() => Evaluator.Evaluate(Manifest(new ManifestAvailability { RequiresAnyOfSettings = ["UserAgentString"] }), settings, LicenseType.Enterprise));
        Assert.Throws<InvalidOperationException>(() => Evaluator.Evaluate(Manifest(new ManifestAvailability { MinLicense = "Platinum" }), settings, LicenseType.Enterprise));
    }
}
