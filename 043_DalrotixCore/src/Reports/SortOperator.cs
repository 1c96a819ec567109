/*
 * Lists the two sort directions, with ascending first and therefore the default.
 */
namespace Dalrotix.Core.Reports
{
    public enum SortOperator
    {
        Asc,
        Desc
    }
}
