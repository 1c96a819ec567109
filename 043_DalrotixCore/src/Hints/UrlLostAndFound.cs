/*
 * Holds one crawl's worth of integer counters, keyed by the 64-bit WebsiteAuditCrawlId, with the
 * counters grouped by a shared name stem. Within a group, each member's name ends in a suffix:
 * some groups use New, Missing and Common, and others use New, Missing, NotFixed and Fixed. The
 * class has no methods, constructor logic or validation. Every member is a public auto-implemented
 * property with a getter and a setter, so values get in and out only by assignment, object
 * initializers or reflection-based binding. No call order is required, and no counter is derived
 * from another; any totals, sums or cross-checks are left to the code that fills or reads an
 * instance.
 */
namespace Dalrotix.Core.Hints
{
	/// <summary>
	/// A mutable reference type with only the compiler-provided parameterless constructor, so `new
	/// UrlLostAndFound()` yields an instance with every counter at 0 and WebsiteAuditCrawlId at 0.
	/// Passing an instance around passes the same object, so a change made through one reference is
	/// seen through all of them. A statement such as `x.TitleMissingNew++` is a separate read and
	/// write of the property, not an atomic step. Two threads incrementing the same counter on one
	/// shared instance can therefore lose updates, and Interlocked cannot take a property by
	/// reference.
	/// </summary>
	public class UrlLostAndFound
	{
		/// <summary>
		/// The only non-int member: a 64-bit key that ties the counters to one crawl. Nothing here
		/// checks that it is set, so a fresh instance carries 0. Code that writes or looks up
		/// instances by this key cannot tell "never assigned" from an actual key of 0 using this
		/// class alone.
		/// </summary>
		public long WebsiteAuditCrawlId { get; set; }

		/// <summary>
		/// First of the three-counter groups, suffixed New, Missing and Common. The three are
		/// independent storage slots: setting CrawledUrlsNew to 4 leaves CrawledUrlsMissing and
		/// CrawledUrlsCommon at whatever they held, 0 on a fresh instance. A reader wanting a
		/// combined figure, say New plus Common, must add them itself; for example, 4 + 10 gives
		/// 14, and nothing here stores that 14.
		/// </summary>
		public int CrawledUrlsNew { get; set; }
		public int CrawledUrlsMissing { get; set; }
		public int CrawledUrlsCommon { get; set; }

		/// <summary>
		/// A separate triple from the Crawled counters above, with no link between them. Setting
		/// TotalUrlsNew to 5 while CrawledUrlsNew is 7 is accepted without complaint, so any rule
		/// relating the two stems has to be kept by whoever assigns them.
		/// </summary>
		public int TotalUrlsNew { get; set; }
		public int TotalUrlsMissing { get; set; }
		public int TotalUrlsCommon { get; set; }

		/// <summary>
		/// Another triple in the same New, Missing, Common shape. Being int, each counter spans
		/// -2,147,483,648 to 2,147,483,647. No setter rejects negatives, so a value of -1 is stored
		/// as given and comes back unchanged.
		/// </summary>
		public int CrawledErrorUrlsNew { get; set; }
		public int CrawledErrorUrlsMissing { get; set; }
		public int CrawledErrorUrlsCommon { get; set; }

		/// <summary>
		/// This stem begins with Crawl rather than Crawled, as do the Internal and Resource stems
		/// below. Code that binds these properties by string, such as a column-name mapping or a
		/// reflection lookup, must use each name exactly as declared here, or the lookup finds
		/// nothing for that member.
		/// </summary>
		public int CrawlExternalUrlsNew { get; set; }
		public int CrawlExternalUrlsMissing { get; set; }
		public int CrawlExternalUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape. As with every counter in the class, an
		/// unassigned value reads as 0. A reader cannot tell from the instance whether 0 means
		/// "counted and none found" or "never filled in".
		/// </summary>
		public int CrawledForbiddenUrlsNew { get; set; }
		public int CrawledForbiddenUrlsMissing { get; set; }
		public int CrawledForbiddenUrlsCommon { get; set; }

		/// <summary>
		/// The Crawl-prefixed internal triple sits apart from the InternalUrls triple further down.
		/// They are different properties with different storage, so filling one leaves the other at
		/// its prior value.
		/// </summary>
		public int CrawlInternalUrlsNew { get; set; }
		public int CrawlInternalUrlsMissing { get; set; }
		public int CrawlInternalUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape. It has no Fixed or NotFixed members, so a
		/// consumer that walks suffixes must not assume those exist for this stem.
		/// </summary>
		public int CrawledRedirectedUrlsNew { get; set; }
		public int CrawledRedirectedUrlsMissing { get; set; }
		public int CrawledRedirectedUrlsCommon { get; set; }

		public int CrawlResourceUrlsNew { get; set; }
		public int CrawlResourceUrlsMissing { get; set; }
		public int CrawlResourceUrlsCommon { get; set; }

		/// <summary>
		/// Triple whose stem has no Crawl or Crawled prefix, unlike its neighbours. The prefix is
		/// only part of the member name and changes nothing about storage or behaviour.
		/// </summary>
		public int SubDomainUrlsNew { get; set; }
		public int SubDomainUrlsMissing { get; set; }
		public int SubDomainUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape. Nothing here keeps the success, error,
		/// not-found and timed-out triples summing to any total. For example, success 90 plus error
		/// 5 may differ from CrawledUrlsCommon 100 without anything in this class noticing.
		/// </summary>
		public int CrawledSuccessUrlsNew { get; set; }
		public int CrawledSuccessUrlsMissing { get; set; }
		public int CrawledSuccessUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape, stored independently of the Crawled triples
		/// above it.
		/// </summary>
		public int UncrawledUrlsNew { get; set; }
		public int UncrawledUrlsMissing { get; set; }
		public int UncrawledUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape. Its values are plain ints with default 0 and
		/// no range check.
		/// </summary>
		public int CrawledNotFoundUrlsNew { get; set; }
		public int CrawledNotFoundUrlsMissing { get; set; }
		public int CrawledNotFoundUrlsCommon { get; set; }

		/// <summary>
		/// Last of the Crawled-prefixed status triples. The next block switches to
		/// Internal-prefixed stems that mirror several of these names, and the two families stay
		/// separate sets of properties.
		/// </summary>
		public int CrawledTimedOutUrlsNew { get; set; }
		public int CrawledTimedOutUrlsMissing { get; set; }
		public int CrawledTimedOutUrlsCommon { get; set; }

		/// <summary>
		/// Start of the Internal-prefixed stems. This triple and the Crawl-prefixed internal triple
		/// near the top share no storage, so a consumer comparing them must read both.
		/// </summary>
		public int InternalUrlsNew { get; set; }
		public int InternalUrlsMissing { get; set; }
		public int InternalUrlsCommon { get; set; }

		/// <summary>
		/// First group in the four-counter shape: New, Missing, NotFixed and Fixed, with no Common
		/// member. Code that handles groups generically has to cope with both shapes. Looking up
		/// InternalBrokenUrlsCommon by name finds no such property, and InternalUrlsFixed does not
		/// exist either.
		/// </summary>
		public int InternalBrokenUrlsNew { get; set; }
		public int InternalBrokenUrlsMissing { get; set; }
		public int InternalBrokenUrlsNotFixed { get; set; }
		public int InternalBrokenUrlsFixed { get; set; }

		/// <summary>
		/// Back to the three-counter shape inside the Internal block. Shapes alternate from stem to
		/// stem rather than by section, so the suffix set has to be checked per stem.
		/// </summary>
		public int InternalErrorUrlsNew { get; set; }
		public int InternalErrorUrlsMissing { get; set; }
		public int InternalErrorUrlsCommon { get; set; }

		public int InternalForbiddenUrlsNew { get; set; }
		public int InternalForbiddenUrlsMissing { get; set; }
		public int InternalForbiddenUrlsCommon { get; set; }

		/// <summary>
		/// Triple in the New, Missing, Common shape for the AmpHtml stem, separate from the
		/// Amp-prefixed groups near the end of the class.
		/// </summary>
		public int InternalAmpHtmlUrlsNew { get; set; }
		public int InternalAmpHtmlUrlsMissing { get; set; }
		public int InternalAmpHtmlUrlsCommon { get; set; }

		/// <summary>
		/// Html and NonHtml internal triples follow one another. Nothing ties their values to
		/// InternalUrls: for example, 30 Html plus 12 NonHtml need not equal any InternalUrls
		/// counter.
		/// </summary>
		public int InternalHtmlUrlsNew { get; set; }
		public int InternalHtmlUrlsMissing { get; set; }
		public int InternalHtmlUrlsCommon { get; set; }

		public int InternalNonHtmlUrlsNew { get; set; }
		public int InternalNonHtmlUrlsMissing { get; set; }
		public int InternalNonHtmlUrlsCommon { get; set; }

		/// <summary>
		/// Triples in the New, Missing, Common shape for the internal not-found and timed-out
		/// stems. Like all counters here, each is an int that defaults to 0.
		/// </summary>
		public int InternalNotFoundUrlsNew { get; set; }
		public int InternalNotFoundUrlsMissing { get; set; }
		public int InternalNotFoundUrlsCommon { get; set; }

		public int InternalTimedOutUrlsNew { get; set; }
		public int InternalTimedOutUrlsMissing { get; set; }
		public int InternalTimedOutUrlsCommon { get; set; }

		/// <summary>
		/// Start of six query-string stems, all in the four-counter shape. Fixed and NotFixed are
		/// ordinary ints with no relation enforced. Setting NotFixed to 3 and Fixed to 2 stores
		/// exactly those numbers, and no property reports their sum of 5.
		/// </summary>
		public int InternalQueryStringContainsQuestionMarkNew { get; set; }
		public int InternalQueryStringContainsQuestionMarkMissing { get; set; }
		public int InternalQueryStringContainsQuestionMarkNotFixed { get; set; }
		public int InternalQueryStringContainsQuestionMarkFixed { get; set; }

		public int InternalQueryStringExceedsThreeKeysNew { get; set; }
		public int InternalQueryStringExceedsThreeKeysMissing { get; set; }
		public int InternalQueryStringExceedsThreeKeysNotFixed { get; set; }
		public int InternalQueryStringExceedsThreeKeysFixed { get; set; }

		public int InternalQueryStringContainsPaginatedParametersNew { get; set; }
		public int InternalQueryStringContainsPaginatedParametersMissing { get; set; }
		public int InternalQueryStringContainsPaginatedParametersNotFixed { get; set; }
		public int InternalQueryStringContainsPaginatedParametersFixed { get; set; }

		/// <summary>
		/// The stem here reads ContainRepetitiveParameters, without the trailing s that its
		/// neighbours' Contains carries. Any name-based binding has to match this spelling exactly
		/// as declared.
		/// </summary>
		public int InternalQueryStringContainRepetitiveParametersNew { get; set; }
		public int InternalQueryStringContainRepetitiveParametersMissing { get; set; }
		public int InternalQueryStringContainRepetitiveParametersNotFixed { get; set; }
		public int InternalQueryStringContainRepetitiveParametersFixed { get; set; }

		public int InternalQueryStringContainsSearchParametersNew { get; set; }
		public int InternalQueryStringContainsSearchParametersMissing { get; set; }
		public int InternalQueryStringContainsSearchParametersNotFixed { get; set; }
		public int InternalQueryStringContainsSearchParametersFixed { get; set; }

		public int InternalQueryStringContainsSortedParametersNew { get; set; }
		public int InternalQueryStringContainsSortedParametersMissing { get; set; }
		public int InternalQueryStringContainsSortedParametersNotFixed { get; set; }
		public int InternalQueryStringContainsSortedParametersFixed { get; set; }

		/// <summary>
		/// A three-counter group placed among four-counter ones, so the shape cannot be inferred
		/// from the surrounding block.
		/// </summary>
		public int InternalSuccessfulUrlsNew { get; set; }
		public int InternalSuccessfulUrlsMissing { get; set; }
		public int InternalSuccessfulUrlsCommon { get; set; }

		/// <summary>
		/// Start of five URL-shape stems in the four-counter shape. As elsewhere, the four counters
		/// of a stem are written and read one at a time, with no batch setter.
		/// </summary>
		public int InternalUrlPathContainDoubleSlashNew { get; set; }
		public int InternalUrlPathContainDoubleSlashMissing { get; set; }
		public int InternalUrlPathContainDoubleSlashNotFixed { get; set; }
		public int InternalUrlPathContainDoubleSlashFixed { get; set; }

		public int InternalUrlContainNonAsciiCharactersNew { get; set; }
		public int InternalUrlContainNonAsciiCharactersMissing { get; set; }
		public int InternalUrlContainNonAsciiCharactersNotFixed { get; set; }
		public int InternalUrlContainNonAsciiCharactersFixed { get; set; }

		public int InternalUrlPathContainRepetitiveElementsNew { get; set; }
		public int InternalUrlPathContainRepetitiveElementsMissing { get; set; }
		public int InternalUrlPathContainRepetitiveElementsNotFixed { get; set; }
		public int InternalUrlPathContainRepetitiveElementsFixed { get; set; }

		public int InternalUrlContainNonLowerCaseCharactersNew { get; set; }
		public int InternalUrlContainNonLowerCaseCharactersMissing { get; set; }
		public int InternalUrlContainNonLowerCaseCharactersNotFixed { get; set; }
		public int InternalUrlContainNonLowerCaseCharactersFixed { get; set; }

		public int InternalUrlContainSpaceCharactersNew { get; set; }
		public int InternalUrlContainSpaceCharactersMissing { get; set; }
		public int InternalUrlContainSpaceCharactersNotFixed { get; set; }
		public int InternalUrlContainSpaceCharactersFixed { get; set; }

		/// <summary>
		/// Four-counter stem without the Internal prefix, sitting between the internal URL groups
		/// and the tracking-code groups.
		/// </summary>
		public int UrlsWithMixedProtocolsNew { get; set; }
		public int UrlsWithMixedProtocolsMissing { get; set; }
		public int UrlsWithMixedProtocolsNotFixed { get; set; }
		public int UrlsWithMixedProtocolsFixed { get; set; }

		/// <summary>
		/// Four stems for tracking-code checks, all in the four-counter shape. Their names are used
		/// as they stand; the class attaches no extra data to them.
		/// </summary>
		public int HasMoreThanOneGoogleAnalyticsCodeNew { get; set; }
		public int HasMoreThanOneGoogleAnalyticsCodeMissing { get; set; }
		public int HasMoreThanOneGoogleAnalyticsCodeNotFixed { get; set; }
		public int HasMoreThanOneGoogleAnalyticsCodeFixed { get; set; }

		public int HasMoreThanOneGoogleTagManagerCodeNew { get; set; }
		public int HasMoreThanOneGoogleTagManagerCodeMissing { get; set; }
		public int HasMoreThanOneGoogleTagManagerCodeNotFixed { get; set; }
		public int HasMoreThanOneGoogleTagManagerCodeFixed { get; set; }

		public int NoGoogleAnalyticsCodeFoundNew { get; set; }
		public int NoGoogleAnalyticsCodeFoundMissing { get; set; }
		public int NoGoogleAnalyticsCodeFoundNotFixed { get; set; }
		public int NoGoogleAnalyticsCodeFoundFixed { get; set; }

		public int NoGoogleTagManagerCodeFoundNew { get; set; }
		public int NoGoogleTagManagerCodeFoundMissing { get; set; }
		public int NoGoogleTagManagerCodeFoundNotFixed { get; set; }
		public int NoGoogleTagManagerCodeFoundFixed { get; set; }

		/// <summary>
		/// A single triple breaks the run of four-counter stems here. The next stem returns to the
		/// four-counter shape.
		/// </summary>
		public int InternalReferencingHtmlUrlsNew { get; set; }
		public int InternalReferencingHtmlUrlsMissing { get; set; }
		public int InternalReferencingHtmlUrlsCommon { get; set; }

		/// <summary>
		/// Four-counter stem. Its long name is the property name itself, so serializers and
		/// reflection see it at full length.
		/// </summary>
		public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNew { get; set; }
		public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankMissing { get; set; }
		public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotFixed { get; set; }
		public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankFixed { get; set; }

		/// <summary>
		/// Start of a long run of anchor and link stems, every one in the four-counter shape up to
		/// the LinkEquity groups.
		/// </summary>
		public int HasAnchorReferencingLocalHostNew { get; set; }
		public int HasAnchorReferencingLocalHostMissing { get; set; }
		public int HasAnchorReferencingLocalHostNotFixed { get; set; }
		public int HasAnchorReferencingLocalHostFixed { get; set; }

		public int HasAnchorReferencingFilePathNew { get; set; }
		public int HasAnchorReferencingFilePathMissing { get; set; }
		public int HasAnchorReferencingFilePathNotFixed { get; set; }
		public int HasAnchorReferencingFilePathFixed { get; set; }

		public int HasAnchorWithUrlInOnclickAttributeNew { get; set; }
		public int HasAnchorWithUrlInOnclickAttributeMissing { get; set; }
		public int HasAnchorWithUrlInOnclickAttributeNotFixed { get; set; }
		public int HasAnchorWithUrlInOnclickAttributeFixed { get; set; }

		public int HasAnchorWithEmptyHrefNew { get; set; }
		public int HasAnchorWithEmptyHrefMissing { get; set; }
		public int HasAnchorWithEmptyHrefNotFixed { get; set; }
		public int HasAnchorWithEmptyHrefFixed { get; set; }

		public int HasAnchorWithNoTextNew { get; set; }
		public int HasAnchorWithNoTextMissing { get; set; }
		public int HasAnchorWithNoTextNotFixed { get; set; }
		public int HasAnchorWithNoTextFixed { get; set; }

		public int HasLinkWithLeadingOrTrailingWhitespaceCharactersNew { get; set; }
		public int HasLinkWithLeadingOrTrailingWhitespaceCharactersMissing { get; set; }
		public int HasLinkWithLeadingOrTrailingWhitespaceCharactersNotFixed { get; set; }
		public int HasLinkWithLeadingOrTrailingWhitespaceCharactersFixed { get; set; }

		public int HasImageAnchorWithNoAltTextNew { get; set; }
		public int HasImageAnchorWithNoAltTextMissing { get; set; }
		public int HasImageAnchorWithNoAltTextNotFixed { get; set; }
		public int HasImageAnchorWithNoAltTextFixed { get; set; }

		/// <summary>
		/// Outgoing-link stems in the four-counter shape. No counter in them limits another; for
		/// example, OnlyOneFollowedLinkNew of 8 can sit beside NoOutgoingLinksNew of 0.
		/// </summary>
		public int UrlsWithNoOutgoingLinksNew { get; set; }
		public int UrlsWithNoOutgoingLinksMissing { get; set; }
		public int UrlsWithNoOutgoingLinksNotFixed { get; set; }
		public int UrlsWithNoOutgoingLinksFixed { get; set; }

		public int UrlsWithOnlyOneFollowedLinkNew { get; set; }
		public int UrlsWithOnlyOneFollowedLinkMissing { get; set; }
		public int UrlsWithOnlyOneFollowedLinkNotFixed { get; set; }
		public int UrlsWithOnlyOneFollowedLinkFixed { get; set; }

		public int HasAnchorWithMalformedHrefNew { get; set; }
		public int HasAnchorWithMalformedHrefMissing { get; set; }
		public int HasAnchorWithMalformedHrefNotFixed { get; set; }
		public int HasAnchorWithMalformedHrefFixed { get; set; }

		/// <summary>
		/// Orphaned stems in the four-counter shape. They are separate from
		/// OrphanUrlsWithOrganicVisits further down, which has its own four counters.
		/// </summary>
		public int OrphanedUrlsNew { get; set; }
		public int OrphanedUrlsMissing { get; set; }
		public int OrphanedUrlsNotFixed { get; set; }
		public int OrphanedUrlsFixed { get; set; }

		public int OrphanedNextPrevUrlNew { get; set; }
		public int OrphanedNextPrevUrlMissing { get; set; }
		public int OrphanedNextPrevUrlNotFixed { get; set; }
		public int OrphanedNextPrevUrlFixed { get; set; }

		public int HasLinkPointToNoHttpProtocolNew { get; set; }
		public int HasLinkPointToNoHttpProtocolMissing { get; set; }
		public int HasLinkPointToNoHttpProtocolNotFixed { get; set; }
		public int HasLinkPointToNoHttpProtocolFixed { get; set; }

		/// <summary>
		/// Four-counter stems for follow/nofollow mixes and for anchor-text checks, ending this
		/// link-oriented block.
		/// </summary>
		public int LinksAreMixOfFollowAndNofollowNew { get; set; }
		public int LinksAreMixOfFollowAndNofollowMissing { get; set; }
		public int LinksAreMixOfFollowAndNofollowNotFixed { get; set; }
		public int LinksAreMixOfFollowAndNofollowFixed { get; set; }

		public int HasAnchorWithNonDescriptiveTextNew { get; set; }
		public int HasAnchorWithNonDescriptiveTextMissing { get; set; }
		public int HasAnchorWithNonDescriptiveTextNotFixed { get; set; }
		public int HasAnchorWithNonDescriptiveTextFixed { get; set; }

		public int HasIncomingFollowLinksWithNonDescriptiveTextNew { get; set; }
		public int HasIncomingFollowLinksWithNonDescriptiveTextMissing { get; set; }
		public int HasIncomingFollowLinksWithNonDescriptiveTextNotFixed { get; set; }
		public int HasIncomingFollowLinksWithNonDescriptiveTextFixed { get; set; }

		/// <summary>
		/// Six triples numbered 0 to 5 for the crawl-status grouping. The number is only part of
		/// the property name; there is no array or indexer. Code that loops over group numbers must
		/// build each name as a string or list the properties one by one.
		/// </summary>
		public int LinkEquityScoreByCrawlStatusGroup0New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup0Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup0Common { get; set; }

		public int LinkEquityScoreByCrawlStatusGroup1New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup1Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup1Common { get; set; }

		public int LinkEquityScoreByCrawlStatusGroup2New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup2Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup2Common { get; set; }

		public int LinkEquityScoreByCrawlStatusGroup3New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup3Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup3Common { get; set; }

		public int LinkEquityScoreByCrawlStatusGroup4New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup4Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup4Common { get; set; }

		public int LinkEquityScoreByCrawlStatusGroup5New { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup5Missing { get; set; }
		public int LinkEquityScoreByCrawlStatusGroup5Common { get; set; }

		/// <summary>
		/// The same numbered-triple layout, 0 to 5, for the indexable grouping. These counters do
		/// not depend on the crawl-status groups above.
		/// </summary>
		public int LinkEquityScoreByIndexableGroup0New { get; set; }
		public int LinkEquityScoreByIndexableGroup0Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup0Common { get; set; }

		public int LinkEquityScoreByIndexableGroup1New { get; set; }
		public int LinkEquityScoreByIndexableGroup1Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup1Common { get; set; }

		public int LinkEquityScoreByIndexableGroup2New { get; set; }
		public int LinkEquityScoreByIndexableGroup2Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup2Common { get; set; }

		public int LinkEquityScoreByIndexableGroup3New { get; set; }
		public int LinkEquityScoreByIndexableGroup3Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup3Common { get; set; }

		public int LinkEquityScoreByIndexableGroup4New { get; set; }
		public int LinkEquityScoreByIndexableGroup4Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup4Common { get; set; }

		public int LinkEquityScoreByIndexableGroup5New { get; set; }
		public int LinkEquityScoreByIndexableGroup5Missing { get; set; }
		public int LinkEquityScoreByIndexableGroup5Common { get; set; }

		/// <summary>
		/// The depth-grouped triples are declared 1 to 5, with Group0 placed after Group5.
		/// Declaration order has no effect on the values. Code that lists properties by reflection
		/// and assumes numeric order should sort by name, because the order it receives is not
		/// guaranteed.
		/// </summary>
		public int LinkEquityScoreByDepthGroup1New { get; set; }
		public int LinkEquityScoreByDepthGroup1Missing { get; set; }
		public int LinkEquityScoreByDepthGroup1Common { get; set; }

		public int LinkEquityScoreByDepthGroup2New { get; set; }
		public int LinkEquityScoreByDepthGroup2Missing { get; set; }
		public int LinkEquityScoreByDepthGroup2Common { get; set; }

		public int LinkEquityScoreByDepthGroup3New { get; set; }
		public int LinkEquityScoreByDepthGroup3Missing { get; set; }
		public int LinkEquityScoreByDepthGroup3Common { get; set; }

		public int LinkEquityScoreByDepthGroup4New { get; set; }
		public int LinkEquityScoreByDepthGroup4Missing { get; set; }
		public int LinkEquityScoreByDepthGroup4Common { get; set; }

		public int LinkEquityScoreByDepthGroup5New { get; set; }
		public int LinkEquityScoreByDepthGroup5Missing { get; set; }
		public int LinkEquityScoreByDepthGroup5Common { get; set; }

		public int LinkEquityScoreByDepthGroup0New { get; set; }
		public int LinkEquityScoreByDepthGroup0Missing { get; set; }
		public int LinkEquityScoreByDepthGroup0Common { get; set; }

		/// <summary>
		/// Two indexability triples. The Html variant is stored separately, so no containment
		/// between them is enforced.
		/// </summary>
		public int IndexabilityUrlsNew { get; set; }
		public int IndexabilityUrlsMissing { get; set; }
		public int IndexabilityUrlsCommon { get; set; }

		public int IndexabilityHtmlUrlsNew { get; set; }
		public int IndexabilityHtmlUrlsMissing { get; set; }
		public int IndexabilityHtmlUrlsCommon { get; set; }

		/// <summary>
		/// Start of the FoundVia and LinkedFrom stems, in the four-counter shape.
		/// </summary>
		public int FoundViaCanonicalNew { get; set; }
		public int FoundViaCanonicalMissing { get; set; }
		public int FoundViaCanonicalNotFixed { get; set; }
		public int FoundViaCanonicalFixed { get; set; }

		public int FoundViaRedirectNew { get; set; }
		public int FoundViaRedirectMissing { get; set; }
		public int FoundViaRedirectNotFixed { get; set; }
		public int FoundViaRedirectFixed { get; set; }

		public int FoundViaNoindexFollowNew { get; set; }
		public int FoundViaNoindexFollowMissing { get; set; }
		public int FoundViaNoindexFollowNotFixed { get; set; }
		public int FoundViaNoindexFollowFixed { get; set; }

		public int LinkedFromIsolatedNew { get; set; }
		public int LinkedFromIsolatedMissing { get; set; }
		public int LinkedFromIsolatedNotFixed { get; set; }
		public int LinkedFromIsolatedFixed { get; set; }

		/// <summary>
		/// Start of a long canonical block where the stems use the four-counter shape. Each stem
		/// adds four independent ints and nothing more.
		/// </summary>
		public int CanonicalIsRelativeUrlNew { get; set; }
		public int CanonicalIsRelativeUrlMissing { get; set; }
		public int CanonicalIsRelativeUrlNotFixed { get; set; }
		public int CanonicalIsRelativeUrlFixed { get; set; }

		public int CanonicalIsMalformedOrEmptyNew { get; set; }
		public int CanonicalIsMalformedOrEmptyMissing { get; set; }
		public int CanonicalIsMalformedOrEmptyNotFixed { get; set; }
		public int CanonicalIsMalformedOrEmptyFixed { get; set; }

		public int CanonicalLoopUrlsNew { get; set; }
		public int CanonicalLoopUrlsMissing { get; set; }
		public int CanonicalLoopUrlsNotFixed { get; set; }
		public int CanonicalLoopUrlsFixed { get; set; }

		public int CanonicalOutsideOfHeadNew { get; set; }
		public int CanonicalOutsideOfHeadMissing { get; set; }
		public int CanonicalOutsideOfHeadNotFixed { get; set; }
		public int CanonicalOutsideOfHeadFixed { get; set; }

		public int CanonicalPointsToInternalUrlNew { get; set; }
		public int CanonicalPointsToInternalUrlMissing { get; set; }
		public int CanonicalPointsToInternalUrlNotFixed { get; set; }
		public int CanonicalPointsToInternalUrlFixed { get; set; }

		public int CanonicalPointsToDisallowedUrlsNew { get; set; }
		public int CanonicalPointsToDisallowedUrlsMissing { get; set; }
		public int CanonicalPointsToDisallowedUrlsNotFixed { get; set; }
		public int CanonicalPointsToDisallowedUrlsFixed { get; set; }

		public int CanonicalizedNoindexNofollowUrlsNew { get; set; }
		public int CanonicalizedNoindexNofollowUrlsMissing { get; set; }
		public int CanonicalizedNoindexNofollowUrlsNotFixed { get; set; }
		public int CanonicalizedNoindexNofollowUrlsFixed { get; set; }

		public int CanonicalPointsToNoindexUrlsNew { get; set; }
		public int CanonicalPointsToNoindexUrlsMissing { get; set; }
		public int CanonicalPointsToNoindexUrlsNotFixed { get; set; }
		public int CanonicalPointsToNoindexUrlsFixed { get; set; }

		public int CanonicalPointsToRedirectUrlsNew { get; set; }
		public int CanonicalPointsToRedirectUrlsMissing { get; set; }
		public int CanonicalPointsToRedirectUrlsNotFixed { get; set; }
		public int CanonicalPointsToRedirectUrlsFixed { get; set; }

		public int CanonicalPointsToErrorUrlsNew { get; set; }
		public int CanonicalPointsToErrorUrlsMissing { get; set; }
		public int CanonicalPointsToErrorUrlsNotFixed { get; set; }
		public int CanonicalPointsToErrorUrlsFixed { get; set; }

		public int CanonicalPointsToNotFoundUrlsNew { get; set; }
		public int CanonicalPointsToNotFoundUrlsMissing { get; set; }
		public int CanonicalPointsToNotFoundUrlsNotFixed { get; set; }
		public int CanonicalPointsToNotFoundUrlsFixed { get; set; }

		public int CanonicalPointsToCanonicalUrlsNew { get; set; }
		public int CanonicalPointsToCanonicalUrlsMissing { get; set; }
		public int CanonicalPointsToCanonicalUrlsNotFixed { get; set; }
		public int CanonicalPointsToCanonicalUrlsFixed { get; set; }

		public int CanonicalPointsToExternalUrlNew { get; set; }
		public int CanonicalPointsToExternalUrlMissing { get; set; }
		public int CanonicalPointsToExternalUrlNotFixed { get; set; }
		public int CanonicalPointsToExternalUrlFixed { get; set; }

		/// <summary>
		/// Two stems that differ only by the trailing S in HTTP and HTTPS. They are distinct
		/// properties, so an assignment to one never reaches the other.
		/// </summary>
		public int CanonicalPointsToHTTPNew { get; set; }
		public int CanonicalPointsToHTTPMissing { get; set; }
		public int CanonicalPointsToHTTPNotFixed { get; set; }
		public int CanonicalPointsToHTTPFixed { get; set; }

		public int CanonicalPointsToHTTPSNew { get; set; }
		public int CanonicalPointsToHTTPSMissing { get; set; }
		public int CanonicalPointsToHTTPSNotFixed { get; set; }
		public int CanonicalPointsToHTTPSFixed { get; set; }

		public int CanonicalLinkAndHttpHeaderFoundNew { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundMissing { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundNotFixed { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundFixed { get; set; }

		/// <summary>
		/// Five triples for disallowed and indexability subsets. NonIndexable and Indexable Html
		/// counters are not required to add up to IndexabilityHtmlUrls; for example, 40 and 55 can
		/// stand beside 100.
		/// </summary>
		public int DisallowedUrlsNew { get; set; }
		public int DisallowedUrlsMissing { get; set; }
		public int DisallowedUrlsCommon { get; set; }

		public int DisallowedHtmlUrlsNew { get; set; }
		public int DisallowedHtmlUrlsMissing { get; set; }
		public int DisallowedHtmlUrlsCommon { get; set; }

		public int DisallowedDownloadUrlsNew { get; set; }
		public int DisallowedDownloadUrlsMissing { get; set; }
		public int DisallowedDownloadUrlsCommon { get; set; }

		public int NoindexHtmlUrlsNew { get; set; }
		public int NoindexHtmlUrlsMissing { get; set; }
		public int NoindexHtmlUrlsCommon { get; set; }

		public int NonIndexableHtmlUrlsNew { get; set; }
		public int NonIndexableHtmlUrlsMissing { get; set; }
		public int NonIndexableHtmlUrlsCommon { get; set; }

		public int IndexableHtmlUrlsNew { get; set; }
		public int IndexableHtmlUrlsMissing { get; set; }
		public int IndexableHtmlUrlsCommon { get; set; }

		/// <summary>
		/// Header-versus-meta comparison stems in the four-counter shape, each declared separately
		/// from the matching non-Differs stems further down.
		/// </summary>
		public int CanonicalLinkAndHttpHeaderFoundDiffersNew { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundDiffersMissing { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundDiffersNotFixed { get; set; }
		public int CanonicalLinkAndHttpHeaderFoundDiffersFixed { get; set; }

		public int NofollowFoundInMetaAndHttpHeaderDiffersNew { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderDiffersMissing { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderDiffersNotFixed { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderDiffersFixed { get; set; }

		public int NoindexFoundInMetaAndHttpHeaderDiffersNew { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderDiffersMissing { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderDiffersNotFixed { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderDiffersFixed { get; set; }

		/// <summary>
		/// Three MoreThanOnce stems in the four-counter shape. The Canonical AndDiffers variant
		/// that follows is a separate stem with its own four counters.
		/// </summary>
		public int CanonicalFoundMoreThanOnceNew { get; set; }
		public int CanonicalFoundMoreThanOnceMissing { get; set; }
		public int CanonicalFoundMoreThanOnceNotFixed { get; set; }
		public int CanonicalFoundMoreThanOnceFixed { get; set; }

		public int NofollowFoundMoreThanOnceNew { get; set; }
		public int NofollowFoundMoreThanOnceMissing { get; set; }
		public int NofollowFoundMoreThanOnceNotFixed { get; set; }
		public int NofollowFoundMoreThanOnceFixed { get; set; }

		public int NoindexFoundMoreThanOnceNew { get; set; }
		public int NoindexFoundMoreThanOnceMissing { get; set; }
		public int NoindexFoundMoreThanOnceNotFixed { get; set; }
		public int NoindexFoundMoreThanOnceFixed { get; set; }

		public int CanonicalFoundMoreThanOnceAndDiffersNew { get; set; }
		public int CanonicalFoundMoreThanOnceAndDiffersMissing { get; set; }
		public int CanonicalFoundMoreThanOnceAndDiffersNotFixed { get; set; }
		public int CanonicalFoundMoreThanOnceAndDiffersFixed { get; set; }
		/// <summary>
		/// From here the declarations run without blank separators. That is layout only; the
		/// three-counter and four-counter shapes continue as before.
		/// </summary>
		public int NofollowUrlsNew { get; set; }
		public int NofollowUrlsMissing { get; set; }
		public int NofollowUrlsCommon { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderNew { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderMissing { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderNotFixed { get; set; }
		public int NofollowFoundInMetaAndHttpHeaderFixed { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderNew { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderMissing { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderNotFixed { get; set; }
		public int NoindexFoundInMetaAndHttpHeaderFixed { get; set; }
		/// <summary>
		/// Disallowed resource stems for images, scripts and style sheets, each in the four-counter
		/// shape. No member totals them.
		/// </summary>
		public int DisallowedImagesNew { get; set; }
		public int DisallowedImagesMissing { get; set; }
		public int DisallowedImagesNotFixed { get; set; }
		public int DisallowedImagesFixed { get; set; }
		public int DisallowedJavascriptFilesNew { get; set; }
		public int DisallowedJavascriptFilesMissing { get; set; }
		public int DisallowedJavascriptFilesNotFixed { get; set; }
		public int DisallowedJavascriptFilesFixed { get; set; }
		public int DisallowedStyleSheetsNew { get; set; }
		public int DisallowedStyleSheetsMissing { get; set; }
		public int DisallowedStyleSheetsNotFixed { get; set; }
		public int DisallowedStyleSheetsFixed { get; set; }
		public int NoindexNofollowUrlsNew { get; set; }
		public int NoindexNofollowUrlsMissing { get; set; }
		public int NoindexNofollowUrlsNotFixed { get; set; }
		public int NoindexNofollowUrlsFixed { get; set; }
		public int InternalDisallowedUrlsNew { get; set; }
		public int InternalDisallowedUrlsMissing { get; set; }
		public int InternalDisallowedUrlsNotFixed { get; set; }
		public int InternalDisallowedUrlsFixed { get; set; }
		public int UrlsWithNofollowedIncomingLinksNew { get; set; }
		public int UrlsWithNofollowedIncomingLinksMissing { get; set; }
		public int UrlsWithNofollowedIncomingLinksNotFixed { get; set; }
		public int UrlsWithNofollowedIncomingLinksFixed { get; set; }

		/// <summary>
		/// Rendered-DOM and robots-meta stems in the four-counter shape, followed by a single
		/// Crawled disallowed triple.
		/// </summary>
		public int RobotsMetaInBodyNew { get; set; }
		public int RobotsMetaInBodyMissing { get; set; }
		public int RobotsMetaInBodyNotFixed { get; set; }
		public int RobotsMetaInBodyFixed { get; set; }

		public int CanonicalOnlyFoundInRenderedDomNew { get; set; }
		public int CanonicalOnlyFoundInRenderedDomMissing { get; set; }
		public int CanonicalOnlyFoundInRenderedDomNotFixed { get; set; }
		public int CanonicalOnlyFoundInRenderedDomFixed { get; set; }

		public int ResponseAndRenderedCanonicalDifferNew { get; set; }
		public int ResponseAndRenderedCanonicalDifferMissing { get; set; }
		public int ResponseAndRenderedCanonicalDifferNotFixed { get; set; }
		public int ResponseAndRenderedCanonicalDifferFixed { get; set; }

		public int CrawledDisallowedUrlsNew { get; set; }
		public int CrawledDisallowedUrlsMissing { get; set; }
		public int CrawledDisallowedUrlsCommon { get; set; }

		/// <summary>
		/// Form and base-element stems in the four-counter shape. The AndDiffers variant is its own
		/// stem and is not derived from the plain MoreThanOnce stem.
		/// </summary>
		public int ContainsFormWithGetMethodNew { get; set; }
		public int ContainsFormWithGetMethodMissing { get; set; }
		public int ContainsFormWithGetMethodNotFixed { get; set; }
		public int ContainsFormWithGetMethodFixed { get; set; }
		public int BaseUrlMalformedOrEmptyNew { get; set; }
		public int BaseUrlMalformedOrEmptyMissing { get; set; }
		public int BaseUrlMalformedOrEmptyNotFixed { get; set; }
		public int BaseUrlMalformedOrEmptyFixed { get; set; }

		public int BaseFoundMoreThanOnceNew { get; set; }
		public int BaseFoundMoreThanOnceMissing { get; set; }
		public int BaseFoundMoreThanOnceNotFixed { get; set; }
		public int BaseFoundMoreThanOnceFixed { get; set; }

		public int BaseFoundMoreThanOnceAndDiffersNew { get; set; }
		public int BaseFoundMoreThanOnceAndDiffersMissing { get; set; }
		public int BaseFoundMoreThanOnceAndDiffersNotFixed { get; set; }
		public int BaseFoundMoreThanOnceAndDiffersFixed { get; set; }

		/// <summary>
		/// Head-element and homepage-canonical stems in the four-counter shape.
		/// </summary>
		public int HeadElementContainsNoScriptWithImageNew { get; set; }
		public int HeadElementContainsNoScriptWithImageMissing { get; set; }
		public int HeadElementContainsNoScriptWithImageNotFixed { get; set; }
		public int HeadElementContainsNoScriptWithImageFixed { get; set; }
		public int ContainsInvalidHeadElementsNew { get; set; }
		public int ContainsInvalidHeadElementsMissing { get; set; }
		public int ContainsInvalidHeadElementsNotFixed { get; set; }
		public int ContainsInvalidHeadElementsFixed { get; set; }
		public int HeadElementContainsNoScriptNew { get; set; }
		public int HeadElementContainsNoScriptMissing { get; set; }
		public int HeadElementContainsNoScriptNotFixed { get; set; }
		public int HeadElementContainsNoScriptFixed { get; set; }
		public int CanonicalPointsToHomepageNew { get; set; }
		public int CanonicalPointsToHomepageMissing { get; set; }
		public int CanonicalPointsToHomepageNotFixed { get; set; }
		public int CanonicalPointsToHomepageFixed { get; set; }
		/// <summary>
		/// RedirectedUrls is a triple. The redirect stems that follow, internal, external, resource
		/// and meta-refresh, are four-counter stems, so the same word appears in both shapes.
		/// </summary>
		public int RedirectedUrlsNew { get; set; }
		public int RedirectedUrlsMissing { get; set; }
		public int RedirectedUrlsCommon { get; set; }
		public int InternalRedirectedUrlsNew { get; set; }
		public int InternalRedirectedUrlsMissing { get; set; }
		public int InternalRedirectedUrlsNotFixed { get; set; }
		public int InternalRedirectedUrlsFixed { get; set; }
		public int InternalBrokenRedirectUrlsNew { get; set; }
		public int InternalBrokenRedirectUrlsMissing { get; set; }
		public int InternalBrokenRedirectUrlsNotFixed { get; set; }
		public int InternalBrokenRedirectUrlsFixed { get; set; }
		public int InternalRedirectLoopUrlsNew { get; set; }
		public int InternalRedirectLoopUrlsMissing { get; set; }
		public int InternalRedirectLoopUrlsNotFixed { get; set; }
		public int InternalRedirectLoopUrlsFixed { get; set; }
		public int ExternalBrokenRedirectUrlsNew { get; set; }
		public int ExternalBrokenRedirectUrlsMissing { get; set; }
		public int ExternalBrokenRedirectUrlsNotFixed { get; set; }
		public int ExternalBrokenRedirectUrlsFixed { get; set; }
		public int ExternalRedirectedUrlsNew { get; set; }
		public int ExternalRedirectedUrlsMissing { get; set; }
		public int ExternalRedirectedUrlsNotFixed { get; set; }
		public int ExternalRedirectedUrlsFixed { get; set; }
		public int MetaRefreshRedirectUrlsNew { get; set; }
		public int MetaRefreshRedirectUrlsMissing { get; set; }
		public int MetaRefreshRedirectUrlsNotFixed { get; set; }
		public int MetaRefreshRedirectUrlsFixed { get; set; }
		public int ResourceBrokenRedirectUrlsNew { get; set; }
		public int ResourceBrokenRedirectUrlsMissing { get; set; }
		public int ResourceBrokenRedirectUrlsNotFixed { get; set; }
		public int ResourceBrokenRedirectUrlsFixed { get; set; }
		public int ResourceRedirectLoopUrlsNew { get; set; }
		public int ResourceRedirectLoopUrlsMissing { get; set; }
		public int ResourceRedirectLoopUrlsNotFixed { get; set; }
		public int ResourceRedirectLoopUrlsFixed { get; set; }
		public int ResourceRedirectedUrlsNew { get; set; }
		public int ResourceRedirectedUrlsMissing { get; set; }
		public int ResourceRedirectedUrlsNotFixed { get; set; }
		public int ResourceRedirectedUrlsFixed { get; set; }
		/// <summary>
		/// Ping-pong redirect stems for resources and internal URLs, both in the four-counter
		/// shape, stored apart from the loop stems above.
		/// </summary>
		public int ResourceRedirectPingPongUrlsNew { get; set; }
		public int ResourceRedirectPingPongUrlsMissing { get; set; }
		public int ResourceRedirectPingPongUrlsNotFixed { get; set; }
		public int ResourceRedirectPingPongUrlsFixed { get; set; }
		public int InternalRedirectPingPongUrlsNew { get; set; }
		public int InternalRedirectPingPongUrlsMissing { get; set; }
		public int InternalRedirectPingPongUrlsNotFixed { get; set; }
		public int InternalRedirectPingPongUrlsFixed { get; set; }

		/// <summary>
		/// The stem is spelled Mistmatch and must be used as spelled by any name-based access. It
		/// and the case-normalisation and no-content stems use the four-counter shape.
		/// </summary>
		public int RedirectTrailingSlashMistmatchNew { get; set; }
		public int RedirectTrailingSlashMistmatchMissing { get; set; }
		public int RedirectTrailingSlashMistmatchNotFixed { get; set; }
		public int RedirectTrailingSlashMistmatchFixed { get; set; }
		public int RedirectCaseNormalisationNew { get; set; }
		public int RedirectCaseNormalisationMissing { get; set; }
		public int RedirectCaseNormalisationNotFixed { get; set; }
		public int RedirectCaseNormalisationFixed { get; set; }
		public int NoContentUrlsNew { get; set; }
		public int NoContentUrlsMissing { get; set; }
		public int NoContentUrlsNotFixed { get; set; }
		public int NoContentUrlsFixed { get; set; }

		/// <summary>
		/// Start of title, heading and meta-description stems, in the four-counter shape. Counters
		/// named TooLong and TooShort hold only counts; no length limit is stored in this class.
		/// </summary>
		public int Header1MissingNew { get; set; }
		public int Header1MissingMissing { get; set; }
		public int Header1MissingNotFixed { get; set; }
		public int Header1MissingFixed { get; set; }
		public int Header1EmptyNew { get; set; }
		public int Header1EmptyMissing { get; set; }
		public int Header1EmptyNotFixed { get; set; }
		public int Header1EmptyFixed { get; set; }
		public int MetaDescriptionMissingNew { get; set; }
		public int MetaDescriptionMissingMissing { get; set; }
		public int MetaDescriptionMissingNotFixed { get; set; }
		public int MetaDescriptionMissingFixed { get; set; }
		public int MetaDescriptionEmptyNew { get; set; }
		public int MetaDescriptionEmptyMissing { get; set; }
		public int MetaDescriptionEmptyNotFixed { get; set; }
		public int MetaDescriptionEmptyFixed { get; set; }
		public int MetaDescriptionTooLongNew { get; set; }
		public int MetaDescriptionTooLongMissing { get; set; }
		public int MetaDescriptionTooLongNotFixed { get; set; }
		public int MetaDescriptionTooLongFixed { get; set; }
		public int MetaDescriptionTooShortNew { get; set; }
		public int MetaDescriptionTooShortMissing { get; set; }
		public int MetaDescriptionTooShortNotFixed { get; set; }
		public int MetaDescriptionTooShortFixed { get; set; }
		public int Header1FoundMoreThanOnceNew { get; set; }
		public int Header1FoundMoreThanOnceMissing { get; set; }
		public int Header1FoundMoreThanOnceNotFixed { get; set; }
		public int Header1FoundMoreThanOnceFixed { get; set; }
		public int MetaDescriptionFoundMoreThanOnceNew { get; set; }
		public int MetaDescriptionFoundMoreThanOnceMissing { get; set; }
		public int MetaDescriptionFoundMoreThanOnceNotFixed { get; set; }
		public int MetaDescriptionFoundMoreThanOnceFixed { get; set; }
		public int TitleFoundMoreThanOnceNew { get; set; }
		public int TitleFoundMoreThanOnceMissing { get; set; }
		public int TitleFoundMoreThanOnceNotFixed { get; set; }
		public int TitleFoundMoreThanOnceFixed { get; set; }
		public int Header1TooLongNew { get; set; }
		public int Header1TooLongMissing { get; set; }
		public int Header1TooLongNotFixed { get; set; }
		public int Header1TooLongFixed { get; set; }
		public int Header1TooShortNew { get; set; }
		public int Header1TooShortMissing { get; set; }
		public int Header1TooShortNotFixed { get; set; }
		public int Header1TooShortFixed { get; set; }
		/// <summary>
		/// Title and meta-description stems continue in the four-counter shape, kept apart from the
		/// UrlsWithDuplicate stems below.
		/// </summary>
		public int TitleMetaDescriptionDuplicatedNew { get; set; }
		public int TitleMetaDescriptionDuplicatedMissing { get; set; }
		public int TitleMetaDescriptionDuplicatedNotFixed { get; set; }
		public int TitleMetaDescriptionDuplicatedFixed { get; set; }
		public int TitleMissingNew { get; set; }
		public int TitleMissingMissing { get; set; }
		public int TitleMissingNotFixed { get; set; }
		public int TitleMissingFixed { get; set; }
		public int TitleEmptyNew { get; set; }
		public int TitleEmptyMissing { get; set; }
		public int TitleEmptyNotFixed { get; set; }
		public int TitleEmptyFixed { get; set; }
		public int TitleTooLongNew { get; set; }
		public int TitleTooLongMissing { get; set; }
		public int TitleTooLongNotFixed { get; set; }
		public int TitleTooLongFixed { get; set; }
		public int TitleTooShortNew { get; set; }
		public int TitleTooShortMissing { get; set; }
		public int TitleTooShortNotFixed { get; set; }
		public int TitleTooShortFixed { get; set; }
		/// <summary>
		/// The WordCount triples are declared in the order 250, 25, 500, 50, 100, 900Plus, with 900
		/// and None further down. The numerals are only part of the names, and no numeric value is
		/// stored alongside them.
		/// </summary>
		public int WordCount250New { get; set; }
		public int WordCount250Missing { get; set; }
		public int WordCount250Common { get; set; }
		public int WordCount25New { get; set; }
		public int WordCount25Missing { get; set; }
		public int WordCount25Common { get; set; }
		public int WordCount500New { get; set; }
		public int WordCount500Missing { get; set; }
		public int WordCount500Common { get; set; }
		public int WordCount50New { get; set; }
		public int WordCount50Missing { get; set; }
		public int WordCount50Common { get; set; }
		public int WordCount100New { get; set; }
		public int WordCount100Missing { get; set; }
		public int WordCount100Common { get; set; }
		public int WordCount900PlusNew { get; set; }
		public int WordCount900PlusMissing { get; set; }
		public int WordCount900PlusCommon { get; set; }
		/// <summary>
		/// Two image alt-text stems with separate storage in the four-counter shape. A page counted
		/// in one is not thereby counted in the other.
		/// </summary>
		public int ImagesMissingAltTextNew { get; set; }
		public int ImagesMissingAltTextMissing { get; set; }
		public int ImagesMissingAltTextNotFixed { get; set; }
		public int ImagesMissingAltTextFixed { get; set; }
		public int ImagesWithoutAltTextNew { get; set; }
		public int ImagesWithoutAltTextMissing { get; set; }
		public int ImagesWithoutAltTextNotFixed { get; set; }
		public int ImagesWithoutAltTextFixed { get; set; }
		/// <summary>
		/// HasDuplicateContent is a triple, while the similar UrlsWithDuplicateContent further down
		/// is a four-counter stem. Picking the wrong one by name returns different counters.
		/// </summary>
		public int HasDuplicateContentNew { get; set; }
		public int HasDuplicateContentMissing { get; set; }
		public int HasDuplicateContentCommon { get; set; }
		public int NearDuplicateNew { get; set; }
		public int NearDuplicateMissing { get; set; }
		public int NearDuplicateNotFixed { get; set; }
		public int NearDuplicateFixed { get; set; }
		public int UrlsWithDuplicateH1New { get; set; }
		public int UrlsWithDuplicateH1Missing { get; set; }
		public int UrlsWithDuplicateH1NotFixed { get; set; }
		public int UrlsWithDuplicateH1Fixed { get; set; }
		public int UrlsWithDuplicateMetaDescriptionNew { get; set; }
		public int UrlsWithDuplicateMetaDescriptionMissing { get; set; }
		public int UrlsWithDuplicateMetaDescriptionNotFixed { get; set; }
		public int UrlsWithDuplicateMetaDescriptionFixed { get; set; }
		public int UrlsWithDuplicateTitleNew { get; set; }
		public int UrlsWithDuplicateTitleMissing { get; set; }
		public int UrlsWithDuplicateTitleNotFixed { get; set; }
		public int UrlsWithDuplicateTitleFixed { get; set; }
		public int UrlsWithDuplicateTitleAndMetaDescriptionNew { get; set; }
		public int UrlsWithDuplicateTitleAndMetaDescriptionMissing { get; set; }
		public int UrlsWithDuplicateTitleAndMetaDescriptionNotFixed { get; set; }
		public int UrlsWithDuplicateTitleAndMetaDescriptionFixed { get; set; }
		/// <summary>
		/// Four-counter stems for duplicate URL forms and content, stored independently of the
		/// duplicate title and description stems just above.
		/// </summary>
		public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderNew { get; set; }
		public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderMissing { get; set; }
		public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderNotFixed { get; set; }
		public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderFixed { get; set; }
		public int UrlsWithDuplicateContentNew { get; set; }
		public int UrlsWithDuplicateContentMissing { get; set; }
		public int UrlsWithDuplicateContentNotFixed { get; set; }
		public int UrlsWithDuplicateContentFixed { get; set; }
		/// <summary>
		/// Triples for spelling, the remaining word counts, text data, readability and on-page
		/// text, all in the New, Missing, Common shape.
		/// </summary>
		public int SpellingErrorsNew { get; set; }
		public int SpellingErrorsMissing { get; set; }
		public int SpellingErrorsCommon { get; set; }
		public int WordCount900New { get; set; }
		public int WordCount900Missing { get; set; }
		public int WordCount900Common { get; set; }
		public int WordCountNoneNew { get; set; }
		public int WordCountNoneMissing { get; set; }
		public int WordCountNoneCommon { get; set; }
		public int SeoTextDataNew { get; set; }
		public int SeoTextDataMissing { get; set; }
		public int SeoTextDataCommon { get; set; }
		public int ReadabilityNew { get; set; }
		public int ReadabilityMissing { get; set; }
		public int ReadabilityCommon { get; set; }
		public int OnPageWithTextNew { get; set; }
		public int OnPageWithTextMissing { get; set; }
		public int OnPageWithTextCommon { get; set; }
		/// <summary>
		/// Start of the sitemap stems, in the four-counter shape. Nothing here ties them to the
		/// general status triples near the top of the class.
		/// </summary>
		public int CanonicalizedSitemapUrlsNew { get; set; }
		public int CanonicalizedSitemapUrlsMissing { get; set; }
		public int CanonicalizedSitemapUrlsNotFixed { get; set; }
		public int CanonicalizedSitemapUrlsFixed { get; set; }
		public int DisallowedSitemapUrlsNew { get; set; }
		public int DisallowedSitemapUrlsMissing { get; set; }
		public int DisallowedSitemapUrlsNotFixed { get; set; }
		public int DisallowedSitemapUrlsFixed { get; set; }
		public int ErrorSitemapUrlsNew { get; set; }
		public int ErrorSitemapUrlsMissing { get; set; }
		public int ErrorSitemapUrlsNotFixed { get; set; }
		public int ErrorSitemapUrlsFixed { get; set; }
		public int ForbiddenSitemapUrlsNew { get; set; }
		public int ForbiddenSitemapUrlsMissing { get; set; }
		public int ForbiddenSitemapUrlsNotFixed { get; set; }
		public int ForbiddenSitemapUrlsFixed { get; set; }
		public int NoindexedSitemapUrlsNew { get; set; }
		public int NoindexedSitemapUrlsMissing { get; set; }
		public int NoindexedSitemapUrlsNotFixed { get; set; }
		public int NoindexedSitemapUrlsFixed { get; set; }
		public int NotFoundSitemapUrlsNew { get; set; }
		public int NotFoundSitemapUrlsMissing { get; set; }
		public int NotFoundSitemapUrlsNotFixed { get; set; }
		public int NotFoundSitemapUrlsFixed { get; set; }
		public int RedirectedSitemapUrlsNew { get; set; }
		public int RedirectedSitemapUrlsMissing { get; set; }
		public int RedirectedSitemapUrlsNotFixed { get; set; }
		public int RedirectedSitemapUrlsFixed { get; set; }
		public int TimeoutSitemapUrlsNew { get; set; }
		public int TimeoutSitemapUrlsMissing { get; set; }
		public int TimeoutSitemapUrlsNotFixed { get; set; }
		public int TimeoutSitemapUrlsFixed { get; set; }
		public int UrlsInMultipleSitemapsNew { get; set; }
		public int UrlsInMultipleSitemapsMissing { get; set; }
		public int UrlsInMultipleSitemapsNotFixed { get; set; }
		public int UrlsInMultipleSitemapsFixed { get; set; }
		/// <summary>
		/// Render-status triples. The meta-description one is named RenderedStatus, not
		/// RenderStatus, and name-based access must follow that.
		/// </summary>
		public int MetaRobotsRenderStatusUrlsNew { get; set; }
		public int MetaRobotsRenderStatusUrlsMissing { get; set; }
		public int MetaRobotsRenderStatusUrlsCommon { get; set; }

		public int CanonicalRenderStatusUrlsNew { get; set; }
		public int CanonicalRenderStatusUrlsMissing { get; set; }
		public int CanonicalRenderStatusUrlsCommon { get; set; }

		public int TitleRenderStatusUrlsNew { get; set; }
		public int TitleRenderStatusUrlsMissing { get; set; }
		public int TitleRenderStatusUrlsCommon { get; set; }

		public int MetaDescriptionRenderedStatusUrlsNew { get; set; }
		public int MetaDescriptionRenderedStatusUrlsMissing { get; set; }
		public int MetaDescriptionRenderedStatusUrlsCommon { get; set; }

		/// <summary>
		/// SecurityUrls opens a block of security stems. This first one is a triple.
		/// </summary>
		public int SecurityUrlsNew { get; set; }
		public int SecurityUrlsMissing { get; set; }
		public int SecurityUrlsCommon { get; set; }

		public int HttpsUrlLinkingToHttpUrlNew { get; set; }
		public int HttpsUrlLinkingToHttpUrlMissing { get; set; }
		public int HttpsUrlLinkingToHttpUrlNotFixed { get; set; }
		public int HttpsUrlLinkingToHttpUrlFixed { get; set; }

		/// <summary>
		/// HttpUrls is a four-counter stem, while HttpUrlsFilter just below is a triple with its
		/// own storage. Reading HttpUrlsCommon by name finds nothing, because that Common member
		/// belongs only to HttpUrlsFilter.
		/// </summary>
		public int HttpUrlsNew { get; set; }
		public int HttpUrlsMissing { get; set; }
		public int HttpUrlsNotFixed { get; set; }
		public int HttpUrlsFixed { get; set; }

		public int HttpUrlsFilterNew { get; set; }
		public int HttpUrlsFilterMissing { get; set; }
		public int HttpUrlsFilterCommon { get; set; }

		/// <summary>
		/// Security stems in the four-counter shape, running through the header and integrity
		/// checks.
		/// </summary>
		public int ContainsPasswordFieldOnHttpNew { get; set; }
		public int ContainsPasswordFieldOnHttpMissing { get; set; }
		public int ContainsPasswordFieldOnHttpNotFixed { get; set; }
		public int ContainsPasswordFieldOnHttpFixed { get; set; }

		public int LoadsUnsecureResourcesNew { get; set; }
		public int LoadsUnsecureResourcesMissing { get; set; }
		public int LoadsUnsecureResourcesNotFixed { get; set; }
		public int LoadsUnsecureResourcesFixed { get; set; }

		public int ContainsFormHttpsToHttpNew { get; set; }
		public int ContainsFormHttpsToHttpMissing { get; set; }
		public int ContainsFormHttpsToHttpNotFixed { get; set; }
		public int ContainsFormHttpsToHttpFixed { get; set; }

		public int MissingContentSecurityPolicyNew { get; set; }
		public int MissingContentSecurityPolicyMissing { get; set; }
		public int MissingContentSecurityPolicyNotFixed { get; set; }
		public int MissingContentSecurityPolicyFixed { get; set; }

		public int HasProtocolRelativeResourcesNew { get; set; }
		public int HasProtocolRelativeResourcesMissing { get; set; }
		public int HasProtocolRelativeResourcesNotFixed { get; set; }
		public int HasProtocolRelativeResourcesFixed { get; set; }

		public int HasVulnerableLinksNew { get; set; }
		public int HasVulnerableLinksMissing { get; set; }
		public int HasVulnerableLinksNotFixed { get; set; }
		public int HasVulnerableLinksFixed { get; set; }

		public int MissingStrictTransportSecurityNew { get; set; }
		public int MissingStrictTransportSecurityMissing { get; set; }
		public int MissingStrictTransportSecurityNotFixed { get; set; }
		public int MissingStrictTransportSecurityFixed { get; set; }

		public int MissingReferrerPolicyNew { get; set; }
		public int MissingReferrerPolicyMissing { get; set; }
		public int MissingReferrerPolicyNotFixed { get; set; }
		public int MissingReferrerPolicyFixed { get; set; }

		public int MissingXContentTypeOptionsNew { get; set; }
		public int MissingXContentTypeOptionsMissing { get; set; }
		public int MissingXContentTypeOptionsNotFixed { get; set; }
		public int MissingXContentTypeOptionsFixed { get; set; }

		public int MissingXFrameOptionsNew { get; set; }
		public int MissingXFrameOptionsMissing { get; set; }
		public int MissingXFrameOptionsNotFixed { get; set; }
		public int MissingXFrameOptionsFixed { get; set; }

		public int MissingXssProtectionNew { get; set; }
		public int MissingXssProtectionMissing { get; set; }
		public int MissingXssProtectionNotFixed { get; set; }
		public int MissingXssProtectionFixed { get; set; }

		public int HasCdnStylesheetsWithoutIntegrityNew { get; set; }
		public int HasCdnStylesheetsWithoutIntegrityMissing { get; set; }
		public int HasCdnStylesheetsWithoutIntegrityNotFixed { get; set; }
		public int HasCdnStylesheetsWithoutIntegrityFixed { get; set; }

		public int HasCdnScriptsWithoutIntegrityNew { get; set; }
		public int HasCdnScriptsWithoutIntegrityMissing { get; set; }
		public int HasCdnScriptsWithoutIntegrityNotFixed { get; set; }
		public int HasCdnScriptsWithoutIntegrityFixed { get; set; }

		public int LeaksServerInformationNew { get; set; }
		public int LeaksServerInformationMissing { get; set; }
		public int LeaksServerInformationNotFixed { get; set; }
		public int LeaksServerInformationFixed { get; set; }

		/// <summary>
		/// SecurityOverview is a triple that closes the security block. It does not total the
		/// security counters above it.
		/// </summary>
		public int SecurityOverviewNew { get; set; }
		public int SecurityOverviewMissing { get; set; }
		public int SecurityOverviewCommon { get; set; }

		/// <summary>
		/// Start of performance stems, all in the four-counter shape.
		/// </summary>
		public int EnsureTextRemainsVisibleDuringWebFontLoadNew { get; set; }
		public int EnsureTextRemainsVisibleDuringWebFontLoadMissing { get; set; }
		public int EnsureTextRemainsVisibleDuringWebFontLoadNotFixed { get; set; }
		public int EnsureTextRemainsVisibleDuringWebFontLoadFixed { get; set; }

		public int ServeStaticAssetsWithAnEfficientCachePolicyNew { get; set; }
		public int ServeStaticAssetsWithAnEfficientCachePolicyMissing { get; set; }
		public int ServeStaticAssetsWithAnEfficientCachePolicyNotFixed { get; set; }
		public int ServeStaticAssetsWithAnEfficientCachePolicyFixed { get; set; }

		public int MinifyCssNew { get; set; }
		public int MinifyCssMissing { get; set; }
		public int MinifyCssNotFixed { get; set; }
		public int MinifyCssFixed { get; set; }

		public int MinifyJavaScriptNew { get; set; }
		public int MinifyJavaScriptMissing { get; set; }
		public int MinifyJavaScriptNotFixed { get; set; }
		public int MinifyJavaScriptFixed { get; set; }

		public int EliminateRenderBlockingResourcesNew { get; set; }
		public int EliminateRenderBlockingResourcesMissing { get; set; }
		public int EliminateRenderBlockingResourcesNotFixed { get; set; }
		public int EliminateRenderBlockingResourcesFixed { get; set; }

		public int AvoidEnormousNetworkPayloadsNew { get; set; }
		public int AvoidEnormousNetworkPayloadsMissing { get; set; }
		public int AvoidEnormousNetworkPayloadsNotFixed { get; set; }
		public int AvoidEnormousNetworkPayloadsFixed { get; set; }

		public int UseHTTP2ForItsOwnResourcesNew { get; set; }
		public int UseHTTP2ForItsOwnResourcesMissing { get; set; }
		public int UseHTTP2ForItsOwnResourcesNotFixed { get; set; }
		public int UseHTTP2ForItsOwnResourcesFixed { get; set; }

		public int SlowServerResponseTimeNew { get; set; }
		public int SlowServerResponseTimeMissing { get; set; }
		public int SlowServerResponseTimeNotFixed { get; set; }
		public int SlowServerResponseTimeFixed { get; set; }

		public int EnableTextCompressionNew { get; set; }
		public int EnableTextCompressionMissing { get; set; }
		public int EnableTextCompressionNotFixed { get; set; }
		public int EnableTextCompressionFixed { get; set; }

		public int EfficientlyEncodeImagesNew { get; set; }
		public int EfficientlyEncodeImagesMissing { get; set; }
		public int EfficientlyEncodeImagesNotFixed { get; set; }
		public int EfficientlyEncodeImagesFixed { get; set; }

		public int ImagesWithoutDimensionsNew { get; set; }
		public int ImagesWithoutDimensionsMissing { get; set; }
		public int ImagesWithoutDimensionsNotFixed { get; set; }
		public int ImagesWithoutDimensionsFixed { get; set; }

		public int ProperlySizeImagesNew { get; set; }
		public int ProperlySizeImagesMissing { get; set; }
		public int ProperlySizeImagesNotFixed { get; set; }
		public int ProperlySizeImagesFixed { get; set; }

		public int DeferOffscreenImagesNew { get; set; }
		public int DeferOffscreenImagesMissing { get; set; }
		public int DeferOffscreenImagesNotFixed { get; set; }
		public int DeferOffscreenImagesFixed { get; set; }

		public int ServeImagesInNextGenFormatsNew { get; set; }
		public int ServeImagesInNextGenFormatsMissing { get; set; }
		public int ServeImagesInNextGenFormatsNotFixed { get; set; }
		public int ServeImagesInNextGenFormatsFixed { get; set; }

		public int UseVideoFormatsForAnimatedContentNew { get; set; }
		public int UseVideoFormatsForAnimatedContentMissing { get; set; }
		public int UseVideoFormatsForAnimatedContentNotFixed { get; set; }
		public int UseVideoFormatsForAnimatedContentFixed { get; set; }

		/// <summary>
		/// Three DOM stems in the four-counter shape. Their names mention maximums, but no maximum
		/// is stored in this class.
		/// </summary>
		public int DomExceedsMaximumNodeDepthNew { get; set; }
		public int DomExceedsMaximumNodeDepthMissing { get; set; }
		public int DomExceedsMaximumNodeDepthNotFixed { get; set; }
		public int DomExceedsMaximumNodeDepthFixed { get; set; }

		public int DomExceedsMaximumNodeWidthNew { get; set; }
		public int DomExceedsMaximumNodeWidthMissing { get; set; }
		public int DomExceedsMaximumNodeWidthNotFixed { get; set; }
		public int DomExceedsMaximumNodeWidthFixed { get; set; }

		public int DomExceedsMaximumTotalNodesNew { get; set; }
		public int DomExceedsMaximumTotalNodesMissing { get; set; }
		public int DomExceedsMaximumTotalNodesNotFixed { get; set; }
		public int DomExceedsMaximumTotalNodesFixed { get; set; }

		/// <summary>
		/// Unused CSS and JavaScript stems close the performance block.
		/// </summary>
		public int UnusedCSSNew { get; set; }
		public int UnusedCSSMissing { get; set; }
		public int UnusedCSSNotFixed { get; set; }
		public int UnusedCSSFixed { get; set; }

		public int UnusedJavaScriptNew { get; set; }
		public int UnusedJavaScriptMissing { get; set; }
		public int UnusedJavaScriptNotFixed { get; set; }
		public int UnusedJavaScriptFixed { get; set; }

		/// <summary>
		/// MobileFriendlyUrls is a triple. The viewport, font, tap-target and plugin stems that
		/// follow use the four-counter shape.
		/// </summary>
		public int MobileFriendlyUrlsNew { get; set; }
		public int MobileFriendlyUrlsMissing { get; set; }
		public int MobileFriendlyUrlsCommon { get; set; }

		public int MultipleViewportsNew { get; set; }
		public int MultipleViewportsMissing { get; set; }
		public int MultipleViewportsNotFixed { get; set; }
		public int MultipleViewportsFixed { get; set; }

		public int MissingViewportNew { get; set; }
		public int MissingViewportMissing { get; set; }
		public int MissingViewportNotFixed { get; set; }
		public int MissingViewportFixed { get; set; }

		/// <summary>
		/// Viewport property stems in the four-counter shape. Missing appears both inside stem
		/// names and as a suffix, giving names such as HasViewportWidthMissingMissing that must be
		/// used exactly as declared.
		/// </summary>
		public int HasViewportWidthMissingNew { get; set; }
		public int HasViewportWidthMissingMissing { get; set; }
		public int HasViewportWidthMissingNotFixed { get; set; }
		public int HasViewportWidthMissingFixed { get; set; }

		public int HasViewportWidthErrorSetNew { get; set; }
		public int HasViewportWidthErrorSetMissing { get; set; }
		public int HasViewportWidthErrorSetNotFixed { get; set; }
		public int HasViewportWidthErrorSetFixed { get; set; }

		public int HasViewportInitialScaleMissingNew { get; set; }
		public int HasViewportInitialScaleMissingMissing { get; set; }
		public int HasViewportInitialScaleMissingNotFixed { get; set; }
		public int HasViewportInitialScaleMissingFixed { get; set; }

		public int HasViewportInitialScaleSetNew { get; set; }
		public int HasViewportInitialScaleSetMissing { get; set; }
		public int HasViewportInitialScaleSetNotFixed { get; set; }
		public int HasViewportInitialScaleSetFixed { get; set; }

		public int HasViewportUserScalableSetNew { get; set; }
		public int HasViewportUserScalableSetMissing { get; set; }
		public int HasViewportUserScalableSetNotFixed { get; set; }
		public int HasViewportUserScalableSetFixed { get; set; }

		public int HasViewportMaximumScaleSetNew { get; set; }
		public int HasViewportMaximumScaleSetMissing { get; set; }
		public int HasViewportMaximumScaleSetNotFixed { get; set; }
		public int HasViewportMaximumScaleSetFixed { get; set; }

		public int HasViewportMinimumScaleSetNew { get; set; }
		public int HasViewportMinimumScaleSetMissing { get; set; }
		public int HasViewportMinimumScaleSetNotFixed { get; set; }
		public int HasViewportMinimumScaleSetFixed { get; set; }

		public int FontSizeTooSmallNew { get; set; }
		public int FontSizeTooSmallMissing { get; set; }
		public int FontSizeTooSmallNotFixed { get; set; }
		public int FontSizeTooSmallFixed { get; set; }

		public int ContentDoesNotScaleToDeviceNew { get; set; }
		public int ContentDoesNotScaleToDeviceMissing { get; set; }
		public int ContentDoesNotScaleToDeviceNotFixed { get; set; }
		public int ContentDoesNotScaleToDeviceFixed { get; set; }

		public int TapTargetsTooSmallNew { get; set; }
		public int TapTargetsTooSmallMissing { get; set; }
		public int TapTargetsTooSmallNotFixed { get; set; }
		public int TapTargetsTooSmallFixed { get; set; }

		public int RendersImageMapsNew { get; set; }
		public int RendersImageMapsMissing { get; set; }
		public int RendersImageMapsNotFixed { get; set; }
		public int RendersImageMapsFixed { get; set; }

		public int UnsupportedBrowserPluginsNew { get; set; }
		public int UnsupportedBrowserPluginsMissing { get; set; }
		public int UnsupportedBrowserPluginsNotFixed { get; set; }
		public int UnsupportedBrowserPluginsFixed { get; set; }

		/// <summary>
		/// Two triples that are not tied to the compatibility-mode and content stems following
		/// them.
		/// </summary>
		public int ApplicationUrlsNew { get; set; }
		public int ApplicationUrlsMissing { get; set; }
		public int ApplicationUrlsCommon { get; set; }

		public int CookieUrlsNew { get; set; }
		public int CookieUrlsMissing { get; set; }
		public int CookieUrlsCommon { get; set; }

		/// <summary>
		/// Compatibility-mode and HTML-content stems in the four-counter shape.
		/// </summary>
		public int DocumentCompatibilityModeNotSetNew { get; set; }
		public int DocumentCompatibilityModeNotSetMissing { get; set; }
		public int DocumentCompatibilityModeNotSetNotFixed { get; set; }
		public int DocumentCompatibilityModeNotSetFixed { get; set; }

		public int DocumentCompatibilityModeInHeadAndHeadersDifferNew { get; set; }
		public int DocumentCompatibilityModeInHeadAndHeadersDifferMissing { get; set; }
		public int DocumentCompatibilityModeInHeadAndHeadersDifferNotFixed { get; set; }
		public int DocumentCompatibilityModeInHeadAndHeadersDifferFixed { get; set; }

		public int DocumentCompatibilityModeMetaPositionInvalidNew { get; set; }
		public int DocumentCompatibilityModeMetaPositionInvalidMissing { get; set; }
		public int DocumentCompatibilityModeMetaPositionInvalidNotFixed { get; set; }
		public int DocumentCompatibilityModeMetaPositionInvalidFixed { get; set; }

		public int HtmlResponseDoesNotContainContentNew { get; set; }
		public int HtmlResponseDoesNotContainContentMissing { get; set; }
		public int HtmlResponseDoesNotContainContentNotFixed { get; set; }
		public int HtmlResponseDoesNotContainContentFixed { get; set; }

		public int MissingNoscriptNew { get; set; }
		public int MissingNoscriptMissing { get; set; }
		public int MissingNoscriptNotFixed { get; set; }
		public int MissingNoscriptFixed { get; set; }

		/// <summary>
		/// Script and markup-validity stems in the four-counter shape, ending with the two
		/// attribute stems.
		/// </summary>
		public int HasConsoleMessagesNew { get; set; }
		public int HasConsoleMessagesMissing { get; set; }
		public int HasConsoleMessagesNotFixed { get; set; }
		public int HasConsoleMessagesFixed { get; set; }
		public int HasJavaScriptErrorsNew { get; set; }
		public int HasJavaScriptErrorsMissing { get; set; }
		public int HasJavaScriptErrorsNotFixed { get; set; }
		public int HasJavaScriptErrorsFixed { get; set; }
		public int DuplicateHtmlIdsNew { get; set; }
		public int DuplicateHtmlIdsMissing { get; set; }
		public int DuplicateHtmlIdsNotFixed { get; set; }
		public int DuplicateHtmlIdsFixed { get; set; }
		public int SpecialCharacterNotEscapedNew { get; set; }
		public int SpecialCharacterNotEscapedMissing { get; set; }
		public int SpecialCharacterNotEscapedNotFixed { get; set; }
		public int SpecialCharacterNotEscapedFixed { get; set; }
		public int TagPairMissingNew { get; set; }
		public int TagPairMissingMissing { get; set; }
		public int TagPairMissingNotFixed { get; set; }
		public int TagPairMissingFixed { get; set; }
		public int DuplicateAttributeNew { get; set; }
		public int DuplicateAttributeMissing { get; set; }
		public int DuplicateAttributeNotFixed { get; set; }
		public int DuplicateAttributeFixed { get; set; }
		public int AttributeHasUnsafeCharacterNew { get; set; }
		public int AttributeHasUnsafeCharacterMissing { get; set; }
		public int AttributeHasUnsafeCharacterNotFixed { get; set; }
		public int AttributeHasUnsafeCharacterFixed { get; set; }
		public int AttributeHasDoubleQuotesNew { get; set; }
		public int AttributeHasDoubleQuotesMissing { get; set; }
		public int AttributeHasDoubleQuotesNotFixed { get; set; }
		public int AttributeHasDoubleQuotesFixed { get; set; }

		/// <summary>
		/// Structured-data triples. The With and Without pairs are stored independently, so their
		/// sum need not match any other counter; for example, 12 with and 30 without is accepted.
		/// </summary>
		public int UrlsWithStructuredDataNew { get; set; }
		public int UrlsWithStructuredDataMissing { get; set; }
		public int UrlsWithStructuredDataCommon { get; set; }
		public int UrlsWithGoogleSearchFeaturesNew { get; set; }
		public int UrlsWithGoogleSearchFeaturesMissing { get; set; }
		public int UrlsWithGoogleSearchFeaturesCommon { get; set; }
		public int UrlsWithoutGoogleSearchFeaturesNew { get; set; }
		public int UrlsWithoutGoogleSearchFeaturesMissing { get; set; }
		public int UrlsWithoutGoogleSearchFeaturesCommon { get; set; }
		public int UrlsWithSchemaEntitiesNew { get; set; }
		public int UrlsWithSchemaEntitiesMissing { get; set; }
		public int UrlsWithSchemaEntitiesCommon { get; set; }
		public int UrlsWithoutSchemaEntitiesNew { get; set; }
		public int UrlsWithoutSchemaEntitiesMissing { get; set; }
		public int UrlsWithoutSchemaEntitiesCommon { get; set; }
		public int UrlsWithPassedSchemaEntitiesNew { get; set; }
		public int UrlsWithPassedSchemaEntitiesMissing { get; set; }
		public int UrlsWithPassedSchemaEntitiesCommon { get; set; }
		public int UrlsWithFailedSchemaEntitiesNew { get; set; }
		public int UrlsWithFailedSchemaEntitiesMissing { get; set; }
		public int UrlsWithFailedSchemaEntitiesCommon { get; set; }
		public int UrlsWithPassedGoogleSearchFeaturesNew { get; set; }
		public int UrlsWithPassedGoogleSearchFeaturesMissing { get; set; }
		public int UrlsWithPassedGoogleSearchFeaturesCommon { get; set; }
		public int UrlsWithFailedGoogleSearchFeaturesNew { get; set; }
		public int UrlsWithFailedGoogleSearchFeaturesMissing { get; set; }
		public int UrlsWithFailedGoogleSearchFeaturesCommon { get; set; }
		public int UrlsWithoutStructuredDataNew { get; set; }
		public int UrlsWithoutStructuredDataMissing { get; set; }
		public int UrlsWithoutStructuredDataCommon { get; set; }
		/// <summary>
		/// AccessibilityUrls is a triple. From the next line to the end of the accessibility block,
		/// the stems use the four-counter shape.
		/// </summary>
		public int AccessibilityUrlsNew { get; set; }
		public int AccessibilityUrlsMissing { get; set; }
		public int AccessibilityUrlsCommon { get; set; }
		/// <summary>
		/// Start of the per-rule accessibility stems. Each stem is four more independent ints, and
		/// there is no collection form to loop over.
		/// </summary>
		public int AccessibilityAreaAltNew { get; set; }
		public int AccessibilityAreaAltMissing { get; set; }
		public int AccessibilityAreaAltNotFixed { get; set; }
		public int AccessibilityAreaAltFixed { get; set; }
		public int AccessibilityAriaAllowedAttrNew { get; set; }
		public int AccessibilityAriaAllowedAttrMissing { get; set; }
		public int AccessibilityAriaAllowedAttrNotFixed { get; set; }
		public int AccessibilityAriaAllowedAttrFixed { get; set; }
		public int AccessibilityAriaCommandNameNew { get; set; }
		public int AccessibilityAriaCommandNameMissing { get; set; }
		public int AccessibilityAriaCommandNameNotFixed { get; set; }
		public int AccessibilityAriaCommandNameFixed { get; set; }
		public int AccessibilityAriaHiddenBodyNew { get; set; }
		public int AccessibilityAriaHiddenBodyMissing { get; set; }
		public int AccessibilityAriaHiddenBodyNotFixed { get; set; }
		public int AccessibilityAriaHiddenBodyFixed { get; set; }
		public int AccessibilityAriaHiddenFocusNew { get; set; }
		public int AccessibilityAriaHiddenFocusMissing { get; set; }
		public int AccessibilityAriaHiddenFocusNotFixed { get; set; }
		public int AccessibilityAriaHiddenFocusFixed { get; set; }
		public int AccessibilityAriaInputFieldNameNew { get; set; }
		public int AccessibilityAriaInputFieldNameMissing { get; set; }
		public int AccessibilityAriaInputFieldNameNotFixed { get; set; }
		public int AccessibilityAriaInputFieldNameFixed { get; set; }
		public int AccessibilityAriaMeterNameNew { get; set; }
		public int AccessibilityAriaMeterNameMissing { get; set; }
		public int AccessibilityAriaMeterNameNotFixed { get; set; }
		public int AccessibilityAriaMeterNameFixed { get; set; }
		public int AccessibilityAriaProgressbarNameNew { get; set; }
		public int AccessibilityAriaProgressbarNameMissing { get; set; }
		public int AccessibilityAriaProgressbarNameNotFixed { get; set; }
		public int AccessibilityAriaProgressbarNameFixed { get; set; }
		public int AccessibilityAriaRequiredAttrNew { get; set; }
		public int AccessibilityAriaRequiredAttrMissing { get; set; }
		public int AccessibilityAriaRequiredAttrNotFixed { get; set; }
		public int AccessibilityAriaRequiredAttrFixed { get; set; }
		public int AccessibilityAriaRequiredChildrenNew { get; set; }
		public int AccessibilityAriaRequiredChildrenMissing { get; set; }
		public int AccessibilityAriaRequiredChildrenNotFixed { get; set; }
		public int AccessibilityAriaRequiredChildrenFixed { get; set; }
		public int AccessibilityAriaRequiredParentNew { get; set; }
		public int AccessibilityAriaRequiredParentMissing { get; set; }
		public int AccessibilityAriaRequiredParentNotFixed { get; set; }
		public int AccessibilityAriaRequiredParentFixed { get; set; }
		public int AccessibilityAriaRoledescriptionNew { get; set; }
		public int AccessibilityAriaRoledescriptionMissing { get; set; }
		public int AccessibilityAriaRoledescriptionNotFixed { get; set; }
		public int AccessibilityAriaRoledescriptionFixed { get; set; }
		public int AccessibilityAriaRolesNew { get; set; }
		public int AccessibilityAriaRolesMissing { get; set; }
		public int AccessibilityAriaRolesNotFixed { get; set; }
		public int AccessibilityAriaRolesFixed { get; set; }
		public int AccessibilityAriaToggleFieldNameNew { get; set; }
		public int AccessibilityAriaToggleFieldNameMissing { get; set; }
		public int AccessibilityAriaToggleFieldNameNotFixed { get; set; }
		public int AccessibilityAriaToggleFieldNameFixed { get; set; }
		public int AccessibilityAriaTooltipNameNew { get; set; }
		public int AccessibilityAriaTooltipNameMissing { get; set; }
		public int AccessibilityAriaTooltipNameNotFixed { get; set; }
		public int AccessibilityAriaTooltipNameFixed { get; set; }
		public int AccessibilityAriaValidAttrValueNew { get; set; }
		public int AccessibilityAriaValidAttrValueMissing { get; set; }
		public int AccessibilityAriaValidAttrValueNotFixed { get; set; }
		public int AccessibilityAriaValidAttrValueFixed { get; set; }
		public int AccessibilityAriaValidAttrNew { get; set; }
		public int AccessibilityAriaValidAttrMissing { get; set; }
		public int AccessibilityAriaValidAttrNotFixed { get; set; }
		public int AccessibilityAriaValidAttrFixed { get; set; }
		public int AccessibilityAudioCaptionNew { get; set; }
		public int AccessibilityAudioCaptionMissing { get; set; }
		public int AccessibilityAudioCaptionNotFixed { get; set; }
		public int AccessibilityAudioCaptionFixed { get; set; }
		public int AccessibilityBlinkNew { get; set; }
		public int AccessibilityBlinkMissing { get; set; }
		public int AccessibilityBlinkNotFixed { get; set; }
		public int AccessibilityBlinkFixed { get; set; }
		public int AccessibilityButtonNameNew { get; set; }
		public int AccessibilityButtonNameMissing { get; set; }
		public int AccessibilityButtonNameNotFixed { get; set; }
		public int AccessibilityButtonNameFixed { get; set; }
		public int AccessibilityBypassNew { get; set; }
		public int AccessibilityBypassMissing { get; set; }
		public int AccessibilityBypassNotFixed { get; set; }
		public int AccessibilityBypassFixed { get; set; }
		public int AccessibilityColorContrastNew { get; set; }
		public int AccessibilityColorContrastMissing { get; set; }
		public int AccessibilityColorContrastNotFixed { get; set; }
		public int AccessibilityColorContrastFixed { get; set; }
		public int AccessibilityDefinitionListNew { get; set; }
		public int AccessibilityDefinitionListMissing { get; set; }
		public int AccessibilityDefinitionListNotFixed { get; set; }
		public int AccessibilityDefinitionListFixed { get; set; }
		public int AccessibilityDlitemNew { get; set; }
		public int AccessibilityDlitemMissing { get; set; }
		public int AccessibilityDlitemNotFixed { get; set; }
		public int AccessibilityDlitemFixed { get; set; }
		public int AccessibilityDocumentTitleNew { get; set; }
		public int AccessibilityDocumentTitleMissing { get; set; }
		public int AccessibilityDocumentTitleNotFixed { get; set; }
		public int AccessibilityDocumentTitleFixed { get; set; }
		public int AccessibilityDuplicateIdActiveNew { get; set; }
		public int AccessibilityDuplicateIdActiveMissing { get; set; }
		public int AccessibilityDuplicateIdActiveNotFixed { get; set; }
		public int AccessibilityDuplicateIdActiveFixed { get; set; }
		public int AccessibilityDuplicateIdAriaNew { get; set; }
		public int AccessibilityDuplicateIdAriaMissing { get; set; }
		public int AccessibilityDuplicateIdAriaNotFixed { get; set; }
		public int AccessibilityDuplicateIdAriaFixed { get; set; }
		/// <summary>
		/// Three duplicate-id stems: Active, Aria and plain. Each stores its own counters, and the
		/// plain one does not total the other two.
		/// </summary>
		public int AccessibilityDuplicateIdNew { get; set; }
		public int AccessibilityDuplicateIdMissing { get; set; }
		public int AccessibilityDuplicateIdNotFixed { get; set; }
		public int AccessibilityDuplicateIdFixed { get; set; }
		public int AccessibilityFormFieldMultipleLabelsNew { get; set; }
		public int AccessibilityFormFieldMultipleLabelsMissing { get; set; }
		public int AccessibilityFormFieldMultipleLabelsNotFixed { get; set; }
		public int AccessibilityFormFieldMultipleLabelsFixed { get; set; }
		public int AccessibilityFrameFocusableContentNew { get; set; }
		public int AccessibilityFrameFocusableContentMissing { get; set; }
		public int AccessibilityFrameFocusableContentNotFixed { get; set; }
		public int AccessibilityFrameFocusableContentFixed { get; set; }
		public int AccessibilityFrameTitleNew { get; set; }
		public int AccessibilityFrameTitleMissing { get; set; }
		public int AccessibilityFrameTitleNotFixed { get; set; }
		public int AccessibilityFrameTitleFixed { get; set; }
		public int AccessibilityHtmlHasLangNew { get; set; }
		public int AccessibilityHtmlHasLangMissing { get; set; }
		public int AccessibilityHtmlHasLangNotFixed { get; set; }
		public int AccessibilityHtmlHasLangFixed { get; set; }
		public int AccessibilityHtmlLangValidNew { get; set; }
		public int AccessibilityHtmlLangValidMissing { get; set; }
		public int AccessibilityHtmlLangValidNotFixed { get; set; }
		public int AccessibilityHtmlLangValidFixed { get; set; }
		public int AccessibilityHtmlXmlLangMismatchNew { get; set; }
		public int AccessibilityHtmlXmlLangMismatchMissing { get; set; }
		public int AccessibilityHtmlXmlLangMismatchNotFixed { get; set; }
		public int AccessibilityHtmlXmlLangMismatchFixed { get; set; }
		public int AccessibilityImageAltNew { get; set; }
		public int AccessibilityImageAltMissing { get; set; }
		public int AccessibilityImageAltNotFixed { get; set; }
		public int AccessibilityImageAltFixed { get; set; }
		public int AccessibilityInputButtonNameNew { get; set; }
		public int AccessibilityInputButtonNameMissing { get; set; }
		public int AccessibilityInputButtonNameNotFixed { get; set; }
		public int AccessibilityInputButtonNameFixed { get; set; }
		public int AccessibilityInputImageAltNew { get; set; }
		public int AccessibilityInputImageAltMissing { get; set; }
		public int AccessibilityInputImageAltNotFixed { get; set; }
		public int AccessibilityInputImageAltFixed { get; set; }
		public int AccessibilityLabelNew { get; set; }
		public int AccessibilityLabelMissing { get; set; }
		public int AccessibilityLabelNotFixed { get; set; }
		public int AccessibilityLabelFixed { get; set; }
		public int AccessibilityLinkNameNew { get; set; }
		public int AccessibilityLinkNameMissing { get; set; }
		public int AccessibilityLinkNameNotFixed { get; set; }
		public int AccessibilityLinkNameFixed { get; set; }
		public int AccessibilityListNew { get; set; }
		public int AccessibilityListMissing { get; set; }
		public int AccessibilityListNotFixed { get; set; }
		public int AccessibilityListFixed { get; set; }
		public int AccessibilityListItemNew { get; set; }
		public int AccessibilityListItemMissing { get; set; }
		public int AccessibilityListItemNotFixed { get; set; }
		public int AccessibilityListItemFixed { get; set; }
		public int AccessibilityMarqueeNew { get; set; }
		public int AccessibilityMarqueeMissing { get; set; }
		public int AccessibilityMarqueeNotFixed { get; set; }
		public int AccessibilityMarqueeFixed { get; set; }
		public int AccessibilityMetaRefreshNew { get; set; }
		public int AccessibilityMetaRefreshMissing { get; set; }
		public int AccessibilityMetaRefreshNotFixed { get; set; }
		public int AccessibilityMetaRefreshFixed { get; set; }
		public int AccessibilityNestedInteractiveNew { get; set; }
		public int AccessibilityNestedInteractiveMissing { get; set; }
		public int AccessibilityNestedInteractiveNotFixed { get; set; }
		public int AccessibilityNestedInteractiveFixed { get; set; }
		public int AccessibilityNoAutoplayAudioNew { get; set; }
		public int AccessibilityNoAutoplayAudioMissing { get; set; }
		public int AccessibilityNoAutoplayAudioNotFixed { get; set; }
		public int AccessibilityNoAutoplayAudioFixed { get; set; }
		public int AccessibilityObjectAltNew { get; set; }
		public int AccessibilityObjectAltMissing { get; set; }
		public int AccessibilityObjectAltNotFixed { get; set; }
		public int AccessibilityObjectAltFixed { get; set; }
		public int AccessibilityRoleImgAltNew { get; set; }
		public int AccessibilityRoleImgAltMissing { get; set; }
		public int AccessibilityRoleImgAltNotFixed { get; set; }
		public int AccessibilityRoleImgAltFixed { get; set; }
		public int AccessibilityScrollableRegionFocusableNew { get; set; }
		public int AccessibilityScrollableRegionFocusableMissing { get; set; }
		public int AccessibilityScrollableRegionFocusableNotFixed { get; set; }
		public int AccessibilityScrollableRegionFocusableFixed { get; set; }
		public int AccessibilitySelectNameNew { get; set; }
		public int AccessibilitySelectNameMissing { get; set; }
		public int AccessibilitySelectNameNotFixed { get; set; }
		public int AccessibilitySelectNameFixed { get; set; }
		public int AccessibilityServerSideImageMapNew { get; set; }
		public int AccessibilityServerSideImageMapMissing { get; set; }
		public int AccessibilityServerSideImageMapNotFixed { get; set; }
		public int AccessibilityServerSideImageMapFixed { get; set; }
		public int AccessibilitySvgImgAltNew { get; set; }
		public int AccessibilitySvgImgAltMissing { get; set; }
		public int AccessibilitySvgImgAltNotFixed { get; set; }
		public int AccessibilitySvgImgAltFixed { get; set; }
		public int AccessibilityTdHeadersAttrNew { get; set; }
		public int AccessibilityTdHeadersAttrMissing { get; set; }
		public int AccessibilityTdHeadersAttrNotFixed { get; set; }
		public int AccessibilityTdHeadersAttrFixed { get; set; }
		public int AccessibilityThHasDataCellsNew { get; set; }
		public int AccessibilityThHasDataCellsMissing { get; set; }
		public int AccessibilityThHasDataCellsNotFixed { get; set; }
		public int AccessibilityThHasDataCellsFixed { get; set; }
		public int AccessibilityValidLangNew { get; set; }
		public int AccessibilityValidLangMissing { get; set; }
		public int AccessibilityValidLangNotFixed { get; set; }
		public int AccessibilityValidLangFixed { get; set; }
		public int AccessibilityVideoCaptionNew { get; set; }
		public int AccessibilityVideoCaptionMissing { get; set; }
		public int AccessibilityVideoCaptionNotFixed { get; set; }
		public int AccessibilityVideoCaptionFixed { get; set; }
		public int AccessibilityAutocompleteValidNew { get; set; }
		public int AccessibilityAutocompleteValidMissing { get; set; }
		public int AccessibilityAutocompleteValidNotFixed { get; set; }
		public int AccessibilityAutocompleteValidFixed { get; set; }
		public int AccessibilityAvoidInlineSpacingNew { get; set; }
		public int AccessibilityAvoidInlineSpacingMissing { get; set; }
		public int AccessibilityAvoidInlineSpacingNotFixed { get; set; }
		public int AccessibilityAvoidInlineSpacingFixed { get; set; }
		public int AccessibilityAccessKeysNew { get; set; }
		public int AccessibilityAccessKeysMissing { get; set; }
		public int AccessibilityAccessKeysNotFixed { get; set; }
		public int AccessibilityAccessKeysFixed { get; set; }
		public int AccessibilityAriaAllowedRoleNew { get; set; }
		public int AccessibilityAriaAllowedRoleMissing { get; set; }
		public int AccessibilityAriaAllowedRoleNotFixed { get; set; }
		public int AccessibilityAriaAllowedRoleFixed { get; set; }
		public int AccessibilityAriaDialogNameNew { get; set; }
		public int AccessibilityAriaDialogNameMissing { get; set; }
		public int AccessibilityAriaDialogNameNotFixed { get; set; }
		public int AccessibilityAriaDialogNameFixed { get; set; }
		public int AccessibilityAriaTextNew { get; set; }
		public int AccessibilityAriaTextMissing { get; set; }
		public int AccessibilityAriaTextNotFixed { get; set; }
		public int AccessibilityAriaTextFixed { get; set; }
		public int AccessibilityAriaTreeitemNameNew { get; set; }
		public int AccessibilityAriaTreeitemNameMissing { get; set; }
		public int AccessibilityAriaTreeitemNameNotFixed { get; set; }
		public int AccessibilityAriaTreeitemNameFixed { get; set; }
		public int AccessibilityEmptyHeadingNew { get; set; }
		public int AccessibilityEmptyHeadingMissing { get; set; }
		public int AccessibilityEmptyHeadingNotFixed { get; set; }
		public int AccessibilityEmptyHeadingFixed { get; set; }
		public int AccessibilityEmptyTableHeaderNew { get; set; }
		public int AccessibilityEmptyTableHeaderMissing { get; set; }
		public int AccessibilityEmptyTableHeaderNotFixed { get; set; }
		public int AccessibilityEmptyTableHeaderFixed { get; set; }
		public int AccessibilityFrameTestedNew { get; set; }
		public int AccessibilityFrameTestedMissing { get; set; }
		public int AccessibilityFrameTestedNotFixed { get; set; }
		public int AccessibilityFrameTestedFixed { get; set; }
		public int AccessibilityFrameTitleUniqueNew { get; set; }
		public int AccessibilityFrameTitleUniqueMissing { get; set; }
		public int AccessibilityFrameTitleUniqueNotFixed { get; set; }
		public int AccessibilityFrameTitleUniqueFixed { get; set; }
		public int AccessibilityHeadingOrderNew { get; set; }
		public int AccessibilityHeadingOrderMissing { get; set; }
		public int AccessibilityHeadingOrderNotFixed { get; set; }
		public int AccessibilityHeadingOrderFixed { get; set; }
		public int AccessibilityImageRedundantAltNew { get; set; }
		public int AccessibilityImageRedundantAltMissing { get; set; }
		public int AccessibilityImageRedundantAltNotFixed { get; set; }
		public int AccessibilityImageRedundantAltFixed { get; set; }
		public int AccessibilityLabelTitleOnlyNew { get; set; }
		public int AccessibilityLabelTitleOnlyMissing { get; set; }
		public int AccessibilityLabelTitleOnlyNotFixed { get; set; }
		public int AccessibilityLabelTitleOnlyFixed { get; set; }
		/// <summary>
		/// Landmark stems in the four-counter shape. Their names differ only in the middle segment,
		/// so string-built lookups must get that segment exact.
		/// </summary>
		public int AccessibilityLandmarkBannerIsTopLevelNew { get; set; }
		public int AccessibilityLandmarkBannerIsTopLevelMissing { get; set; }
		public int AccessibilityLandmarkBannerIsTopLevelNotFixed { get; set; }
		public int AccessibilityLandmarkBannerIsTopLevelFixed { get; set; }
		public int AccessibilityLandmarkComplementaryIsTopLevelNew { get; set; }
		public int AccessibilityLandmarkComplementaryIsTopLevelMissing { get; set; }
		public int AccessibilityLandmarkComplementaryIsTopLevelNotFixed { get; set; }
		public int AccessibilityLandmarkComplementaryIsTopLevelFixed { get; set; }
		public int AccessibilityLandmarkContentinfoIsTopLevelNew { get; set; }
		public int AccessibilityLandmarkContentinfoIsTopLevelMissing { get; set; }
		public int AccessibilityLandmarkContentinfoIsTopLevelNotFixed { get; set; }
		public int AccessibilityLandmarkContentinfoIsTopLevelFixed { get; set; }
		public int AccessibilityLandmarkMainIsTopLevelNew { get; set; }
		public int AccessibilityLandmarkMainIsTopLevelMissing { get; set; }
		public int AccessibilityLandmarkMainIsTopLevelNotFixed { get; set; }
		public int AccessibilityLandmarkMainIsTopLevelFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateBannerNew { get; set; }
		public int AccessibilityLandmarkNoDuplicateBannerMissing { get; set; }
		public int AccessibilityLandmarkNoDuplicateBannerNotFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateBannerFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateContentinfoNew { get; set; }
		public int AccessibilityLandmarkNoDuplicateContentinfoMissing { get; set; }
		public int AccessibilityLandmarkNoDuplicateContentinfoNotFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateContentinfoFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateMainNew { get; set; }
		public int AccessibilityLandmarkNoDuplicateMainMissing { get; set; }
		public int AccessibilityLandmarkNoDuplicateMainNotFixed { get; set; }
		public int AccessibilityLandmarkNoDuplicateMainFixed { get; set; }
		public int AccessibilityLandmarkOneMainNew { get; set; }
		public int AccessibilityLandmarkOneMainMissing { get; set; }
		public int AccessibilityLandmarkOneMainNotFixed { get; set; }
		public int AccessibilityLandmarkOneMainFixed { get; set; }
		public int AccessibilityLandmarkUniqueNew { get; set; }
		public int AccessibilityLandmarkUniqueMissing { get; set; }
		public int AccessibilityLandmarkUniqueNotFixed { get; set; }
		public int AccessibilityLandmarkUniqueFixed { get; set; }
		public int AccessibilityMetaViewportLargeNew { get; set; }
		public int AccessibilityMetaViewportLargeMissing { get; set; }
		public int AccessibilityMetaViewportLargeNotFixed { get; set; }
		public int AccessibilityMetaViewportLargeFixed { get; set; }
		public int AccessibilityMetaViewportNew { get; set; }
		public int AccessibilityMetaViewportMissing { get; set; }
		public int AccessibilityMetaViewportNotFixed { get; set; }
		public int AccessibilityMetaViewportFixed { get; set; }
		public int AccessibilityPageHasHeadingOneNew { get; set; }
		public int AccessibilityPageHasHeadingOneMissing { get; set; }
		public int AccessibilityPageHasHeadingOneNotFixed { get; set; }
		public int AccessibilityPageHasHeadingOneFixed { get; set; }
		public int AccessibilityPresentationRoleConflictNew { get; set; }
		public int AccessibilityPresentationRoleConflictMissing { get; set; }
		public int AccessibilityPresentationRoleConflictNotFixed { get; set; }
		public int AccessibilityPresentationRoleConflictFixed { get; set; }
		public int AccessibilityLandmarkRegionNew { get; set; }
		public int AccessibilityLandmarkRegionMissing { get; set; }
		public int AccessibilityLandmarkRegionNotFixed { get; set; }
		public int AccessibilityLandmarkRegionFixed { get; set; }
		public int AccessibilityScopeAttrValidNew { get; set; }
		public int AccessibilityScopeAttrValidMissing { get; set; }
		public int AccessibilityScopeAttrValidNotFixed { get; set; }
		public int AccessibilityScopeAttrValidFixed { get; set; }
		public int AccessibilitySkipLinkNew { get; set; }
		public int AccessibilitySkipLinkMissing { get; set; }
		public int AccessibilitySkipLinkNotFixed { get; set; }
		public int AccessibilitySkipLinkFixed { get; set; }
		public int AccessibilityTabindexNew { get; set; }
		public int AccessibilityTabindexMissing { get; set; }
		public int AccessibilityTabindexNotFixed { get; set; }
		public int AccessibilityTabindexFixed { get; set; }
		public int AccessibilityTableDuplicateNameNew { get; set; }
		public int AccessibilityTableDuplicateNameMissing { get; set; }
		public int AccessibilityTableDuplicateNameNotFixed { get; set; }
		public int AccessibilityTableDuplicateNameFixed { get; set; }
		/// <summary>
		/// Later accessibility stems in the four-counter shape run through the TdHasHeader stem.
		/// </summary>
		public int AccessibilityColorContrastEnhancedNew { get; set; }
		public int AccessibilityColorContrastEnhancedMissing { get; set; }
		public int AccessibilityColorContrastEnhancedNotFixed { get; set; }
		public int AccessibilityColorContrastEnhancedFixed { get; set; }
		public int AccessibilityIdenticalLinksSamePurposeNew { get; set; }
		public int AccessibilityIdenticalLinksSamePurposeMissing { get; set; }
		public int AccessibilityIdenticalLinksSamePurposeNotFixed { get; set; }
		public int AccessibilityIdenticalLinksSamePurposeFixed { get; set; }
		public int AccessibilityMetaRefreshNoExceptionsNew { get; set; }
		public int AccessibilityMetaRefreshNoExceptionsMissing { get; set; }
		public int AccessibilityMetaRefreshNoExceptionsNotFixed { get; set; }
		public int AccessibilityMetaRefreshNoExceptionsFixed { get; set; }
		public int AccessibilityCssOrientationLockNew { get; set; }
		public int AccessibilityCssOrientationLockMissing { get; set; }
		public int AccessibilityCssOrientationLockNotFixed { get; set; }
		public int AccessibilityCssOrientationLockFixed { get; set; }
		public int AccessibilityFocusOrderSemanticsNew { get; set; }
		public int AccessibilityFocusOrderSemanticsMissing { get; set; }
		public int AccessibilityFocusOrderSemanticsNotFixed { get; set; }
		public int AccessibilityFocusOrderSemanticsFixed { get; set; }
		public int AccessibilityHiddenContentNew { get; set; }
		public int AccessibilityHiddenContentMissing { get; set; }
		public int AccessibilityHiddenContentNotFixed { get; set; }
		public int AccessibilityHiddenContentFixed { get; set; }
		public int AccessibilityLabelContentNameMismatchNew { get; set; }
		public int AccessibilityLabelContentNameMismatchMissing { get; set; }
		public int AccessibilityLabelContentNameMismatchNotFixed { get; set; }
		public int AccessibilityLabelContentNameMismatchFixed { get; set; }
		public int AccessibilityLinkInTextBlockNew { get; set; }
		public int AccessibilityLinkInTextBlockMissing { get; set; }
		public int AccessibilityLinkInTextBlockNotFixed { get; set; }
		public int AccessibilityLinkInTextBlockFixed { get; set; }
		public int AccessibilityPAsHeadingNew { get; set; }
		public int AccessibilityPAsHeadingMissing { get; set; }
		public int AccessibilityPAsHeadingNotFixed { get; set; }
		public int AccessibilityPAsHeadingFixed { get; set; }
		public int AccessibilityTableFakeCaptionNew { get; set; }
		public int AccessibilityTableFakeCaptionMissing { get; set; }
		public int AccessibilityTableFakeCaptionNotFixed { get; set; }
		public int AccessibilityTableFakeCaptionFixed { get; set; }
		public int AccessibilityTdHasHeaderNew { get; set; }
		public int AccessibilityTdHasHeaderMissing { get; set; }
		public int AccessibilityTdHasHeaderNotFixed { get; set; }
		public int AccessibilityTdHasHeaderFixed { get; set; }
		/// <summary>
		/// Start of the Amp-prefixed block, where triples and four-counter stems are interleaved.
		/// </summary>
		public int AmpUrlsFoundInSitemapsNew { get; set; }
		public int AmpUrlsFoundInSitemapsMissing { get; set; }
		public int AmpUrlsFoundInSitemapsCommon { get; set; }
		public int AmpUrlsNew { get; set; }
		public int AmpUrlsMissing { get; set; }
		public int AmpUrlsCommon { get; set; }
		public int InternalAmpUrlsNew { get; set; }
		public int InternalAmpUrlsMissing { get; set; }
		public int InternalAmpUrlsCommon { get; set; }
		public int UrlsWithAmpUrlsNew { get; set; }
		public int UrlsWithAmpUrlsMissing { get; set; }
		public int UrlsWithAmpUrlsCommon { get; set; }
		public int AmpInvalidNew { get; set; }
		public int AmpInvalidMissing { get; set; }
		public int AmpInvalidNotFixed { get; set; }
		public int AmpInvalidFixed { get; set; }
		/// <summary>
		/// Amp canonical stems in the four-counter shape, stored apart from the AmpUrls stems that
		/// follow.
		/// </summary>
		public int AmpCanonicalUrlsCanonicalizedNew { get; set; }
		public int AmpCanonicalUrlsCanonicalizedMissing { get; set; }
		public int AmpCanonicalUrlsCanonicalizedNotFixed { get; set; }
		public int AmpCanonicalUrlsCanonicalizedFixed { get; set; }
		public int AmpCanonicalUrlsDisallowedNew { get; set; }
		public int AmpCanonicalUrlsDisallowedMissing { get; set; }
		public int AmpCanonicalUrlsDisallowedNotFixed { get; set; }
		public int AmpCanonicalUrlsDisallowedFixed { get; set; }
		public int AmpCanonicalUrlsErrorNew { get; set; }
		public int AmpCanonicalUrlsErrorMissing { get; set; }
		public int AmpCanonicalUrlsErrorNotFixed { get; set; }
		public int AmpCanonicalUrlsErrorFixed { get; set; }
		public int AmpCanonicalUrlsForbiddenNew { get; set; }
		public int AmpCanonicalUrlsForbiddenMissing { get; set; }
		public int AmpCanonicalUrlsForbiddenNotFixed { get; set; }
		public int AmpCanonicalUrlsForbiddenFixed { get; set; }
		public int AmpCanonicalUrlsNoindexNew { get; set; }
		public int AmpCanonicalUrlsNoindexMissing { get; set; }
		public int AmpCanonicalUrlsNoindexNotFixed { get; set; }
		public int AmpCanonicalUrlsNoindexFixed { get; set; }
		public int AmpCanonicalUrlsNotFoundNew { get; set; }
		public int AmpCanonicalUrlsNotFoundMissing { get; set; }
		public int AmpCanonicalUrlsNotFoundNotFixed { get; set; }
		public int AmpCanonicalUrlsNotFoundFixed { get; set; }
		public int AmpCanonicalUrlsNotIndexableNew { get; set; }
		public int AmpCanonicalUrlsNotIndexableMissing { get; set; }
		public int AmpCanonicalUrlsNotIndexableNotFixed { get; set; }
		public int AmpCanonicalUrlsNotIndexableFixed { get; set; }
		public int AmpCanonicalUrlsRedirectNew { get; set; }
		public int AmpCanonicalUrlsRedirectMissing { get; set; }
		public int AmpCanonicalUrlsRedirectNotFixed { get; set; }
		public int AmpCanonicalUrlsRedirectFixed { get; set; }
		public int AmpUrlsDisallowedNew { get; set; }
		public int AmpUrlsDisallowedMissing { get; set; }
		public int AmpUrlsDisallowedNotFixed { get; set; }
		public int AmpUrlsDisallowedFixed { get; set; }
		/// <summary>
		/// ExternalAmpUrls is a triple in the middle of four-counter Amp stems.
		/// </summary>
		public int ExternalAmpUrlsNew { get; set; }
		public int ExternalAmpUrlsMissing { get; set; }
		public int ExternalAmpUrlsCommon { get; set; }
		public int AmpUrlsErrorNew { get; set; }
		public int AmpUrlsErrorMissing { get; set; }
		public int AmpUrlsErrorNotFixed { get; set; }
		public int AmpUrlsErrorFixed { get; set; }
		public int AmpUrlsForbiddenNew { get; set; }
		public int AmpUrlsForbiddenMissing { get; set; }
		public int AmpUrlsForbiddenNotFixed { get; set; }
		public int AmpUrlsForbiddenFixed { get; set; }
		public int AmpUrlsMissingCanonicalNew { get; set; }
		public int AmpUrlsMissingCanonicalMissing { get; set; }
		public int AmpUrlsMissingCanonicalNotFixed { get; set; }
		public int AmpUrlsMissingCanonicalFixed { get; set; }
		public int AmpUrlNotAmpHtmlNew { get; set; }
		public int AmpUrlNotAmpHtmlMissing { get; set; }
		public int AmpUrlNotAmpHtmlNotFixed { get; set; }
		public int AmpUrlNotAmpHtmlFixed { get; set; }
		public int AmpUrlsNoindexNew { get; set; }
		public int AmpUrlsNoindexMissing { get; set; }
		public int AmpUrlsNoindexNotFixed { get; set; }
		public int AmpUrlsNoindexFixed { get; set; }
		public int AmpUrlsNotFoundNew { get; set; }
		public int AmpUrlsNotFoundMissing { get; set; }
		public int AmpUrlsNotFoundNotFixed { get; set; }
		public int AmpUrlsNotFoundFixed { get; set; }
		public int AmpUrlsRedirectNew { get; set; }
		public int AmpUrlsRedirectMissing { get; set; }
		public int AmpUrlsRedirectNotFixed { get; set; }
		public int AmpUrlsRedirectFixed { get; set; }
		public int AmpUrlLoopsNew { get; set; }
		public int AmpUrlLoopsMissing { get; set; }
		public int AmpUrlLoopsNotFixed { get; set; }
		public int AmpUrlLoopsFixed { get; set; }
		/// <summary>
		/// Two triples, then a four-counter stem, closing the Amp block.
		/// </summary>
		public int UrlsMissingAmpAlternativeNew { get; set; }
		public int UrlsMissingAmpAlternativeMissing { get; set; }
		public int UrlsMissingAmpAlternativeCommon { get; set; }
		public int SelfReferencingAmpUrlsNew { get; set; }
		public int SelfReferencingAmpUrlsMissing { get; set; }
		public int SelfReferencingAmpUrlsCommon { get; set; }
		public int AmpUrlOnlyFoundInRenderedDomNew { get; set; }
		public int AmpUrlOnlyFoundInRenderedDomMissing { get; set; }
		public int AmpUrlOnlyFoundInRenderedDomNotFixed { get; set; }
		public int AmpUrlOnlyFoundInRenderedDomFixed { get; set; }
		/// <summary>
		/// Start of the hreflang stems, which mix triples and four-counter stems.
		/// </summary>
		public int OutgoingBrokenHreflangUrlsNew { get; set; }
		public int OutgoingBrokenHreflangUrlsMissing { get; set; }
		public int OutgoingBrokenHreflangUrlsNotFixed { get; set; }
		public int OutgoingBrokenHreflangUrlsFixed { get; set; }
		public int HasCanonicalOutgoingHreflangNew { get; set; }
		public int HasCanonicalOutgoingHreflangMissing { get; set; }
		public int HasCanonicalOutgoingHreflangNotFixed { get; set; }
		public int HasCanonicalOutgoingHreflangFixed { get; set; }
		public int CanonicalizedUrlsWithHreflangAnnotationsNew { get; set; }
		public int CanonicalizedUrlsWithHreflangAnnotationsMissing { get; set; }
		public int CanonicalizedUrlsWithHreflangAnnotationsNotFixed { get; set; }
		public int CanonicalizedUrlsWithHreflangAnnotationsFixed { get; set; }
		public int HasDisallowedOutgoingHreflangNew { get; set; }
		public int HasDisallowedOutgoingHreflangMissing { get; set; }
		public int HasDisallowedOutgoingHreflangNotFixed { get; set; }
		public int HasDisallowedOutgoingHreflangFixed { get; set; }
		public int DisallowedUrlsWithHreflangAnnotationsNew { get; set; }
		public int DisallowedUrlsWithHreflangAnnotationsMissing { get; set; }
		public int DisallowedUrlsWithHreflangAnnotationsNotFixed { get; set; }
		public int DisallowedUrlsWithHreflangAnnotationsFixed { get; set; }
		/// <summary>
		/// Triples for external and x-default hreflang counts, set between four-counter stems.
		/// </summary>
		public int ExternalHreflangUrlsNew { get; set; }
		public int ExternalHreflangUrlsMissing { get; set; }
		public int ExternalHreflangUrlsCommon { get; set; }
		public int UrlsXDefaultHreflangAnnotationsNew { get; set; }
		public int UrlsXDefaultHreflangAnnotationsMissing { get; set; }
		public int UrlsXDefaultHreflangAnnotationsCommon { get; set; }
		public int UrlsWithDuplicateIncomingHreflangAnnotationsNew { get; set; }
		public int UrlsWithDuplicateIncomingHreflangAnnotationsMissing { get; set; }
		public int UrlsWithDuplicateIncomingHreflangAnnotationsNotFixed { get; set; }
		public int UrlsWithDuplicateIncomingHreflangAnnotationsFixed { get; set; }
		public int ContainsDuplicateOutgoingHreflangUrlsNew { get; set; }
		public int ContainsDuplicateOutgoingHreflangUrlsMissing { get; set; }
		public int ContainsDuplicateOutgoingHreflangUrlsNotFixed { get; set; }
		public int ContainsDuplicateOutgoingHreflangUrlsFixed { get; set; }
		public int UrlsWithHreflangAnnotationsNew { get; set; }
		public int UrlsWithHreflangAnnotationsMissing { get; set; }
		public int UrlsWithHreflangAnnotationsCommon { get; set; }
		public int UrlHasMultipleSelfReferencesHreflangAnnotationsNew { get; set; }
		public int UrlHasMultipleSelfReferencesHreflangAnnotationsMissing { get; set; }
		public int UrlHasMultipleSelfReferencesHreflangAnnotationsNotFixed { get; set; }
		public int UrlHasMultipleSelfReferencesHreflangAnnotationsFixed { get; set; }
		public int UrlsWithDuplicateOutgoingHreflangAnnotationsNew { get; set; }
		public int UrlsWithDuplicateOutgoingHreflangAnnotationsMissing { get; set; }
		public int UrlsWithDuplicateOutgoingHreflangAnnotationsNotFixed { get; set; }
		public int UrlsWithDuplicateOutgoingHreflangAnnotationsFixed { get; set; }
		public int MixedXDefaultAndHreflangNew { get; set; }
		public int MixedXDefaultAndHreflangMissing { get; set; }
		public int MixedXDefaultAndHreflangNotFixed { get; set; }
		public int MixedXDefaultAndHreflangFixed { get; set; }
		/// <summary>
		/// Three triples split by annotation source: HTTP header, XML sitemap and HTML. They are
		/// stored separately, and none of them is a total.
		/// </summary>
		public int UrlsWithHttpHeaderHreflangAnnotationsNew { get; set; }
		public int UrlsWithHttpHeaderHreflangAnnotationsMissing { get; set; }
		public int UrlsWithHttpHeaderHreflangAnnotationsCommon { get; set; }
		public int UrlsWithHttpXmlSitemapHreflangAnnotationsNew { get; set; }
		public int UrlsWithHttpXmlSitemapHreflangAnnotationsMissing { get; set; }
		public int UrlsWithHttpXmlSitemapHreflangAnnotationsCommon { get; set; }
		public int UrlsWithHtmlHreflangAnnotationsNew { get; set; }
		public int UrlsWithHtmlHreflangAnnotationsMissing { get; set; }
		public int UrlsWithHtmlHreflangAnnotationsCommon { get; set; }
		public int UrlsWithRelativeHreflangUrlsNew { get; set; }
		public int UrlsWithRelativeHreflangUrlsMissing { get; set; }
		public int UrlsWithRelativeHreflangUrlsNotFixed { get; set; }
		public int UrlsWithRelativeHreflangUrlsFixed { get; set; }
		public int UrlsWithInvalidHtmlLangNew { get; set; }
		public int UrlsWithInvalidHtmlLangMissing { get; set; }
		public int UrlsWithInvalidHtmlLangNotFixed { get; set; }
		public int UrlsWithInvalidHtmlLangFixed { get; set; }
		public int InvalidIncomingHreflangAnnotationsNew { get; set; }
		public int InvalidIncomingHreflangAnnotationsMissing { get; set; }
		public int InvalidIncomingHreflangAnnotationsNotFixed { get; set; }
		public int InvalidIncomingHreflangAnnotationsFixed { get; set; }
		public int InvalidOutgoingHreflangAnnotationsNew { get; set; }
		public int InvalidOutgoingHreflangAnnotationsMissing { get; set; }
		public int InvalidOutgoingHreflangAnnotationsNotFixed { get; set; }
		public int InvalidOutgoingHreflangAnnotationsFixed { get; set; }
		/// <summary>
		/// The stem is spelled Mismatchs and must be used as spelled.
		/// </summary>
		public int UrlsWithHreflangHtmlLanguageMismatchsNew { get; set; }
		public int UrlsWithHreflangHtmlLanguageMismatchsMissing { get; set; }
		public int UrlsWithHreflangHtmlLanguageMismatchsNotFixed { get; set; }
		public int UrlsWithHreflangHtmlLanguageMismatchsFixed { get; set; }
		public int HreflangUrlMissingCanonicalNew { get; set; }
		public int HreflangUrlMissingCanonicalMissing { get; set; }
		public int HreflangUrlMissingCanonicalNotFixed { get; set; }
		public int HreflangUrlMissingCanonicalFixed { get; set; }
		public int UrlsMissingHreflangAnnotationsNew { get; set; }
		public int UrlsMissingHreflangAnnotationsMissing { get; set; }
		public int UrlsMissingHreflangAnnotationsNotFixed { get; set; }
		public int UrlsMissingHreflangAnnotationsFixed { get; set; }
		public int UrlsMissingHtmlLangNew { get; set; }
		public int UrlsMissingHtmlLangMissing { get; set; }
		public int UrlsMissingHtmlLangNotFixed { get; set; }
		public int UrlsMissingHtmlLangFixed { get; set; }
		public int MissingReciprocalHreflangAnnotationsNew { get; set; }
		public int MissingReciprocalHreflangAnnotationsMissing { get; set; }
		public int MissingReciprocalHreflangAnnotationsNotFixed { get; set; }
		public int MissingReciprocalHreflangAnnotationsFixed { get; set; }
		public int HasNoindexedOutgoingHreflangNew { get; set; }
		public int HasNoindexedOutgoingHreflangMissing { get; set; }
		public int HasNoindexedOutgoingHreflangNotFixed { get; set; }
		public int HasNoindexedOutgoingHreflangFixed { get; set; }
		public int NoindexedUrlsWithHreflangAnnotationsNew { get; set; }
		public int NoindexedUrlsWithHreflangAnnotationsMissing { get; set; }
		public int NoindexedUrlsWithHreflangAnnotationsNotFixed { get; set; }
		public int NoindexedUrlsWithHreflangAnnotationsFixed { get; set; }
		public int OutgoingRedirectHreflangUrlsNew { get; set; }
		public int OutgoingRedirectHreflangUrlsMissing { get; set; }
		public int OutgoingRedirectHreflangUrlsNotFixed { get; set; }
		public int OutgoingRedirectHreflangUrlsFixed { get; set; }
		public int UrlsContainingUnsupportedHreflangTagsNew { get; set; }
		public int UrlsContainingUnsupportedHreflangTagsMissing { get; set; }
		public int UrlsContainingUnsupportedHreflangTagsNotFixed { get; set; }
		public int UrlsContainingUnsupportedHreflangTagsFixed { get; set; }
		public int UrlsWithMultipleHreflangTypesNew { get; set; }
		public int UrlsWithMultipleHreflangTypesMissing { get; set; }
		public int UrlsWithMultipleHreflangTypesNotFixed { get; set; }
		public int UrlsWithMultipleHreflangTypesFixed { get; set; }
		public int UrlsWithHreflangMissingHtmlLanguageNew { get; set; }
		public int UrlsWithHreflangMissingHtmlLanguageMissing { get; set; }
		public int UrlsWithHreflangMissingHtmlLanguageNotFixed { get; set; }
		public int UrlsWithHreflangMissingHtmlLanguageFixed { get; set; }
		/// <summary>
		/// Start of traffic-based stems. The first three are triples, and the visits stems after
		/// them use the four-counter shape.
		/// </summary>
		public int UrlsWithGaAndGSCTrafficNew { get; set; }
		public int UrlsWithGaAndGSCTrafficMissing { get; set; }
		public int UrlsWithGaAndGSCTrafficCommon { get; set; }
		public int UrlsWithGSCTrafficNew { get; set; }
		public int UrlsWithGSCTrafficMissing { get; set; }
		public int UrlsWithGSCTrafficCommon { get; set; }
		public int UrlsWithGaTrafficNew { get; set; }
		public int UrlsWithGaTrafficMissing { get; set; }
		public int UrlsWithGaTrafficCommon { get; set; }
		public int UrlsWithLowAvgTimeOnPageNew { get; set; }
		public int UrlsWithLowAvgTimeOnPageMissing { get; set; }
		public int UrlsWithLowAvgTimeOnPageNotFixed { get; set; }
		public int UrlsWithLowAvgTimeOnPageFixed { get; set; }
		public int CanonicalizedUrlsWithOrganicVisitsNew { get; set; }
		public int CanonicalizedUrlsWithOrganicVisitsMissing { get; set; }
		public int CanonicalizedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int CanonicalizedUrlsWithOrganicVisitsFixed { get; set; }
		public int DisallowedUrlsWithOrganicVisitsNew { get; set; }
		public int DisallowedUrlsWithOrganicVisitsMissing { get; set; }
		public int DisallowedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int DisallowedUrlsWithOrganicVisitsFixed { get; set; }
		public int ForbiddenUrlsWithOrganicVisitsNew { get; set; }
		public int ForbiddenUrlsWithOrganicVisitsMissing { get; set; }
		public int ForbiddenUrlsWithOrganicVisitsNotFixed { get; set; }
		public int ForbiddenUrlsWithOrganicVisitsFixed { get; set; }
		public int OrphanUrlsWithOrganicVisitsNew { get; set; }
		public int OrphanUrlsWithOrganicVisitsMissing { get; set; }
		public int OrphanUrlsWithOrganicVisitsNotFixed { get; set; }
		public int OrphanUrlsWithOrganicVisitsFixed { get; set; }
		public int NoindexedUrlsWithOrganicVisitsNew { get; set; }
		public int NoindexedUrlsWithOrganicVisitsMissing { get; set; }
		public int NoindexedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int NoindexedUrlsWithOrganicVisitsFixed { get; set; }
		public int NotFoundUrlsWithOrganicVisitsNew { get; set; }
		public int NotFoundUrlsWithOrganicVisitsMissing { get; set; }
		public int NotFoundUrlsWithOrganicVisitsNotFixed { get; set; }
		public int NotFoundUrlsWithOrganicVisitsFixed { get; set; }
		/// <summary>
		/// Device-split visits stems in the four-counter shape. "Only" and "No" stems for the same
		/// device are independent ints, with no check that they exclude each other.
		/// </summary>
		public int UrlsWithOnlyDesktopOrganicVisitsNew { get; set; }
		public int UrlsWithOnlyDesktopOrganicVisitsMissing { get; set; }
		public int UrlsWithOnlyDesktopOrganicVisitsNotFixed { get; set; }
		public int UrlsWithOnlyDesktopOrganicVisitsFixed { get; set; }
		public int RedirectedUrlsWithOrganicVisitsNew { get; set; }
		public int RedirectedUrlsWithOrganicVisitsMissing { get; set; }
		public int RedirectedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int RedirectedUrlsWithOrganicVisitsFixed { get; set; }
		public int UrlsWithHighBounceRateNew { get; set; }
		public int UrlsWithHighBounceRateMissing { get; set; }
		public int UrlsWithHighBounceRateNotFixed { get; set; }
		public int UrlsWithHighBounceRateFixed { get; set; }
		public int UrlsWithOnlyMobileOrganicVisitsNew { get; set; }
		public int UrlsWithOnlyMobileOrganicVisitsMissing { get; set; }
		public int UrlsWithOnlyMobileOrganicVisitsNotFixed { get; set; }
		public int UrlsWithOnlyMobileOrganicVisitsFixed { get; set; }
		public int UrlsWithOnlyTabletOrganicVisitsNew { get; set; }
		public int UrlsWithOnlyTabletOrganicVisitsMissing { get; set; }
		public int UrlsWithOnlyTabletOrganicVisitsNotFixed { get; set; }
		public int UrlsWithOnlyTabletOrganicVisitsFixed { get; set; }
		public int UrlsWithNoDesktopOrganicVisitsNew { get; set; }
		public int UrlsWithNoDesktopOrganicVisitsMissing { get; set; }
		public int UrlsWithNoDesktopOrganicVisitsNotFixed { get; set; }
		public int UrlsWithNoDesktopOrganicVisitsFixed { get; set; }
		public int UrlsWithNoMobileOrganicVisitsNew { get; set; }
		public int UrlsWithNoMobileOrganicVisitsMissing { get; set; }
		public int UrlsWithNoMobileOrganicVisitsNotFixed { get; set; }
		public int UrlsWithNoMobileOrganicVisitsFixed { get; set; }
		public int UrlsWithNoOrganicVisitsNew { get; set; }
		public int UrlsWithNoOrganicVisitsMissing { get; set; }
		public int UrlsWithNoOrganicVisitsNotFixed { get; set; }
		public int UrlsWithNoOrganicVisitsFixed { get; set; }
		public int UrlsWithNoTabletOrganicVisitsNew { get; set; }
		public int UrlsWithNoTabletOrganicVisitsMissing { get; set; }
		public int UrlsWithNoTabletOrganicVisitsNotFixed { get; set; }
		public int UrlsWithNoTabletOrganicVisitsFixed { get; set; }
		public int UrlsWithOrganicVisitsAndNoGoalConversionsNew { get; set; }
		public int UrlsWithOrganicVisitsAndNoGoalConversionsMissing { get; set; }
		public int UrlsWithOrganicVisitsAndNoGoalConversionsNotFixed { get; set; }
		public int UrlsWithOrganicVisitsAndNoGoalConversionsFixed { get; set; }
		/// <summary>
		/// GA4-prefixed stems repeat the names of the block above. They are distinct properties
		/// with their own storage, and nothing copies values between the two families.
		/// </summary>
		public int GA4UrlsWithGaAndGSCTrafficNew { get; set; }
		public int GA4UrlsWithGaAndGSCTrafficMissing { get; set; }
		public int GA4UrlsWithGaAndGSCTrafficCommon { get; set; }
		public int GA4UrlsWithGSCTrafficNew { get; set; }
		public int GA4UrlsWithGSCTrafficMissing { get; set; }
		public int GA4UrlsWithGSCTrafficCommon { get; set; }
		public int GA4UrlsWithGaTrafficNew { get; set; }
		public int GA4UrlsWithGaTrafficMissing { get; set; }
		public int GA4UrlsWithGaTrafficCommon { get; set; }
		/// <summary>
		/// GA4 visits stems in the four-counter shape, matching the layout of the unprefixed ones.
		/// </summary>
		public int GA4CanonicalizedUrlsWithOrganicVisitsNew { get; set; }
		public int GA4CanonicalizedUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4CanonicalizedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4CanonicalizedUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4DisallowedUrlsWithOrganicVisitsNew { get; set; }
		public int GA4DisallowedUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4DisallowedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4DisallowedUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4ForbiddenUrlsWithOrganicVisitsNew { get; set; }
		public int GA4ForbiddenUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4ForbiddenUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4ForbiddenUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4OrphanUrlsWithOrganicVisitsNew { get; set; }
		public int GA4OrphanUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4OrphanUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4OrphanUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4NoindexedUrlsWithOrganicVisitsNew { get; set; }
		public int GA4NoindexedUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4NoindexedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4NoindexedUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4NotFoundUrlsWithOrganicVisitsNew { get; set; }
		public int GA4NotFoundUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4NotFoundUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4NotFoundUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithOnlyDesktopOrganicVisitsNew { get; set; }
		public int GA4UrlsWithOnlyDesktopOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithOnlyDesktopOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithOnlyDesktopOrganicVisitsFixed { get; set; }
		public int GA4RedirectedUrlsWithOrganicVisitsNew { get; set; }
		public int GA4RedirectedUrlsWithOrganicVisitsMissing { get; set; }
		public int GA4RedirectedUrlsWithOrganicVisitsNotFixed { get; set; }
		public int GA4RedirectedUrlsWithOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithHighBounceRateNew { get; set; }
		public int GA4UrlsWithHighBounceRateMissing { get; set; }
		public int GA4UrlsWithHighBounceRateNotFixed { get; set; }
		public int GA4UrlsWithHighBounceRateFixed { get; set; }
		public int GA4UrlsWithOnlyMobileOrganicVisitsNew { get; set; }
		public int GA4UrlsWithOnlyMobileOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithOnlyMobileOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithOnlyMobileOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithOnlyTabletOrganicVisitsNew { get; set; }
		public int GA4UrlsWithOnlyTabletOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithOnlyTabletOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithOnlyTabletOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithNoDesktopOrganicVisitsNew { get; set; }
		public int GA4UrlsWithNoDesktopOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithNoDesktopOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithNoDesktopOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithNoMobileOrganicVisitsNew { get; set; }
		public int GA4UrlsWithNoMobileOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithNoMobileOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithNoMobileOrganicVisitsFixed { get; set; }
		public int GA4UrlsWithNoOrganicVisitsNew { get; set; }
		public int GA4UrlsWithNoOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithNoOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithNoOrganicVisitsFixed { get; set; }
		/// <summary>
		/// Last stem of the class. After it, the instance still holds no member that sums or checks
		/// the counters, so any total has to be worked out by the code reading them.
		/// </summary>
		public int GA4UrlsWithNoTabletOrganicVisitsNew { get; set; }
		public int GA4UrlsWithNoTabletOrganicVisitsMissing { get; set; }
		public int GA4UrlsWithNoTabletOrganicVisitsNotFixed { get; set; }
		public int GA4UrlsWithNoTabletOrganicVisitsFixed { get; set; }
	}
}
