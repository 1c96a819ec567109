/*
 * Builds GA4 filter trees. A GA4FilterExpression nests through AndGroup and OrGroup lists or a
 * NotExpression, and each leaf is a GA4Filter on one FieldName with a string, in-list, numeric or
 * between condition. Nothing here enforces that only one branch is set on a node.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

public class GA4FilterExpression
{
    public GA4FilterExpressionList AndGroup { get; set; }
    public GA4FilterExpressionList OrGroup { get; set; }
    public GA4FilterExpression NotExpression { get; set; }
    public GA4Filter Filter { get; set; }
}

public class GA4FilterExpressionList
{
    public List<GA4FilterExpression> Expressions { get; set; }
}

public class GA4Filter
{
    public string FieldName { get; set; }
    public StringFilter StringFilter { get; set; }
    public InListFilter InListFilter { get; set; }
    public NumericFilter NumericFilter { get; set; }
    public BetweenFilter BetweenFilter { get; set; }
}

public class StringFilter
{
    public MatchType MatchType { get; set; }
    public string Value { get; set; }
    public bool CaseSensitive { get; set; }
}

public class InListFilter
{
    public List<string> Values { get; set; }
    public bool CaseSensitive { get; set; }
}

public class NumericFilter
{
    public Operation Operation { get; set; }
    public NumericValue Value { get; set; }
}

public class BetweenFilter
{
    public NumericValue FromValue { get; set; }
    public NumericValue ToValue { get; set; }

}
public class NumericValue
{
    /// <summary>
    /// Int64Value travels as a string, while DoubleValue is a plain double that defaults to 0 when
    /// unset.
    /// </summary>
    public string Int64Value { get; set; }
    public double DoubleValue { get; set; }
}
