using System.Text;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Represents the result of detecting changes between two WebsiteAuditCrawlSettings instances.
/// Contains categorized sets of changes: crawl, analysis, performance, and integration settings.
/// </summary>
public sealed record SettingsChangeDetectionResult(
    IReadOnlyCollection<SettingChange> CrawlSettings,
    IReadOnlyCollection<SettingChange> AnalysisSettings,
    IReadOnlyCollection<SettingChange> PerformanceSettings,
    IReadOnlyCollection<SettingChange> IntegrationSettings)
{
    /// <summary>
    /// Gets all changes across all categories.
    /// </summary>
    public IReadOnlyCollection<SettingChange> AllChanges =>
        CrawlSettings.Concat(AnalysisSettings)
            .Concat(PerformanceSettings)
            .Concat(IntegrationSettings)
            .ToList();

    /// <summary>
    /// Gets a value indicating whether any changes were detected.
    /// </summary>
    public bool HasChanges => AllChanges.Count > 0;

    /// <summary>
    /// Gets the total number of changes across all categories.
    /// </summary>
    public int TotalChangeCount => AllChanges.Count;

    /// <summary>
    /// Returns a human-readable summary of all detected changes.
    /// </summary>
    public string ToSummaryString()
    {
        // AllChanges builds a new list on every access, so this method concatenates the four
        // categories more than once.
        if (!HasChanges)
        {
            return "No changes detected.";
        }

        var sb = new System.Text.StringBuilder();
        // The invariant culture keeps number formatting the same whatever culture the process runs
        // in.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Total changes detected: {TotalChangeCount}");
        sb.AppendLine();

        // Categories with no changes are left out, and the order here is the fixed report order
        // regardless of how changes were detected.
        AppendCategorySummary(sb, "Crawl Settings", CrawlSettings);
        AppendCategorySummary(sb, "Analysis Settings", AnalysisSettings);
        AppendCategorySummary(sb, "Performance Settings", PerformanceSettings);
        AppendCategorySummary(sb, "Integration Settings", IntegrationSettings);

        return sb.ToString();
    }

    /// <summary>
    /// Returns a detailed string representation of all changes.
    /// </summary>
    public string ToDetailedReport()
    {
        if (!HasChanges)
        {
            return "No changes detected.";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Settings Change Detection Report");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Total changes: {TotalChangeCount}");
        sb.AppendLine();

        AppendCategoryDetails(sb, "Crawl Settings", CrawlSettings);
        AppendCategoryDetails(sb, "Analysis Settings", AnalysisSettings);
        AppendCategoryDetails(sb, "Performance Settings", PerformanceSettings);
        AppendCategoryDetails(sb, "Integration Settings", IntegrationSettings);

        return sb.ToString();
    }

    private static void AppendCategorySummary(
        System.Text.StringBuilder sb,
        string categoryName,
        IReadOnlyCollection<SettingChange> changes)
    {
        if (changes.Count > 0)
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"{categoryName}: {changes.Count} change(s)");
        }
    }

    private static void AppendCategoryDetails(
        System.Text.StringBuilder sb,
        string categoryName,
        IReadOnlyCollection<SettingChange> changes)
    {
        if (changes.Count == 0)
        {
            return;
        }

        // Headings use "##" so the detailed report reads as Markdown.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"## {categoryName} ({changes.Count} change(s))");
        sb.AppendLine();

        foreach (var change in changes)
        {
            // Each change is rendered through SettingChange's formatting, where collections show
            // only an item count.
            sb.AppendLine($"  - {change.ToHumanReadableString()}");
        }

        sb.AppendLine();
    }
}
