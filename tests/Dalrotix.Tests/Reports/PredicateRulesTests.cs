using System;
using System.Collections.Generic;
using System.Text.Json;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
using Xunit;

namespace Dalrotix.Tests.Reports;

public class PredicateRulesTests
{
    private static Predicate Pred(string field, PredicateOperator op, object value, FieldDataType type) =>
        new() { Field = field, PredicateOperator = op, Value = value, DataType = type };

    [Theory]
    [InlineData(3, PredicateOperator.In, true)]
    [InlineData(2, PredicateOperator.NotIn, true)]
    public void HintListPredicateMatchesIntegerPageValues(int depth, PredicateOperator op, bool triggered)
    {
        var url = new UrlResource { Depth = depth };

        Assert.Equal(triggered, PredicateMatcherOptimized.IsTriggered(url, [Pred("Depth", op, "1, 3", FieldDataType.Integer)]));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(0, true)]
    [InlineData(5, false)]
    public void HintLessThanOrEmptyOrZeroAlsoMatchesMissingValues(int? depth, bool triggered)
    {
        var url = new UrlResource { Depth = depth };

        Assert.Equal(triggered, PredicateMatcherOptimized.IsTriggered(url, [Pred("Depth", PredicateOperator.LessThanOrEmptyOrZero, 5, FieldDataType.Integer)]));
    }

    [Fact]
    public void ReportFilterSqlUsesParametersAndEmptyChecks()
    {
        var types = new Dictionary<string, Type> { ["Title"] = typeof(string), ["Depth"] = typeof(int?) };

        var result = PredicateBuilder.Build(
        [
            Pred("Title", PredicateOperator.Empty, null, FieldDataType.Text),
            Pred("Depth", PredicateOperator.LessThanOrEmptyOrZero, "5", FieldDataType.Integer),
        ], types);

        Assert.Contains("IS NULL OR", result.Sql);
        Assert.Contains("= ''", result.Sql);
        Assert.Matches(@"< @p\w+ OR \S+ IS NULL OR \S+ = 0", result.Sql);
        Assert.DoesNotContain("5", result.Sql);
        Assert.Contains(result.Parameters.Values, v => Equals(v, 5L) || Equals(v, 5) || Equals(v, "5"));
    }

    [Fact]
    public void PredicateKeepsItsOrConditionThroughJson()
    {
        var json = JsonSerializer.Serialize(new Predicate { Field = "Depth", PredicateOperator = PredicateOperator.Equal, Value = 2, DataType = FieldDataType.Integer, ConditionOperator = PredicateConditionOperator.Or });

        Assert.Equal(PredicateConditionOperator.Or, JsonSerializer.Deserialize<Predicate>(json)!.ConditionOperator);
    }
}
