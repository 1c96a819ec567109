/*
 * Builds a per-host, per-hreflang-value breakdown of URL rows, restricted to rows with a single,
 * non-NULL hreflang. For each group, it derives display labels for language and region and sums
 * boolean-style columns into counts of valid, invalid, self-referencing, non-reciprocal,
 * redirected, broken, relative and duplicate annotations. Optional template and segment filters
 * are spliced in before the GROUP BY, and rows are mapped onto HreflangCountItem by column alias.
 * The parameterless constructor applies no template or segment filter.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HreflangQuery : ISavedDatabaseQuery<List<Models.HreflangCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HreflangQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HreflangQuery()
        {
        }

        public List<Models.HreflangCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Region is labelled 'Invalid' only when no region was stored but the hreflang
            // contains a hyphen. For example, 'en-zz' with a NULL region gives 'Invalid', while
            // 'en' with a NULL region gives 'Not Set'. Each SUM adds 1 per row that meets its
            // condition, so it counts pages, not links: a page with three broken hreflang targets
            // adds 1 to Broken. The base text ends inside the WHERE clause, so the appended
            // clauses below extend it.
            var sql = @"SELECT
                    Host,
                    CASE WHEN Hreflang IS NULL THEN 'Not Set'
                         WHEN Hreflang = 'Multiple' THEN 'Multiple'
                         ELSE Hreflang
                    END AS Hreflang,
                    CASE WHEN Hreflang IS NULL THEN 'Not Set'
                         WHEN Hreflang = 'Multiple' THEN 'Multiple'
                         WHEN HreflangLanguage IS NULL THEN 'Invalid'
                         ELSE HreflangLanguage
                    END AS Language,
                    CASE WHEN Hreflang IS NULL THEN 'Not Set'
                         WHEN Hreflang = 'Multiple' THEN 'Multiple'
                         WHEN HreflangRegion IS NULL AND Hreflang LIKE '%-%' THEN 'Invalid'
                         WHEN HreflangRegion IS NULL THEN 'Not Set'
                         ELSE HreflangRegion
                    END AS Region,
                    COUNT(0) AS 'Urls',
                    SUM(CASE WHEN ValidHreflang = 1 THEN 1 ELSE 0 END) AS 'Valid',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND ValidHreflang = 0 THEN 1 ELSE 0 END) AS 'Invalid',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND SelfReferenceHreflangIncluded = 1 THEN 1 ELSE 0 END) AS 'SelfReferenced',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND SelfReferenceHreflangIncluded = 0 THEN 1 ELSE 0 END) AS 'NotSelfReferenced',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND HreflangReciprocalStatus = 1 THEN 1 ELSE 0 END) AS 'NoReturnTag',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND OutgoingRedirectHreflangCount > 0 THEN 1 ELSE 0 END) AS 'Redirected',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND OutgoingBrokenHreflangCount > 0 THEN 1 ELSE 0 END) AS 'Broken',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND ContainsRelativeHreflangUrls = 1 THEN 1 ELSE 0 END) AS 'RelativeUrls',
                    SUM(CASE WHEN Hreflang IS NOT NULL AND ContainsDuplicateOutgoingHreflangAnnotations = 1 THEN 1 ELSE 0 END) AS 'ContainsDuplicates'
                    FROM UrlResource
                    WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND Hreflang IS NOT NULL AND Hreflang <> 'Multiple'
                    ";

            // A template number of 0 means all templates are included.
            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            string segmentParamValue = string.Empty;

            if (_segmentId != 0)
            {
                // Segment 7 becomes '%,7,%', which matches ',1,7,' but not ',70,'. A segment id of
                // 0 skips this clause entirely.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Grouping by both Host and Hreflang yields one row per distinct hreflang value on
            // each host. It is appended last so that it follows the optional filters.
            sql += " GROUP BY Host, Hreflang ORDER BY Host, Hreflang";

            // The result is mapped onto HreflangCountItem by column alias. The quoted aliases such
            // as 'Urls' and 'NoReturnTag' are the names used for that mapping.
            return connection.Query<Models.HreflangCountItem>(sql, new { TemplateNumber = _templateNumber , SegmentId = segmentParamValue}, transaction: transaction)
                .AsList();
        }
    }
}
