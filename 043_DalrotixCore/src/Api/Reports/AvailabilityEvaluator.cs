using System.Reflection;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Evaluates a manifest's <see cref="ManifestAvailability"/> rules against the crawl's settings
/// and the active license tier.
/// </summary>
public sealed class AvailabilityEvaluator
{
    /// <summary>
    /// Rules are checked in order: all required settings, then any-of settings, then licence tier.
    /// The first failing gate returns Disabled with the manifest's reason.
    /// </summary>
    public ReportAvailability Evaluate(
        ReportManifest manifest,
        WebsiteAuditCrawlSettings settings,
        LicenseType activeLicense)
    {
        var rules = manifest.Availability;
        // A manifest with no availability block is always enabled.
        if (rules == null)
        {
            return Enabled();
        }

        // Every name in requiresSettings must resolve to a true bool property on the settings object.
        foreach (var settingName in rules.RequiresSettings ?? new List<string>())
        {
            if (!GetBoolFlag(settings, settingName))
            {
                return Disabled(rules);
            }
        }

        // At least one name in requiresAnyOfSettings must resolve to a true bool property.
        var anyOf = rules.RequiresAnyOfSettings ?? new List<string>();
        // An empty or absent any-of list imposes no constraint, rather than failing for lack of a
        // match.
        if (anyOf.Count > 0)
        {
            bool matched = false;
            foreach (var settingName in anyOf)
            {
                if (GetBoolFlag(settings, settingName))
                {
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                return Disabled(rules);
            }
        }

        // License gate is a minimum-tier check: the active license must be at or above the required tier
        // under this ordering, so a higher tier satisfies a lower one.
        //
        //   None  <  Starter  <  StarterPlus  <  Site  <  SitePlus  <  CrawlerEnterprise  <  Enterprise
        if (!string.IsNullOrEmpty(rules.MinLicense))
        {
            // An unrecognised tier name throws instead of disabling, so manifest typos surface as
            // errors. Parsing ignores case.
            if (!Enum.TryParse<LicenseType>(rules.MinLicense, true, out var required))
            {
                throw new InvalidOperationException(
                    $"Unknown license tier '{rules.MinLicense}' in manifest '{manifest.Report}'.");
            }

            if (!MeetsMinimum(activeLicense, required))
            {
                return Disabled(rules);
            }
        }

        return Enabled();
    }

    /// <summary>
    /// Reads a named setting off the crawl settings object and requires it to be a bool property.
    /// Throws on an unknown name or a non-bool property — a manifest must not reference a setting that
    /// does not exist or evaluate as a non-flag. The lookup is case-insensitive.
    /// </summary>
    private static bool GetBoolFlag(WebsiteAuditCrawlSettings settings, string name)
    {
        // IgnoreCase lets manifests write setting names in camelCase against PascalCase
        // properties.
        var property = typeof(WebsiteAuditCrawlSettings).GetProperty(
            name,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

        if (property == null || property.PropertyType != typeof(bool))
        {
            throw new InvalidOperationException(
                $"Manifest references unknown boolean setting '{name}' on WebsiteAuditCrawlSettings.");
        }

        // A null from GetValue is read as false. A bool property cannot yield null, so the
        // fallback only guards the cast.
        return (bool)(property.GetValue(settings) ?? false);
    }

    /// <summary>
    /// True if the active license tier is at or above the manifest's required tier
    /// (None &lt; Starter &lt; StarterPlus &lt; Site &lt; SitePlus &lt; CrawlerEnterprise &lt; Enterprise).
    /// </summary>
    private static bool MeetsMinimum(LicenseType active, LicenseType required)
    {
        return Rank(active) >= Rank(required);
    }

    /// <summary>
    /// Ordinal rank of a license tier under the gating ordering: the higher rank satisfies the lower.
    /// Unknown tiers rank as None.
    /// </summary>
    private static int Rank(LicenseType type)
    {
        // Ranks are explicit, not the enum's underlying values, so reordering or renumbering
        // LicenseType does not change gating. A new tier must be added here or it ranks as None.
        return type switch
        {
            LicenseType.None => 0,
            LicenseType.Starter => 1,
            LicenseType.StarterPlus => 2,
            LicenseType.Site => 3,
            LicenseType.SitePlus => 4,
            LicenseType.CrawlerEnterprise => 5,
            LicenseType.Enterprise => 6,
            _ => 0,
        };
    }

    private static ReportAvailability Enabled() => new()
    {
        Enabled = true,
        Reason = null
    };

    private static ReportAvailability Disabled(ManifestAvailability rules) => new()
    {
        Enabled = false,
        Reason = rules.DisabledReason
    };
}
