using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.LostAndFound;

/// <summary>
/// Compares two URI sets, A and B; values are fixed explicitly, so keep them stable.
/// </summary>
public enum LostAndFoundUrlState
{

    // A URI that exists in both sets
    Remained = 0,

    // A URI that is only in B
    New = 1,

    // A URI that is only in A
    Missing = 2

}
