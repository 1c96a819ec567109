/*
 * Declares an empty public class with no members.
 */
namespace Dalrotix.Core.Reports
{
    public class PredicateQuery
    {
    }
}
