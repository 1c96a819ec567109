using Dalrotix.Common.Uris;
namespace Dalrotix.Core.Crawler.Scheduling;

public sealed class SecondaryInclusionDecisionMaker
{
    private readonly UriPathDirectiveLookup _primaryIncludeLookup;
    private readonly UriPathDirectiveLookup _secondaryIncludeLookup;

    public bool IsActive => _primaryIncludeLookup.HasDirectives && _secondaryIncludeLookup.HasDirectives;

    public SecondaryInclusionDecisionMaker(UriPathDirectiveLookup primaryIncludeLookup, UriPathDirectiveLookup secondaryIncludeLookup)
    {
        _primaryIncludeLookup = primaryIncludeLookup;
        _secondaryIncludeLookup = secondaryIncludeLookup;
    }

    /// <summary>
    /// This is a decision made for secondary adaptive rules.
    /// Basically, we decide whether the crawled url falls into the "next level" of URL hierarchy.
    /// In contrast with PrimaryInclusion, this routine checks whether parentUri is the START of the hierarchy,
    /// and uri IS THE NEXT LEVEL.
    /// </summary>
    /// <param name="uri">The url to check.</param>
    /// <param name="uriHash">The hashed url.</param>
    /// <param name="parentUri">The parent url of given url.</param>
    public bool Qualifies(Uri uri, long uriHash, Uri parentUri)
    {
        // No parent, or either rule list empty, means this rule can never qualify.
        if (parentUri is null || IsActive is false)
        {
            return false;
        }

        long parentUriHash = UriHelper.UriHash(parentUri);

        // The parent must match the primary rules and the child must match the secondary ones;
        // both are needed.
        return _primaryIncludeLookup.IsPathMatch(parentUri, parentUriHash) &&
               _secondaryIncludeLookup.IsPathMatch(uri, uriHash);
    }
}
