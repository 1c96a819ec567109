/*
 * Builds link-related hint statistics by accumulating counters in the shared _statistics object.
 * CollectLinkUrlData looks at one UrlResource per call and increments every matching counter, so
 * the totals are correct only if each URL is passed once. Sitemaps fills the sitemap counts
 * through the given database connection. The two Coverage overloads turn a count and a total into
 * a percentage.
 */
using System;
using System.Data;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries;

internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
{
    /// <summary>
    /// Each check stands alone, so one URL can add to many counters. Almost every check increments
    /// a total and then exactly one of its Indexable or NotIndexable splits. Any IndexableStatus
    /// other than Indexable goes to NotIndexable, so each pair of splits adds up to its total.
    /// </summary>
    private void CollectLinkUrlData(UrlResource url)
    {
	  // Counts a URL only when every counted internal inlink is nofollow: at least one nofollow
	  // inlink and no follow inlinks.
	  if (url.InternalNofollowInlinkCount > 0 && url.InternalFollowInlinkCount == 0)
	  {
		_statistics.UrlsWithNofollowedIncomingLinks++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.UrlsWithNofollowedIncomingLinksIndexable++;
		}
		else
		{
		    _statistics.UrlsWithNofollowedIncomingLinksNotIndexable++;
		}
	  }

	  // Comparing with true means only a true flag counts. The four checks from here to the
	  // redirect check have no indexable split.
	  if (url.LinksToNoindexAndNofollowUrls == true)
	  {
		_statistics.UrlsLinkingToNoindexAndNofollowUrls++;
	  }

	  if (url.LinksToDisallowedUrls == true)
	  {
		_statistics.UrlsLinkingToDisallowedUrls++;
	  }

	  if (url.LinksToCanonicalizedUrls == true)
	  {
		_statistics.UrlsLinkingToCanonicalizedUrls++;
	  }

	  if (url.LinksToRedirectingUrls == true)
	  {
		_statistics.UrlsLinkingToRedirectingUrls++;
	  }

	  if (url.OutgoingLinkCount == 0)
	  {
		_statistics.UrlsWithNoOutgoingLinks++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.UrlsWithNoOutgoingLinksIndexable++;
		}
		else
		{
		    _statistics.UrlsWithNoOutgoingLinksNotIndexable++;
		}
	  }

	  // Matches exactly one followed inlink URL; URLs with zero or two such URLs are skipped.
	  if (url.InternalFollowedInlinkUrlCount == 1)
	  {
		_statistics.UrlsWithOnlyOneFollowedLink++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.UrlsWithOnlyOneFollowedLinkIndexable++;
		}
		else
		{
		    _statistics.UrlsWithOnlyOneFollowedLinkNotIndexable++;
		}
	  }

	  // Needs a URL found through an anchor that has no counted internal inlinks. Together, the
	  // two inner branches accept a count of 0 or no value at all.
	  if ((url.UrlSource == UriSource.Anchor || url.UrlSource == UriSource.AnchorInContent) && 
		((url.InternalInlinkCount != null && url.InternalInlinkCount == 0) || url.InternalInlinkCount == null))
	  {
		_statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable++;
		}
		else
		{
		    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable++;
		}
	  }

	  // The flag is compared with true, so a false or empty value is not counted.
	  if (url.IncomingLinksAreMixOfFollowAndNofollow == true)
	  {
		_statistics.LinksAreMixOfFollowAndNofollow++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.LinksAreMixOfFollowAndNofollowIndexable++;
		}
		else
		{
		    _statistics.LinksAreMixOfFollowAndNofollowNotIndexable++;
		}
	  }

	  // From here to the file-path check, each test counts the URL once when its per-anchor
	  // counter is above zero, however many anchors match.
	  if (url.AnchorsWithUrlInOnclickAttribute > 0)
	  {
		_statistics.HasAnchorWithUrlInOnclickAttribute++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorWithUrlInOnclickAttributeIndexable++;
		}
		else
		{
		    _statistics.HasAnchorWithUrlInOnclickAttributeNotIndexable++;
		}
	  }

	  if (url.AnchorsWithMalformedHref > 0)
	  {
		_statistics.HasAnchorWithMalformedHref++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorWithMalformedHrefIndexable++;
		}
		else
		{
		    _statistics.HasAnchorWithMalformedHrefNotIndexable++;
		}
	  }

	  if (url.AnchorsWithNoText > 0)
	  {
		_statistics.HasAnchorWithNoText++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorWithNoTextIndexable++;
		}
		else
		{
		    _statistics.HasAnchorWithNoTextNotIndexable++;
		}
	  }

	  if (url.AnchorsWithNonDescriptiveText > 0)
	  {
		_statistics.HasAnchorWithNonDescriptiveText++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorWithNonDescriptiveTextIndexable++;
		}
		else
		{
		    _statistics.HasAnchorWithNonDescriptiveTextNotIndexable++;
		}
	  }

	  if (url.FollowInlinksWithNonDescriptiveText > 0)
	  {
		_statistics.HasIncomingFollowLinksWithNonDescriptiveText++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexable++;
		}
		else
		{
		    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable++;
		}
	  }

	  if (url.ImageAnchorsWithNoAltText > 0)
	  {
		_statistics.HasImageAnchorWithNoAltText++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasImageAnchorWithNoAltTextIndexable++;
		}
		else
		{
		    _statistics.HasImageAnchorWithNoAltTextNotIndexable++;
		}
	  }

	  if (url.AnchorsWithEmptyHref > 0)
	  {
		_statistics.HasAnchorWithEmptyHref++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorWithEmptyHrefIndexable++;
		}
		else
		{
		    _statistics.HasAnchorWithEmptyHrefNotIndexable++;
		}
	  }

	  if (url.AnchorsWithLeadingOrTrailingWhitespaceCharacters > 0)
	  {
		_statistics.HasLinkWithLeadingOrTrailingWhitespaceCharacters++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable++;
		}
		else
		{
		    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable++;
		}
	  }

	  if (url.AnchorsWithUsernameAndPasswordInUrl > 0)
	  {
		_statistics.HasLinkWithUsernameAndPasswordInUrl++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasLinkWithUsernameAndPasswordInUrlIndexable++;
		}
		else
		{
		    _statistics.HasLinkWithUsernameAndPasswordInUrlNotIndexable++;
		}
	  }

	  if (url.AnchorsPointToNoHttpProtocol > 0)
	  {
		_statistics.HasLinkPointToNoHttpProtocol++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasLinkPointToNoHttpProtocolIndexable++;
		}
		else
		{
		    _statistics.HasLinkPointToNoHttpProtocolNotIndexable++;
		}
	  }

	  if (url.AnchorsWithLocalHost > 0)
	  {
		_statistics.HasAnchorReferencingLocalHost++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorReferencingLocalHostIndexable++;
		}
		else
		{
		    _statistics.HasAnchorReferencingLocalHostNotIndexable++;
		}
	  }

	  if (url.AnchorsWithLocalFile > 0)
	  {
		_statistics.HasAnchorReferencingFilePath++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HasAnchorReferencingFilePathIndexable++;
		}
		else
		{
		    _statistics.HasAnchorReferencingFilePathNotIndexable++;
		}
	  }

	  // The comparison with "https" is an ordinal, case-sensitive string match, so a protocol
	  // stored as "HTTPS" would not be counted.
	  if (url.LinksToMixedProtocol == true && url.Protocol == "https")
	  {
		_statistics.HttpsUrlLinkingToHttpUrl++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.HttpsUrlLinkingToHttpUrlIndexable++;
		}
		else
		{
		    _statistics.HttpsUrlLinkingToHttpUrlNotIndexable++;
		}
	  }

	  // GetValueOrDefault turns a missing inlink URL count into 0, so canonical targets with no
	  // value count as orphaned. The check also needs HTML content.
	  if ((url.UrlSource == UriSource.CanonicalHTTPHeader || url.UrlSource == UriSource.CanonicalLink) && 
		url.ContentType == ContentType.HTML && url.InternalInlinkUrlCount.GetValueOrDefault() == 0)
	  {
		_statistics.OrphanedCanonicalUrl++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.OrphanedCanonicalUrlIndexable++;
		}
		else
		{
		    _statistics.OrphanedCanonicalUrlNotIndexable++;
		}
	  }

	  // Unlike the canonical check, a null InternalInlinkCount is excluded here; only an explicit
	  // 0 marks a next/prev target as orphaned.
	  if (url.UrlSource.HasValue && (url.UrlSource == UriSource.NextLink || url.UrlSource == UriSource.PreviousLink || 
		url.UrlSource == UriSource.NextHTTPHeader || url.UrlSource == UriSource.PreviousHTTPHeader) && 
		url.InternalInlinkCount != null && url.InternalInlinkCount == 0)
	  {
		_statistics.OrphanedNextPrevUrl++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.OrphanedNextPrevUrlIndexable++;
		}
		else
		{
		    _statistics.OrphanedNextPrevUrlNotIndexable++;
		}
	  }

	  // This relies on the declared order of UriSource: only sources after Root qualify. Because
	  // UrlSource is nullable, a null source makes the lifted comparison false.
	  if (url.UrlSource > UriSource.Root && url.IsOrphaned == true)
	  {
		_statistics.OrphanedUrls++;
		if (url.IndexableStatus == IndexableStatus.Indexable)
		{
		    _statistics.OrphanedUrlsIndexable++;
		}
		else
		{
		    _statistics.OrphanedUrlsNotIndexable++;
		}
	  }
    }

    /// <summary>
    /// Runs one scalar count query per sitemap kind. Rows whose IsIndex is neither 1 nor 0 go into
    /// neither count.
    /// </summary>
    private void Sitemaps(IDbConnection connection)
    {
	  _statistics.IndexSitemaps = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM XmlSitemap WHERE IsIndex = 1");
	  _statistics.Sitemaps = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM XmlSitemap WHERE IsIndex = 0");
    }

    /// <summary>
    /// Returns count as a percentage of total, or 0 when either is zero; the early return also
    /// prevents a division by zero. The value is rounded away from zero to 2 decimals, and each
    /// time it is still below the next threshold, it is recomputed with one more decimal, up to 5.
    /// For example, total 3 and count 1 give 33.33. Total 200000 and count 1 give 0.0005, which
    /// rounds to 0.00 at 2 places and to 0.001 at 3 places, so 0.001 is returned.
    /// </summary>
    private decimal Coverage(int total, int count)
    {
	  if (total == 0 || count == 0)
	  {
		return 0;
	  }
	  // The multiplier 100m makes the arithmetic decimal, so integer division never truncates the
	  // ratio.
	  var result = Math.Round(100m / total * count, 2, MidpointRounding.AwayFromZero);
	  // The result is recomputed from the unrounded ratio each time, never from the previous
	  // rounded value. This keeps one level of rounding from carrying into the next.
	  if (result < 0.01m)
	  {
		result = Math.Round(100m / total * count, 3, MidpointRounding.AwayFromZero);
	  }
	  if (result < 0.001m)
	  {
		result = Math.Round(100m / total * count, 4, MidpointRounding.AwayFromZero);
	  }
	  if (result < 0.0001m)
	  {
		result = Math.Round(100m / total * count, 5, MidpointRounding.AwayFromZero);
	  }
	  return result;
    }

    /// <summary>
    /// Same rounding cascade as the int overload, for totals that need a long, such as summed sizes
    /// or large row counts.
    /// </summary>
    private decimal Coverage(long total, int count)
    {
	  if (total == 0 || count == 0)
	  {
		return 0;
	  }
	  var result = Math.Round(100m / total * count, 2, MidpointRounding.AwayFromZero);
	  if (result < 0.01m)
	  {
		result = Math.Round(100m / total * count, 3, MidpointRounding.AwayFromZero);
	  }
	  if (result < 0.001m)
	  {
		result = Math.Round(100m / total * count, 4, MidpointRounding.AwayFromZero);
	  }
	  if (result < 0.0001m)
	  {
		result = Math.Round(100m / total * count, 5, MidpointRounding.AwayFromZero);
	  }
	  return result;
    }
}
