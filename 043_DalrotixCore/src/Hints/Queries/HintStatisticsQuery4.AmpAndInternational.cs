/*
 * Computes AMP and hreflang statistics from the UrlResource table, both for the whole crawl and
 * for each HTML template. Each async method returns at once unless its configuration flag is set.
 * It then runs scalar COUNT queries, scans matching rows in Id windows of 50,000, and passes each
 * row to a builder that increments counters. A row is applied once to the shared _statistics and
 * again to its template's HintStatistics when it carries a nonzero template number. BuildAmp also
 * increments the class field _urlsWithAmpHash, which Amp sets to zero before its scan.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
	internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
	{
		/// <summary>
		/// Fills AMP totals with three scalar counts, repeats those counts per template, then walks
		/// the HTML and content-type 26 rows of UrlType 0 or 5 through BuildAmp.
		/// </summary>
		private async Task Amp(IDbConnection connection)
		{
			// When AMP crawling is off, none of the AMP statistics are written, so they keep
			// whatever values they already had.
			if (!_configuration.CrawlAmpUrls)
				return;

			// total amp urls
			_statistics.AmpUrls = await connection.ExecuteScalarAsync<int>(
				"SELECT COUNT(0) FROM UrlResource WHERE IsAmp = 1")
				.ConfigureAwait(false);

			// total external amp
			_statistics.ExternalAmpUrls = await connection.ExecuteScalarAsync<int>(
				"SELECT COUNT(0) FROM UrlResource WHERE UrlType = @UrlType",
				new { UrlType = UrlType.ExternalAmp })
				.ConfigureAwait(false);

			// total internal amp HTML
			_statistics.InternalAmpHtmlUrls = await connection.ExecuteScalarAsync<int>(
				"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IsAmp = 1")
				.ConfigureAwait(false);

			// With neither AMP nor external AMP URLs, the per-template counts and the paged scan
			// are skipped and their statistics stay untouched; InternalAmpHtmlUrls plays no part
			// in this check.
			if (_statistics.ExternalAmpUrls == 0 && _statistics.AmpUrls == 0)
				return;

			if (_htmlTemplates.Count > 0)
			{
				foreach (var htmlTemplate in _htmlTemplates)
				{
					// Templates whose value or statistics object is null get no per-template
					// counts.
					if (htmlTemplate.Value?.HintStatistics == null)
						continue;

					// Same three queries as above, narrowed to this template's number, which is
					// the dictionary key.
					htmlTemplate.Value.HintStatistics.AmpUrls = await connection.ExecuteScalarAsync<int>(
						"SELECT COUNT(0) FROM UrlResource WHERE IsAmp = 1 AND TemplateNumber == @TemplateNumber",
						new { TemplateNumber = htmlTemplate.Key })
						.ConfigureAwait(false);

					htmlTemplate.Value.HintStatistics.ExternalAmpUrls = await connection.ExecuteScalarAsync<int>(
						"SELECT COUNT(0) FROM UrlResource WHERE UrlType = @UrlType AND TemplateNumber == @TemplateNumber",
						new { UrlType = UrlType.ExternalAmp, TemplateNumber = htmlTemplate.Key })
						.ConfigureAwait(false);

					htmlTemplate.Value.HintStatistics.InternalAmpHtmlUrls = await connection.ExecuteScalarAsync<int>(
						"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IsAmp = 1 AND TemplateNumber == @TemplateNumber",
						new { TemplateNumber = htmlTemplate.Key })
						.ConfigureAwait(false);
				}
			}

			// URLs with hash
			var interval = 50000;
			// MIN and MAX use the same filter as the page query, so the windows cover exactly the
			// Id span the scan can return.
			var maxId = await connection.ExecuteScalarAsync<int>(
				"SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,5) AND ContentType IN (1, 26)")
				.ConfigureAwait(false);
			var id = await connection.ExecuteScalarAsync<int>(
				"SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,5) AND ContentType IN (1, 26)")
				.ConfigureAwait(false);
			// Windows are half-open, [id, id + 50000). With MIN 1 and MAX 120000 the windows are
			// 1–50000, 50001–100000 and 100001–150000. The fourth window is empty, and because id
			// is then 200001, which is at least MAX, the loop ends.
			var endId = id + interval;
			
			// Reset before the scan because BuildAmp only ever adds to this field.
			_urlsWithAmpHash = 0;

			while (true)
			{
				// Only the columns BuildAmp and the template lookup read are selected, so any
				// other UrlResource property keeps its default value. The ids are formatted in as
				// integers, not passed as parameters.
				var urls = await connection.QueryAsync<UrlResource>($@"SELECT 
                                                                TemplateNumber,
                                                                AmpCanonicalIndexable,
                                                                AmpCanonicalIndexableStatus,
                                                                AmpCanonicalStatus,
                                                                AmpMissingCanonical,
                                                                AmpUrlHash,
                                                                AmpUrlIndexableStatus,
                                                                AmpUrlIsNotAmpHtml,
                                                                AmpUrlLoop,
                                                                AmpUrlOnlyFoundInRenderedDom,
                                                                AmpUrlPointsToSelf,
                                                                AmpUrlStatus,
                                                                ContentType,
                                                                CrawlStatus,
                                                                FoundInSitemap,
                                                                HasAmpUrl,
                                                                IndexableStatus,
                                                                IsAmp,
                                                                IsAmpValid
                                                                FROM UrlResource WHERE Id >= {id} AND Id < {endId} AND UrlType IN (0,5) AND ContentType IN (1, 26)")
																.ConfigureAwait(false);

				// The window advances before the emptiness check, so the exit test compares the
				// start of the next window with MAX.
				id = endId;
				endId = id + interval;

				// An empty window below MAX is treated as a gap in the ids and scanning goes on.
				// The loop stops only on an empty window once id has reached MAX.
				if (!urls.HasItems())
				{
					if (id >= maxId)
						break;
				}

				foreach (var url in urls)
				{
					BuildAmp(url, _statistics);

					// Rows with no template or template 0 count only toward the site-wide totals.
					// Otherwise the same row is applied a second time to its template's
					// statistics.
					if (_htmlTemplates.Count > 0 && url.TemplateNumber.HasValue && url.TemplateNumber.Value != 0)
					{
						var hintStatistics = _htmlTemplates[url.TemplateNumber.Value].HintStatistics;
						if (hintStatistics != null)
						{
							BuildAmp(url, hintStatistics);
						}
					}
				}
			}
		}

		/// <summary>
		/// Increments counters on the given statistics object for one row. Nullable flags count
		/// only when they equal the tested value, so null counts as neither true nor false, except
		/// where the code tests HasValue explicitly.
		/// </summary>
		private void BuildAmp(UrlResource url, HintStatistics hintStatistics)
		{
			if (url.IsAmp == true)
			{
				if (url.IsAmpValid == false)
					hintStatistics.AmpInvalid++;

				if (url.FoundInSitemap)
					hintStatistics.AmpUrlsFoundInSitemaps++;
				else
					hintStatistics.AmpUrlsNotFoundInSitemaps++;
			}

			// HasAmpUrl that is null or false both count as a missing alternative for an indexable
			// HTML row that is AMP.
			if(url.ContentType == ContentType.HTML
				&& url.IsAmp == true
				&& url.IndexableStatus == IndexableStatus.Indexable
				&& (!url.HasAmpUrl.HasValue || url.HasAmpUrl.Value == false))
				hintStatistics.UrlsMissingAmpAlternative++;

			// A positive AmpUrlHash that does not point to the page itself adds to the class field
			// rather than to the statistics argument, so this happens on every call, both the
			// site-wide one and the per-template one.
			if (url.ContentType == ContentType.HTML
				&& url.AmpUrlHash.HasValue
				&& url.AmpUrlHash.GetValueOrDefault() > 0
				&& (!url.AmpUrlPointsToSelf.HasValue || url.AmpUrlPointsToSelf == false)
				)
			{
				_urlsWithAmpHash++;
			}


			if (url.HasAmpUrl == true)
				hintStatistics.UrlsWithAmpUrls++;

			if (url.AmpUrlIsNotAmpHtml == true)
				hintStatistics.AmpUrlNotAmpHtml++;

			if (url.AmpUrlLoop == true)
				hintStatistics.AmpUrlLoops++;

			if (url.AmpUrlPointsToSelf == true)
				hintStatistics.SelfReferencingAmpUrls++;

			// Only an explicit false counts; a null AmpCanonicalIndexable adds nothing.
			if (url.AmpCanonicalIndexable == false)
				hintStatistics.AmpCanonicalUrlsNotIndexable++;

			if (url.AmpMissingCanonical == true)
				hintStatistics.AmpUrlsMissingCanonical++;

			// Rendered-DOM-only is counted only for rows that also have an AMP URL.
			if (url.HasAmpUrl == true && url.AmpUrlOnlyFoundInRenderedDom == true)
			{
				hintStatistics.AmpUrlOnlyFoundInRenderedDom++;
			}

			// Noindex and canonicalized are counted separately. The canonicalized-noindex statuses
			// raise both counters, and any other status adds nothing.
			if (url.AmpUrlIndexableStatus != null)
			{
				switch (url.AmpUrlIndexableStatus)
				{
					case IndexableStatus.Noindex:
					case IndexableStatus.NoindexNofollow:
						hintStatistics.AmpUrlsNoindex++;
						break;

					case IndexableStatus.CanonicalizedNoindex:
					case IndexableStatus.CanonicalizedNoindexNofollow:
						hintStatistics.AmpUrlsNoindex++;
						hintStatistics.AmpUrlsCanonicalized++;
						break;

					case IndexableStatus.Canonicalized:
					case IndexableStatus.CanonicalizedNofollow:
						hintStatistics.AmpUrlsCanonicalized++;
						break;
						
				}
			}

			// Only these five crawl outcomes are tallied for the AMP URL; any other status,
			// success included, is ignored.
			if (url.AmpUrlStatus != null)
			{
				switch (url.AmpUrlStatus)
				{
					case CrawlStatus.Redirect:
						hintStatistics.AmpUrlsRedirect++;
						break;
					case CrawlStatus.NotFound:
						hintStatistics.AmpUrlsNotFound++;
						break;
					case CrawlStatus.Error:
						hintStatistics.AmpUrlsError++;
						break;
					case CrawlStatus.Forbidden:
						hintStatistics.AmpUrlsForbidden++;
						break;

					case CrawlStatus.Disallowed:
						hintStatistics.AmpUrlsDisallowed++;
						break;
				}
			}

			// For the AMP canonical's crawl status, only not-found and forbidden are recorded.
			if (url.AmpCanonicalStatus != null)
			{
				switch (url.AmpCanonicalStatus)
				{
					case CrawlStatus.NotFound:
						hintStatistics.AmpCanonicalUrlsNotFound++;
						break;

					case CrawlStatus.Forbidden:
						hintStatistics.AmpCanonicalUrlsForbidden++;
						break;
				}
			}

			if (url.AmpCanonicalIndexableStatus != null)
			{
				switch (url.AmpCanonicalIndexableStatus)
				{
					// These statuses are listed only to count nothing. Any status not named in
					// this switch also falls through without counting.
					case IndexableStatus.Indexable:
					case IndexableStatus.Nofollow:
					case IndexableStatus.External:
					case IndexableStatus.ExternalHreflang:
					case IndexableStatus.ExternalAmp:
					case IndexableStatus.NotFound:
						break;

					case IndexableStatus.Disallowed:
						hintStatistics.AmpCanonicalUrlsDisallowed++;
						break;

					case IndexableStatus.Noindex:
						hintStatistics.AmpCanonicalUrlsNoindex++;
						break;

					case IndexableStatus.NoindexNofollow:
						hintStatistics.AmpCanonicalUrlsNoindex++;
						break;

					case IndexableStatus.Canonicalized:
						hintStatistics.AmpCanonicalUrlsCanonicalized++;
						break;

					// Like the AMP URL switch above, combined canonicalized-noindex values raise
					// both the noindex and canonicalized counters, while the nofollow variants
					// raise the canonicalized counter only.
					case IndexableStatus.CanonicalizedNoindex:
						hintStatistics.AmpCanonicalUrlsNoindex++;
						hintStatistics.AmpCanonicalUrlsCanonicalized++;
						break;

					case IndexableStatus.CanonicalizedNofollow:
						hintStatistics.AmpCanonicalUrlsCanonicalized++;
						break;

					case IndexableStatus.CanonicalizedNoindexNofollow:
						hintStatistics.AmpCanonicalUrlsNoindex++;
						hintStatistics.AmpCanonicalUrlsCanonicalized++;
						break;

					case IndexableStatus.Redirects:
						hintStatistics.AmpCanonicalUrlsRedirect++;
						break;

					case IndexableStatus.Error:
						hintStatistics.AmpCanonicalUrlsError++;
						break;
				}
			}
		}

		/// <summary>
		/// Fills per-template hreflang counts, then scans crawled HTML rows of UrlType 0 or 1
		/// through BuildInternational, once site-wide and once per template.
		/// </summary>
		private async Task International(IDbConnection connection)
		{
			// With international analysis off, no hreflang statistics are written.
			if (!_configuration.InternationalAnalysis)
				return;

			if (_htmlTemplates.Count > 0)
			{
				foreach (var htmlTemplate in _htmlTemplates)
				{
					if (htmlTemplate.Value?.HintStatistics == null)
						continue;

					// Counts distinct hosts: the inner query yields one row per Host that has a
					// non-null Hreflang, and the outer COUNT counts those rows.
					htmlTemplate.Value.HintStatistics.HreflangHosts = await connection.ExecuteScalarAsync<int>(
						"SELECT COUNT(0) FROM (SELECT COUNT(Host) FROM UrlResource WHERE UrlType IN (0,1) AND TemplateNumber == @TemplateNumber AND Hreflang IS NOT NULL GROUP BY Host)",
						new { TemplateNumber = htmlTemplate.Key })
						.ConfigureAwait(false);

					// Counts distinct hreflang values in the template; null, empty and the literal
					// 'Multiple' are left out before grouping.
					htmlTemplate.Value.HintStatistics.UniqueHreflangAnnotations = await connection.ExecuteScalarAsync<int>(
						"SELECT COUNT(0) FROM (SELECT COUNT(Hreflang) FROM UrlResource WHERE UrlType IN (0,1) AND TemplateNumber == @TemplateNumber AND Hreflang IS NOT NULL AND Hreflang <> '' AND Hreflang <> 'Multiple' GROUP BY Hreflang)",
						new { TemplateNumber = htmlTemplate.Key })
						.ConfigureAwait(false);
				}
			}

			var interval = 50000;
			// MIN and MAX filter only on UrlType, while the page query also needs CrawlStatus 1
			// and ContentType 1. Windows inside the span can therefore come back empty, and the
			// loop keeps going until id passes MAX.
			var maxId = await connection.ExecuteScalarAsync<int>(
				"SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,1)")
				.ConfigureAwait(false);
			var id = await connection.ExecuteScalarAsync<int>(
				"SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,1)")
				.ConfigureAwait(false);
			var endId = id + interval;

			while (true)
			{
				// The id window and the constant filters are written into the SQL; only the listed
				// columns are populated on each UrlResource.
				var urls = await connection.QueryAsync<UrlResource>($@"SELECT 
                                                                TemplateNumber,
                                                                CanonicalStatus,
                                                                ContainsDuplicateIncomingHreflangAnnotations,
                                                                ContainsDuplicateOutgoingHreflangAnnotations,
                                                                ContainsDuplicateOutgoingHreflangUrls,
                                                                ContainsRelativeHreflangUrls,
                                                                ContainsUnsupportedHreflangTags,
                                                                ContentType,
                                                                HasCanonicalOutgoingHreflang,
                                                                HasDisallowedOutgoingHreflang,
                                                                HasIncomingOrOutgoingHreflang,
                                                                HasNoindexedOutgoingHreflang,
                                                                Hreflang,
                                                                HreflangAndHtmlLanguageMismatch,
                                                                HreflangFoundInHttpHeader,
                                                                HreflangFoundInPage,
                                                                HreflangFoundInSitemap,
                                                                HreflangReciprocalStatus,
                                                                IndexableStatus,
                                                                InvalidIncomingHreflangCount,
                                                                InvalidLanguage,
                                                                InvalidOutgoingHreflangCount,
                                                                IsDefaultHreflang,
                                                                IsLanguageMissing,
                                                                Language,
                                                                MultipleIncomingHreflangAnnotationTypes,
                                                                OutgoingBrokenHreflangCount,
                                                                OutgoingHreflangCount,
                                                                OutgoingRedirectHreflangCount,
                                                                SelfReferenceHreflangIncluded,
                                                                UrlType
                                                                FROM UrlResource WHERE Id >= {id} AND Id < {endId} AND UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1")
																.ConfigureAwait(false);

				id = endId;
				endId = id + interval;

				// Same exit rule as the AMP scan: the loop ends only on an empty window whose next
				// start is at or beyond MAX.
				if (!urls.HasItems())
				{
					if (id >= maxId)
						break;
				}

				foreach (var url in urls)
				{
					BuildInternational(url, _statistics);


					// As in the AMP scan, rows with a nonzero template number also feed that
					// template's statistics, if it has any.
					if (_htmlTemplates.Count > 0 && url.TemplateNumber.HasValue && url.TemplateNumber.Value != 0)
					{
						var hintStatistics = _htmlTemplates[url.TemplateNumber.Value].HintStatistics;
						if (hintStatistics != null)
						{
							BuildInternational(url, hintStatistics);
						}
					}
				}
			}
		}
	}
}
