/*
 * Validates URL query requests: audit id format, page size, sort list and a recursive filter tree.
 * The filter is checked by three separate recursive walks, which count leaf rules, measure nesting
 * depth and check each node's shape, and only when a filter is present. A node with nested rules
 * is treated as a group, otherwise as a leaf if it has a field or operator.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;

namespace Dalrotix.Api.Core.Urls.Validators;

public sealed class QueryUrlsRequestValidator : AbstractValidator<QueryUrlsRequest>
{
    private const int MaxFilterDepth = 5;
    private const int MaxLeafRules = 50;
    private const int MaxSortFields = 5;
    private const int MaxRegexLength = 500;

    /// <summary>
    /// Operator names are compared case-sensitively, while conditions and sort orders below ignore
    /// case.
    /// </summary>
    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal)
    {
        "Equal", "DoesNotEqual", "Contain", "DoesNotContain", "StartsWith", "EndsWith",
        "Empty", "EmptyOrZero", "GreaterThan", "GreaterOrEqualTo", "LessThan", "LessOrEqualTo",
        "In", "NotIn", "NotEmpty", "Between", "Regex", "LessThanOrEmptyOrZero"
    };

    private static readonly HashSet<string> Conditions = new(StringComparer.OrdinalIgnoreCase)
    {
        "AND", "OR"
    };

    private static readonly HashSet<string> Orders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Asc", "Desc"
    };

    public QueryUrlsRequestValidator()
    {
        // Only lowercase hex passes; an uppercase id fails the pattern.
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches(@"^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 200).WithMessage("page_size must be between 1 and 200.");

        RuleFor(x => x.Sort)
            .Must(sort => sort is null || sort.Count <= MaxSortFields)
            .WithMessage($"sort may contain at most {MaxSortFields} fields.");

        // Each entry needs a field and Asc or Desc in any casing; a null entry fails.
        RuleForEach(x => x.Sort!)
            .Must(BeAValidSortField)
            .WithMessage("sort fields require a non-empty field and an order of Asc or Desc.")
            .When(x => x.Sort is not null);

        // The root sits at depth 1, so a leaf under four nested groups, root included, has depth 5
        // and passes; one more level fails.
        RuleFor(x => x.Filter!)
            .Must(filter => CountLeafRules(filter) <= MaxLeafRules)
            .WithMessage($"filter may contain at most {MaxLeafRules} leaf rules.")
            .Must(filter => MaxDepth(filter, 1) <= MaxFilterDepth)
            .WithMessage($"Filter nesting depth exceeds maximum of {MaxFilterDepth} levels.")
            .Must(IsFilterStructureValid)
            .WithMessage("filter rules are invalid: leaf rules require a field and a known operator; group rules require a condition and nested rules.")
            .When(x => x.Filter is not null);
    }

    private static bool BeAValidSortField(SortField sortField) =>
        sortField is not null
        && !string.IsNullOrWhiteSpace(sortField.Field)
        && sortField.Order is not null
        && Orders.Contains(sortField.Order);

    /// <summary>
    /// A group counts the sum of its children; a childless node counts 1 only with a field or
    /// operator. Example: a group holding two leaves and a group of three leaves counts 5.
    /// </summary>
    private static int CountLeafRules(FilterRule? rule)
    {
        if (rule is null)
        {
            return 0;
        }

        if (rule.Rules is { Count: > 0 })
        {
            return rule.Rules.Sum(CountLeafRules);
        }

        return IsLeaf(rule) ? 1 : 0;
    }

    /// <summary>
    /// A null rule or one with a null or empty Rules list ends the descent at the current depth.
    /// </summary>
    private static int MaxDepth(FilterRule? rule, int depth)
    {
        if (rule?.Rules is not { Count: > 0 } children)
        {
            return depth;
        }

        return children.Max(child => MaxDepth(child, depth + 1));
    }

    private static bool IsFilterStructureValid(FilterRule? rule)
    {
        if (rule is null)
        {
            return true;
        }

        if (rule.Rules is { Count: > 0 } children)
        {
            if (rule.Condition is null || !Conditions.Contains(rule.Condition))
            {
                return false;
            }

            return children.All(IsFilterStructureValid);
        }

        // A childless node with neither field nor operator is an empty group and fails.
        if (!IsLeaf(rule))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(rule.Field) || rule.Operator is null || !Operators.Contains(rule.Operator))
        {
            return false;
        }

        // The length limit applies to the value's string form and only for Regex.
        if (string.Equals(rule.Operator, "Regex", StringComparison.Ordinal)
            && rule.Value is not null
            && rule.Value.ToString()!.Length > MaxRegexLength)
        {
            return false;
        }

        return true;
    }

    private static bool IsLeaf(FilterRule rule) => rule.Field is not null || rule.Operator is not null;
}
