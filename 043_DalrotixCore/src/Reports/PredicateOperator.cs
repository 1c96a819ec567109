/*
 * Lists the filter comparisons: equality, text matching, emptiness, ordering, set membership,
 * ranges and regular expressions.
 */
namespace Dalrotix.Core.Reports
{
    public enum PredicateOperator
    {
        Equal,
        DoesNotEqual,
        Contain,
        DoesNotContain,
        StartsWith,
        EndsWith,
        Empty,
        EmptyOrZero,
        GreaterThan,
        GreaterOrEqualTo,
        LessThan,
        LessOrEqualTo,
        In,
        NotIn,
        NotEmpty,
        Between,
        Regex
    }
}
