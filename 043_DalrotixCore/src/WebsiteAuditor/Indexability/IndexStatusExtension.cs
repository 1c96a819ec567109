/*
 * Decides the indexability of an IndexableStatus: Indexable, Nofollow and External count as
 * indexable, and all other values do not.
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability;

public static class IndexStatusExtension
{
    public static bool IsIndexable(this IndexableStatus indexableStatus)
    {
        switch (indexableStatus)
        {
            case IndexableStatus.Indexable:
            case IndexableStatus.Nofollow:
            case IndexableStatus.External:
                return true;
        }

        return false;
    }

    /// <summary>
    /// A null status counts as indexable; otherwise the non-nullable overload decides.
    /// </summary>
    public static bool IsIndexable(this IndexableStatus? indexableStatus)
    {
        if (!indexableStatus.HasValue)
        {
            return true;
        }

        return indexableStatus.Value.IsIndexable();
    }
}
