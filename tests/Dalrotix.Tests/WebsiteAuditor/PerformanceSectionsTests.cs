/*
 * Tests the per-URL performance view and two helper checks. BuildSections takes the audit's hints
 * and one UrlResource row, drops hints outside the Performance section, and files each remaining
 * hint under its warning type's name when its predicate holds, otherwise under Passed. The
 * expected lists are in title order, not hint order. The other tests cover the unused-code counts
 * that UnusedCodeInsight writes onto a row and PerformanceAudit's image-dimension rule.
 */
using Dalrotix.Core.Hints;
using Dalrotix.Core.Lighthouse.Insights;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The per-URL performance view groups the audit's Performance hints by whether their predicates
/// hold for the page's UrlResource row.
/// </summary>
public class PerformanceSectionsTests
{
    /// <summary>
    /// Every hint built here tests the nullable HttpStatus column as an integer. The value is left
    /// null for operators such as EmptyOrZero, which take no operand.
    /// </summary>
    private static Hint PerformanceHint(string title, HintWarningType warningType, PredicateOperator op, string? value = null) => new()
    {
        Title = title,
        Section = "Performance",
        Type = HintType.Hint,
        WarningType = warningType,
        Predicates = [new Predicate { Field = nameof(UrlResource.HttpStatus), PredicateOperator = op, Value = value!, DataType = FieldDataType.Integer }]
    };

    [Fact]
    public void HintsWhosePredicatesHoldGoUnderTheirWarningTypeTheRestUnderPassed()
    {
        // The In list has a space after its comma and the NotIn list has none, so both spellings
        // must parse to the same two codes.
        var hints = new[]
        {
            PerformanceHint("no status", HintWarningType.Opportunity, PredicateOperator.EmptyOrZero),
            PerformanceHint("redirect", HintWarningType.Diagnostic, PredicateOperator.In, "301, 302"),
            PerformanceHint("not redirect", HintWarningType.Diagnostic, PredicateOperator.NotIn, "301,302"),
            new Hint { Title = "other", Section = "Content", Type = HintType.Hint, Predicates = [] },
        };

        // With HttpStatus null only EmptyOrZero holds. Both In and NotIn fail, so their hints land
        // under Passed.
        var missing = PerformanceUrlDetailsBuilder.BuildSections(hints, new UrlResource { HttpStatus = null });
        Assert.Equal(["no status"], missing["Opportunity"].Select(h => h.Title));
        // A null column fails every comparison, NotIn included.
        Assert.Equal(["not redirect", "redirect"], missing["Passed"].Select(h => h.Title));

        // With 302 the In list matches, while NotIn and EmptyOrZero fail and pass. The
        // Content-section hint appears in no section at all.
        var redirect = PerformanceUrlDetailsBuilder.BuildSections(hints, new UrlResource { HttpStatus = 302 });
        Assert.Equal(["redirect"], redirect["Diagnostic"].Select(h => h.Title));
        Assert.Equal(["no status", "not redirect"], redirect["Passed"].Select(h => h.Title));
        Assert.DoesNotContain(hints[3], redirect.Values.SelectMany(v => v));
    }

    [Fact]
    public void UnusedCodeCountsOnlyFilesAboveLighthousesByteLimits()
    {
        // The script wastes 500 bytes and the stylesheet 10,400. Only the stylesheet is expected
        // to be counted, so each file type is measured against its own limit.
        var url = new UrlResource
        {
            Resources =
            [
                new Resource { Source = UriSource.Javascript, WastedBytes = 500 },
                new Resource { Source = UriSource.StyleSheet, WastedBytes = 10_400 },
            ]
        };

        UnusedCodeInsight.Apply(url);

        Assert.Equal(0, url.ScriptsWithUnusedJs);
        Assert.Equal(1, url.StyleSheetsWithUnusedCss);
    }

    [Fact]
    public void InOnAnEnumColumnMatchesTheMemberByName()
    {
        // The predicate value is the member name Noindex rather than its number. It must still
        // match the enum stored on the row, even though DataType says Integer.
        var hint = new Hint
        {
            Title = "amp noindex", Section = "Performance", Type = HintType.Hint, WarningType = HintWarningType.Diagnostic,
            Predicates = [new Predicate { Field = nameof(UrlResource.AmpUrlIndexableStatus), PredicateOperator = PredicateOperator.In, Value = "Noindex", DataType = FieldDataType.Integer }]
        };

        var sections = PerformanceUrlDetailsBuilder.BuildSections([hint], new UrlResource { AmpUrlIndexableStatus = IndexableStatus.Noindex });

        Assert.Equal(["amp noindex"], sections["Diagnostic"].Select(h => h.Title));
    }

    [Fact]
    public void LessThanOrEmptyOrZeroAlsoHoldsBelowTheLimit()
    {
        Hint Hint(string title, string field, string value) => new()
        {
            Title = title, Section = "Performance", Type = HintType.Hint, WarningType = HintWarningType.Diagnostic,
            Predicates = [new Predicate { Field = field, PredicateOperator = PredicateOperator.LessThanOrEmptyOrZero, Value = value, DataType = FieldDataType.Integer }]
        };
        // Compression is compared as a number against 2, and Expires against 50 and against 3600.
        Hint[] hints = [Hint("below deflate", nameof(UrlResource.Compression), "2"), Hint("expiry under 50", nameof(UrlResource.Expires), "50"), Hint("expiry under an hour", nameof(UrlResource.Expires), "3600")];

        // Expires 100 is under 3600 but not under 50, so only the hour hint holds for expiry. The
        // deflate hint holds only if Gzipped falls below 2, which the assertion expects.
        var sections = PerformanceUrlDetailsBuilder.BuildSections(hints, new UrlResource { Expires = 100, Compression = Dalrotix.Core.Http.Compression.Gzipped });

        Assert.Equal(["below deflate", "expiry under an hour"], sections["Diagnostic"].Select(h => h.Title));
        Assert.Equal(["expiry under 50"], sections["Passed"].Select(h => h.Title));
    }

    [Fact]
    public void AnImageWithBothWidthAndHeightIsNotMissingDimensions()
    {
        // A width of 300 with a height of 200 is not missing dimensions. A width with an empty
        // height is.
        Assert.False(PerformanceAudit.IsImageMissingDimensions("300", "200", string.Empty));
        Assert.True(PerformanceAudit.IsImageMissingDimensions("300", string.Empty, string.Empty));
    }
}
