/*
 * Turns the crawl's hints into integer scores: one per report section, plus site, SEO and template
 * scores that average the section scores. Scores loads the crawl's hint cache and passes the hint
 * list to ScoreSections. ScoreSections calls Score once per section with a per-section damping
 * factor and writes each result and its Score into the shared HintStatistics. Score narrows the
 * hints to one section or subsection and passes them to CalculateScore, which weighs triggered and
 * passing hints per importance bucket using coverage values read from that same HintStatistics.
 * AddSiteScore sums each section result into running totals that ScoreSections later divides by
 * their section count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Hints;

/// <summary>
/// Holds no state of its own: every input arrives as an argument, and every output is written into
/// the HintStatistics or HintScoreResults objects passed in.
/// </summary>
internal static class HintScoreCalculator
{
    /// <summary>
    /// Adds every counter of one section result into a running total and counts the section. Score
    /// therefore holds a sum until ScoreSections divides it by Sections, while the other counters
    /// stay as plain totals across sections.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AddSiteScore(HintScoreResults siteScoreResults, HintScoreResults scoreResults)
    {
        siteScoreResults.Insights += scoreResults.Insights;
        siteScoreResults.Critical += scoreResults.Critical;
        siteScoreResults.High += scoreResults.High;
        siteScoreResults.Issues += scoreResults.Issues;
        siteScoreResults.Ignored += scoreResults.Ignored;
        siteScoreResults.IgnoredTriggered += scoreResults.IgnoredTriggered;
        siteScoreResults.Low += scoreResults.Low;
        siteScoreResults.Medium += scoreResults.Medium;
        siteScoreResults.Opportunities += scoreResults.Opportunities;
        siteScoreResults.Diagnostics += scoreResults.Diagnostics;
        siteScoreResults.Passes += scoreResults.Passes;
        siteScoreResults.PotentialIssues += scoreResults.PotentialIssues;
        siteScoreResults.Score += scoreResults.Score;
        siteScoreResults.Sections++;
    }

    public static void Scores(ILogger logger, Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, HintStatistics statistics,
        Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings settings, bool isTemplate = false)
    {
        // The session is created or reused for this crawl and handed to LoadCache below.
        var session = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, logger);

        var client = new HintsClient(websiteAuditCrawl, default(LicenseType));

        // Runs before FetchAll, so the hint list is requested only after the crawl's cache has
        // been loaded with this session.
        HintsClient.LoadCache(websiteAuditCrawl, session, LicenseType.Pro);

        // The whole list is handed on; ScoreSections narrows it per section through Score.
        var cachedHints = client.FetchAll();
        ScoreSections(logger, cachedHints, statistics, settings, isTemplate);

    }

    /// <summary>
    /// Scores each section in a fixed order and feeds the result into up to three accumulators.
    /// Site takes every scored section. SEO leaves out Security, Accessibility, Performance, Mobile
    /// Friendly, Organic Search Traffic and Rendered. Template leaves out Redirects, Social, AMP
    /// and XML Sitemaps. The first four sections are always scored; the rest only when
    /// CanIncludeHintSection allows. The number passed after the null subsection is the damping
    /// factor: 4 for Indexability and Links, 3 for Duplicate Content, 2 for On Page and Social, and
    /// 1 elsewhere.
    /// </summary>
    internal static void ScoreSections(ILogger logger, IReadOnlyList<Hint> cachedHints, HintStatistics statistics, WebsiteAuditCrawlSettings settings, bool isTemplate = false)
    {
        var seoScoreResults = new HintScoreResults();
        var siteScoreResults = new HintScoreResults();
        var templateScoreResults = new HintScoreResults();

        //Internal URLs
        statistics.InternalUrlsScoreResults = Score(cachedHints, settings, statistics, "Internal URLs", null, 1, isTemplate, logger);
        // The section score is copied into its own property next to the full results; the same
        // pattern repeats for each section below.
        statistics.InternalUrlsScore = statistics.InternalUrlsScoreResults.Score;
        AddSiteScore(siteScoreResults, statistics.InternalUrlsScoreResults);
        AddSiteScore(seoScoreResults, statistics.InternalUrlsScoreResults);
        AddSiteScore(templateScoreResults, statistics.InternalUrlsScoreResults);

        //Indexability
        statistics.IndexabilityScoreResults = Score(cachedHints, settings, statistics, "Indexability", null, 4, isTemplate, logger);
        statistics.IndexabilityScore = statistics.IndexabilityScoreResults.Score;
        AddSiteScore(siteScoreResults, statistics.IndexabilityScoreResults);
        AddSiteScore(seoScoreResults, statistics.IndexabilityScoreResults);
        AddSiteScore(templateScoreResults, statistics.IndexabilityScoreResults);

        //Redirects
        statistics.RedirectsScoreResults = Score(cachedHints, settings, statistics, "Redirects", null, 1, isTemplate, logger);
        statistics.RedirectsScore = statistics.RedirectsScoreResults.Score;
        AddSiteScore(siteScoreResults, statistics.RedirectsScoreResults);
        // Redirects feeds the site and SEO totals only, not the template total.
        AddSiteScore(seoScoreResults, statistics.RedirectsScoreResults);

        //On page
        statistics.OnPageScoreResults = Score(cachedHints, settings, statistics, "On Page", null, 2, isTemplate, logger);
        statistics.OnPageScore = statistics.OnPageScoreResults.Score;
        AddSiteScore(siteScoreResults, statistics.OnPageScoreResults);
        AddSiteScore(seoScoreResults, statistics.OnPageScoreResults);
        AddSiteScore(templateScoreResults, statistics.OnPageScoreResults);

        //Duplicate content
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Duplicate Content"))
        {
            statistics.DuplicateContentScoreResults = Score(cachedHints, settings, statistics, "Duplicate Content", null, 3, isTemplate,
                logger);
            statistics.DuplicateContentScore = statistics.DuplicateContentScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.DuplicateContentScoreResults);
            AddSiteScore(seoScoreResults, statistics.DuplicateContentScoreResults);
            AddSiteScore(templateScoreResults, statistics.DuplicateContentScoreResults);
        }
        else
        {
            // A section left out gets a flat 100 but is not added to any accumulator, so it
            // neither raises nor lowers the averages. Its ScoreResults property is not assigned
            // here.
            statistics.DuplicateContentScore = 100;
        }

        // Social
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Social"))
        {
            statistics.SocialScoreResults = Score(cachedHints, settings, statistics, "Social", null, 2, isTemplate, logger);
            // Social counts for site and SEO only.
            statistics.SocialScore = statistics.SocialScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.SocialScoreResults);
            AddSiteScore(seoScoreResults, statistics.SocialScoreResults);
        }
        else
        {
            statistics.SocialScore = 100;
        }

        // Security
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Security"))
        {
            // Security, like Accessibility, Performance, Mobile Friendly, Organic Search Traffic
            // and Rendered, counts for site and template but not for SEO.
            statistics.SecurityScoreResults = Score(cachedHints, settings, statistics, "Security", null, 1, isTemplate, logger);
            statistics.SecurityScore = statistics.SecurityScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.SecurityScoreResults);
            AddSiteScore(templateScoreResults, statistics.SecurityScoreResults);
        }
        else
        {
            statistics.SecurityScore = 100;
        }

        //Links
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Links"))
        {
            statistics.LinksScoreResults = Score(cachedHints, settings, statistics, "Links", null, 4, isTemplate, logger);
            statistics.LinksScore = statistics.LinksScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.LinksScoreResults);
            AddSiteScore(seoScoreResults, statistics.LinksScoreResults);
            AddSiteScore(templateScoreResults, statistics.LinksScoreResults);
        }
        else
        {
            statistics.LinksScore = 100;
        }

        //Accessibility
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Accessibility"))
        {
            statistics.AccessibilityScoreResults = Score(cachedHints, settings, statistics, "Accessibility", null, 1, isTemplate, logger);
            statistics.AccessibilityScore = statistics.AccessibilityScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.AccessibilityScoreResults);
            AddSiteScore(templateScoreResults, statistics.AccessibilityScoreResults);
        }
        else
        {
            statistics.AccessibilityScore = 100;
        }

        //Performance
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Performance"))
        {
            statistics.PerformanceScoreResults = Score(cachedHints, settings, statistics, "Performance", null, 1, isTemplate, logger);
            statistics.PerformanceScore = statistics.PerformanceScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.PerformanceScoreResults);
            AddSiteScore(templateScoreResults, statistics.PerformanceScoreResults);
        }
        else
        {
            statistics.PerformanceScore = 100;
        }

        //Mobile
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Mobile Friendly"))
        {
            statistics.MobileFriendlyScoreResults = Score(cachedHints, settings, statistics, "Mobile Friendly", null, 1, isTemplate,
                logger);
            statistics.MobileFriendlyScore = statistics.MobileFriendlyScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.MobileFriendlyScoreResults);
            AddSiteScore(templateScoreResults, statistics.MobileFriendlyScoreResults);
        }
        else
        {
            statistics.MobileFriendlyScore = 100;
        }

        //AMP
        if (HintsClient.CanIncludeHintSection(settings, statistics, "AMP"))
        {
            // AMP, like XML Sitemaps, counts for site and SEO only.
            statistics.AmpScoreResults = Score(cachedHints, settings, statistics, "AMP", null, 1, isTemplate, logger);
            statistics.AmpScore = statistics.AmpScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.AmpScoreResults);
            AddSiteScore(seoScoreResults, statistics.AmpScoreResults);
        }
        else
        {
            statistics.AmpScore = 100;
        }

        //International
        if (HintsClient.CanIncludeHintSection(settings, statistics, "International"))
        {
            statistics.InternationalScoreResults = Score(cachedHints, settings, statistics, "International", null, 1, isTemplate, logger);
            statistics.InternationalScore = statistics.InternationalScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.InternationalScoreResults);
            AddSiteScore(seoScoreResults, statistics.InternationalScoreResults);
            AddSiteScore(templateScoreResults, statistics.InternationalScoreResults);
        }
        else
        {
            statistics.InternationalScore = 100;
        }

        // XML Sitemaps
        if (HintsClient.CanIncludeHintSection(settings, statistics, "XML Sitemaps"))
        {
            statistics.XmlSitemapsScoreResults = Score(cachedHints, settings, statistics, "XML Sitemaps", null, 1, isTemplate, logger);
            statistics.XmlSitemapsScore = statistics.XmlSitemapsScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.XmlSitemapsScoreResults);
            AddSiteScore(seoScoreResults, statistics.XmlSitemapsScoreResults);
        }
        else
        {
            statistics.XmlSitemapsScore = 100;
        }

        // Traffic
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Organic Search Traffic"))
        {
            statistics.TrafficScoreResults = Score(cachedHints, settings, statistics, "Organic Search Traffic", null, 1, isTemplate, logger);
            statistics.TrafficScore = statistics.TrafficScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.TrafficScoreResults);
            AddSiteScore(templateScoreResults, statistics.TrafficScoreResults);
        }
        else
        {
            statistics.TrafficScore = 100;
        }

        // Rendered
        if (HintsClient.CanIncludeHintSection(settings, statistics, "Rendered"))
        {
            statistics.RenderedScoreResults = Score(cachedHints, settings, statistics, "Rendered", null, 1, isTemplate, logger);
            statistics.RenderedScore = statistics.RenderedScoreResults.Score;
            AddSiteScore(siteScoreResults, statistics.RenderedScoreResults);
            AddSiteScore(templateScoreResults, statistics.RenderedScoreResults);
        }
        else
        {
            statistics.RenderedScore = 100;
        }



        statistics.SeoScoreResults = seoScoreResults;
        // The guard keeps an empty accumulator from dividing by zero. For example, section scores
        // of 80, 90 and 100 sum to 270, and with Sections at 3 the stored score is 90. Only Score
        // is averaged; the other counters stay summed.
        if (statistics.SeoScoreResults.Sections > 0)
        {
            statistics.SeoScoreResults.Score = statistics.SeoScoreResults.Score / statistics.SeoScoreResults.Sections;
        }
        statistics.SeoScore = statistics.SeoScoreResults.Score;

        //Site score
        statistics.SiteScoreResults = siteScoreResults;
        // Same averaging for the site total, which includes every section that was scored.
        if (statistics.SiteScoreResults.Sections > 0)
        {
            statistics.SiteScoreResults.Score = statistics.SiteScoreResults.Score / statistics.SiteScoreResults.Sections;
        }
        statistics.SiteScore = statistics.SiteScoreResults.Score;

        //Template score
        statistics.TemplateScoreResults = templateScoreResults;
        // Template averaging. Redirects, Social, AMP and XML Sitemaps never reach this sum.
        if (statistics.TemplateScoreResults.Sections > 0)
        {
            statistics.TemplateScoreResults.Score = statistics.TemplateScoreResults.Score / statistics.TemplateScoreResults.Sections;
        }
        statistics.TemplateScore = statistics.TemplateScoreResults.Score;
    }

    /// <summary>
    /// Splits 100 points into four importance buckets: critical 25, high 40, medium 25 and low 10.
    /// Each triggered Issue or PotentialIssue hint, or any triggered hint when isPerformance is
    /// set, lowers its bucket's maximum by a fixed step times dampingFactor and lowers the bucket's
    /// pass ratio. A bucket with no triggered hints keeps its full weight. The total is then capped
    /// according to the worst full failure seen.
    /// </summary>
    public static HintScoreResults CalculateScore(WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics,
            IEnumerable<Hint> hints, decimal dampingFactor = 1.0M, bool ignoreCoverage = false, bool isAccessibility = false, bool isPerformance = false, ILogger? logger = null)
    {
        var hintScoreResults = new HintScoreResults();

        try
        {
            if (isAccessibility)
            {
                // Accessibility scoring works on the set GetAccessibilityHints returns; ToArray
                // first runs the caller's deferred filter.
                hints = HintsClient.GetAccessibilityHints(hints.ToArray(), settings);
            }

            HashSet<string>? ignoredHintIds = null;
            // A case-insensitive set is built only when there are ids to ignore. While it stays
            // null, no lookup is done per hint.
            if (settings.IgnoredHintIds != null && settings.IgnoredHintIds.Count > 0)
            {
                ignoredHintIds = new HashSet<string>(settings.IgnoredHintIds, StringComparer.OrdinalIgnoreCase);
            }

            // Each pair, such as crits and critPasses, is the numerator and denominator of a pass
            // percentage. A passing scored hint adds 100 to both; a triggered one adds 100 minus
            // its adjusted coverage to the first and 100 to the second. baseScore equals the
            // starting critMax and is what the critical bucket contributes when no critical hint
            // triggered.
            decimal crits = 0, critPasses = 0, highs = 0, highPasses = 0, meds = 0, medPasses = 0, lows = 0, lowPasses = 0, baseScore = 25, critMax = 25, highMax = 40, medMax = 25, lowMax = 10;
            var hasCriticalFailure = false;
            var hasHighFailure = false;
            var hasMediumFailure = false;
            var hasLowFailure = false;
            foreach (var hint in hints)
            {
                // Hints rejected by CanIncludeHint are skipped without being counted anywhere.
                if (HintsClient.CanIncludeHint(settings, hintStatistics, hint))
                {
                    // Coverage is read by reflection from a HintStatistics property named after
                    // the hint id plus "Coverage". A value that is not a decimal, including null,
                    // leaves the hint skipped entirely: it is counted as neither a pass nor a
                    // failure.
                    var coverageProperty = hint.GetHintId() + "Coverage";
                    var coverageValue = Dalrotix.Common.Utilities.FastReflection.GetPropertyValue(hintStatistics, coverageProperty);
                    if (coverageValue is decimal actualCoverage)
                    {
                        if (ignoreCoverage)
                        {
                            // Forced to 49, just under the 50 threshold below. Every hint then
                            // counts as triggered but partial: it never sets a full-failure flag
                            // and is never raised to 100.
                            actualCoverage = 49;
                        }

                        //See if hint is ignored
                        if (ignoredHintIds != null && (ignoredHintIds.Contains(hint.Id) || ignoredHintIds.Contains(hint.GetHintId())))
                        {
                            // Ignored hints count only in Ignored and, when they fired, in
                            // IgnoredTriggered. They add nothing to passes, bucket sums or caps.
                            hintScoreResults.Ignored++;
                            if (actualCoverage > 0)
                            {
                                hintScoreResults.IgnoredTriggered++;
                            }
                        }
                        else
                        {
                            if (actualCoverage == 0)
                            {
                                // Every passing hint is counted here. Only Issue and
                                // PotentialIssue hints, or any hint when isPerformance is set, go
                                // on to feed the bucket ratios; the others stop at this point.
                                hintScoreResults.Passes++;
                                if (!(isPerformance
                                    || hint.WarningType is HintWarningType.Issue or HintWarningType.PotentialIssue))
                                {
                                    continue;
                                }

                                // A pass adds 100 to both the numerator and the denominator,
                                // raising the bucket's percentage without changing its maximum.
                                // The break on Critical exits the switch at the end of the loop
                                // body, so it acts like the continue in the other cases.
                                switch (hint.Importance)
                                {
                                    case HintImportance.Low:
                                        lowPasses += 100;
                                        lows += 100;
                                        continue;
                                    case HintImportance.Medium:
                                        medPasses += 100;
                                        meds += 100;
                                        continue;
                                    case HintImportance.High:
                                        highPasses += 100;
                                        highs += 100;
                                        continue;
                                    case HintImportance.Critical:
                                        critPasses += 100;
                                        crits += 100;
                                        break;
                                }
                            }
                            else
                            {
                                // Triggered hints of every warning type are counted by importance.
                                // These counts later decide whether a bucket is scored by ratio or
                                // keeps its full weight.
                                switch (hint.Importance)
                                {
                                    case HintImportance.Low:
                                        hintScoreResults.Low++;
                                        break;
                                    case HintImportance.Medium:
                                        hintScoreResults.Medium++;
                                        break;
                                    case HintImportance.High:
                                        hintScoreResults.High++;
                                        break;
                                    case HintImportance.Critical:
                                        hintScoreResults.Critical++;
                                        break;
                                }

                                // Tallies by warning type for reporting; these counts do not enter
                                // the score arithmetic.
                                switch (hint.WarningType)
                                {
                                    case HintWarningType.Issue:
                                        hintScoreResults.Issues++;
                                        break;
                                    case HintWarningType.Opportunity:
                                        hintScoreResults.Opportunities++;
                                        break;
                                    case HintWarningType.Diagnostic:
                                        hintScoreResults.Diagnostics++;
                                        break;
                                    case HintWarningType.PotentialIssue:
                                        hintScoreResults.PotentialIssues++;
                                        break;
                                    case HintWarningType.Insight:
                                        hintScoreResults.Insights++;
                                        break;
                                }

                                // Only Issue and PotentialIssue hints, or any hint when
                                // isPerformance is set, go on to change the bucket sums and
                                // maxima.
                                if (!(isPerformance || hint.WarningType is HintWarningType.Issue or HintWarningType.PotentialIssue))
                                {
                                    continue;
                                }

                                // Coverage of 50 or more counts as total failure for the ratio. A
                                // coverage of 30 adds 70 to the numerator, while 60 adds 0.
                                var adjustedHintCoverage = actualCoverage;
                                if (actualCoverage >= 50)
                                {
                                    adjustedHintCoverage = 100;
                                }

                                // Each triggered hint lowers its bucket maximum by 0.5, 1, 1.5 or
                                // 6 points, from low to critical, times dampingFactor. With
                                // damping 4, one high hint at coverage 30 leaves highMax at 34 and
                                // a 70% ratio, so that bucket contributes 23.8. The full-failure
                                // flag is set only at exactly 100 coverage, not merely at 50 or
                                // above.
                                switch (hint.Importance)
                                {
                                    case HintImportance.Low:
                                        if (actualCoverage == 100)
                                        {
                                            hasLowFailure = true;
                                        }

                                        lows += 100 - adjustedHintCoverage;
                                        lowPasses += 100;
                                        lowMax -= 0.5M * dampingFactor;
                                        continue;
                                    case HintImportance.Medium:
                                        if (actualCoverage == 100)
                                        {
                                            hasMediumFailure = true;
                                        }

                                        meds += 100 - adjustedHintCoverage;
                                        medPasses += 100;
                                        medMax -= 1 * dampingFactor;
                                        continue;
                                    case HintImportance.High:
                                        if (actualCoverage == 100)
                                        {
                                            hasHighFailure = true;
                                        }

                                        highs += 100 - adjustedHintCoverage;
                                        highPasses += 100;
                                        highMax -= 1.5M * dampingFactor;
                                        continue;
                                    case HintImportance.Critical:
                                        if (actualCoverage == 100)
                                        {
                                            hasCriticalFailure = true;
                                        }

                                        crits += 100 - adjustedHintCoverage;
                                        critPasses += 100;
                                        critMax -= 6 * dampingFactor;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Pass percentage per bucket; it is 100 when no scored hint fell into that bucket.
            var critPercent = critPasses > 0 ? (crits / critPasses) * 100 : 100;
            var highPercent = highPasses > 0 ? (highs / highPasses) * 100 : 100;
            var medPercent = medPasses > 0 ? (meds / medPasses) * 100 : 100;
            var lowPercent = lowPasses > 0 ? (lows / lowPasses) * 100 : 100;

            decimal score = 0;
            // Worked case with damping 1: one critical Issue at coverage 100 plus one passing
            // critical Issue gives crits 100 over critPasses 200, which is 50%. critMax becomes 25
            // - 6 = 19, so the bucket contributes 9.5. The untouched buckets add 40 + 25 + 10, for
            // a total of 84.5. Negative maxima are clamped to 0, so many failures cannot push a
            // bucket below zero.
            score += hintScoreResults.Critical > 0
                ? (((Math.Max(critMax, 0) / 100) * critPercent))
                : baseScore;
            score += hintScoreResults.High > 0
                ? (((Math.Max(highMax, 0) / 100) * highPercent))
                : highMax;
            score += hintScoreResults.Medium > 0
                ? (((Math.Max(medMax, 0) / 100) * medPercent))
                : medMax;
            score += hintScoreResults.Low > 0
                ? (((Math.Max(lowMax, 0) / 100) * lowPercent))
                : lowMax;

            // Only the first matching cap applies. The critical cap tests the rounded score, so
            // 74.5 rounds to 75 and is cut to 74, and the 84.5 above also becomes 74. The other
            // caps compare the unrounded score.
            if (hasCriticalFailure && Math.Round(score, 0, MidpointRounding.AwayFromZero) >= 75)
            {
                score = 74;
            }
            else if (hasHighFailure && score > 85)
            {
                score = 85;
            }
            else if (hasMediumFailure && score > 90)
            {
                score = 90;
            }
            else if (hasLowFailure && score > 95)
            {
                score = 95;
            }

            // Scores strictly between 99 and 100 become 99 instead of rounding up, so 100 is
            // reported only for an exact 100. For example, 99.6 gives 99, and 98.5 rounds away
            // from zero to 99.
            if (score > 99 && score < 100)
            {
                hintScoreResults.Score = 99;
            }
            else
            {
                hintScoreResults.Score = (int)Math.Round(score, 0, MidpointRounding.AwayFromZero);
            }

        }
        catch (Exception ex)
        {
            // On any exception, the counts gathered so far are returned without the final Score
            // assignment.
            logger?.Error(ex, "An error occurred whilst calculating hint scores; returning a zero score");
        }

        return hintScoreResults;
    }

    /// <summary>
    /// Selects the hints for one section or subsection and scores them. When both are given,
    /// subSection takes precedence over section. Every branch except the template On Page one keeps
    /// only HintType.Hint entries. ignoreCoverage is always false here, and the Accessibility and
    /// Performance modes follow from the section name, compared case-insensitively.
    /// </summary>
    public static HintScoreResults Score(IEnumerable<Hint> cachedHints, WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics,
        string? section = null, string? subSection = null, decimal dampingFactor = 1.0M, bool isTemplate = false, ILogger? logger = null)
    {
        var hintScoreResults = new HintScoreResults();

        try
        {
            IEnumerable<Hint> hints;
            if (isTemplate)
            {
                if (subSection.IsNotNullOrEmpty())
                {
                    // Template report - only include in template report
                    hints = cachedHints.Where(h =>
                        string.Equals(h.SubSection, subSection, StringComparison.OrdinalIgnoreCase) && h.Type == HintType.Hint);
                }
                else if (section.IsNotNullOrEmpty() && string.Equals(section, "On Page", StringComparison.OrdinalIgnoreCase))
                {
                    // Special for templates - exclude images w/o alt text when calculating score but include URLs with images w/o alt text
                    hints = cachedHints.Where(h =>
                        (string.Equals(h.Section, section, StringComparison.OrdinalIgnoreCase) && h.Type == HintType.Hint &&
                         !string.Equals(h.Id, "ImagesMissingAltText", StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(h.Id, "UrlsWithImagesWithoutAltText", StringComparison.OrdinalIgnoreCase));
                }
                else if (section.IsNotNullOrEmpty())
                {
                    hints = cachedHints.Where(h =>
                        string.Equals(h.Section, section, StringComparison.OrdinalIgnoreCase) && h.Type == HintType.Hint);
                }
                else
                {
                    // With neither name given, every hint of type Hint is scored.
                    hints = cachedHints.Where(h => h.Type == HintType.Hint);
                }
            }
            else if (subSection.IsNotNullOrEmpty())
            {
                // Outside template reports the On Page exception does not apply, so
                // ImagesMissingAltText is scored with its section.
                hints = cachedHints.Where(h =>
                    string.Equals(h.SubSection, subSection, StringComparison.OrdinalIgnoreCase) && h.Type == HintType.Hint);
            }
            else if (section.IsNotNullOrEmpty())
            {
                hints = cachedHints.Where(h =>
                    string.Equals(h.Section, section, StringComparison.OrdinalIgnoreCase) && h.Type == HintType.Hint);
            }
            else
            {
                hints = cachedHints.Where(h => h.Type == HintType.Hint);
            }

            // The Where filters are deferred and run during CalculateScore's loop. A failure
            // inside them is therefore caught and logged there, not by the catch below.
            return CalculateScore(settings, hintStatistics, hints, dampingFactor, false, string.Equals(section, "Accessibility", StringComparison.OrdinalIgnoreCase),
                string.Equals(section, "Performance", StringComparison.OrdinalIgnoreCase), logger);
        }
        catch (Exception ex)
        {
            // Logs the section name, or the subsection when no section was given, and returns an
            // empty result.
            logger?.Error(ex, "An error occurred whilst calculating the {Section} hint score; returning a zero score", section ?? subSection);
        }
        return hintScoreResults;
    }
}
