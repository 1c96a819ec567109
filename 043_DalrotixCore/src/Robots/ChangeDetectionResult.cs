/*
 * Finds what changed between two robots files. Each file is flattened into a set of RuleChange
 * entries, and set differences in both directions give the inserted and deleted entries.
 * RuleChange's custom equality ignores user-agent order, so reordering agents within a rule counts
 * as no change, and duplicates within one file fold into one entry.
 */
using Dalrotix.Analysers.Robots;

namespace Dalrotix.Core.Robots;

public class RobotsTextChangeDetection
{
    /// <summary>
    /// Example: old has Disallow /a for "*", and new has Disallow /a and Disallow /b for "*". That
    /// gives inserted [/b] and deleted []. Changing a group's crawl delay shows each of its path
    /// rules as one deletion plus one insertion, because CrawlDelay is part of each entry.
    /// </summary>
    public static ChangeDetectionResult DetectChanges(RobotsFile oldFile, RobotsFile newFile)
    {
        ArgumentNullException.ThrowIfNull(oldFile, nameof(oldFile));
        ArgumentNullException.ThrowIfNull(newFile, nameof(newFile));

        var oldItems = FlattenRules(oldFile);
        var newItems = FlattenRules(newFile);

        // Except relies on RuleChange.Equals and GetHashCode, and its result holds no duplicates.
        var deleted = oldItems.Except(newItems).ToList();
        var inserted = newItems.Except(oldItems).ToList();

        return new ChangeDetectionResult(inserted, deleted);
    }

    static HashSet<RuleChange> FlattenRules(RobotsFile file)
    {
        var result = new HashSet<RuleChange>();

        foreach (var rule in file.AccessRules)
        {
            var userAgentsArray = rule.UserAgents.ToList();

            foreach (var pathRule in rule.PathRules)
            {
                result.Add(new RuleChange(RuleChangeType.PathRule, pathRule.Path, pathRule.RuleType, null,
                    userAgentsArray, rule.CrawlDelay));
            }

            // A group with a crawl delay but no paths still gets an entry, so changes to its delay
            // are detected. A group with neither produces nothing.
            if (rule.PathRules.Count == 0 && rule.CrawlDelay is not null)
            {
                result.Add(new RuleChange(RuleChangeType.CrawlDelay, null, null, null,
                    userAgentsArray, rule.CrawlDelay));
            }
        }

        foreach (var sitemapUrl in file.SitemapUrls)
        {
#pragma warning disable RCS1242
            // Sitemap entries have no user agents or delay, so only the sitemap URL tells them
            // apart.
            result.Add(new RuleChange(RuleChangeType.Sitemap, null, null, sitemapUrl.Sitemap,
                new List<string>(), null));
#pragma warning restore RCS1242
        }

        return result;
    }
}

// ReSharper disable once StringLiteralTypo
public sealed record ChangeDetectionResult(IReadOnlyCollection<RuleChange> NewRules,
    IReadOnlyCollection<RuleChange> DeletedRules);

// ReSharper disable once StringLiteralTypo
public sealed record RuleChange(RuleChangeType RuleType, string? Path, PathRuleType? PathRuleType, Uri? SitemapUrl,
    IReadOnlyCollection<string> UserAgents, int? CrawlDelay)
{
    /// <summary>
    /// User agents are compared as sorted sequences, so ["a","b"] equals ["b","a"]. Counts still
    /// matter, so ["a","a"] does not equal ["a"]. Path uses an ordinal, case-sensitive comparison.
    /// </summary>
    public bool Equals(RuleChange? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return RuleType == other.RuleType
               && string.Equals(Path, other.Path, StringComparison.Ordinal)
               && PathRuleType == other.PathRuleType
               && Equals(SitemapUrl, other.SitemapUrl)
               && CrawlDelay == other.CrawlDelay
               && UserAgents.OrderBy(ua => ua, StringComparer.Ordinal)
                   .SequenceEqual(other.UserAgents.OrderBy(ua => ua, StringComparer.Ordinal),
                       StringComparer.Ordinal);
    }

    /// <summary>
    /// Agents are hashed in the same sorted order Equals uses, so entries that are equal always
    /// hash alike, which HashSet and Except depend on.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RuleType);
        hash.Add(Path);
        hash.Add(PathRuleType);
        hash.Add(SitemapUrl);
        hash.Add(CrawlDelay);

        foreach (var userAgent in UserAgents.OrderBy(ua => ua, StringComparer.Ordinal))
        {
            hash.Add(userAgent);
        }

        return hash.ToHashCode();
    }
}
