/*
 * Lists the two ways of combining predicate conditions: And and Or.
 */
namespace Dalrotix.Core.Reports
{
    public enum PredicateConditionOperator
    {
        And,
        Or
    }
}
