/*
 * Builds a per-host breakdown of HTML language declarations, limited to rows with indexable status
 * 0 and a non-NULL HtmlLanguage. For each host and HtmlLanguage value, it derives language and
 * region labels and counts valid and invalid declarations from the InvalidLanguage flag. Optional
 * template and segment clauses are appended before the GROUP BY, and rows are mapped to
 * HtmlLangItem by column alias. The parameterless constructor applies no template or segment
 * filter.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HtmlLangQuery : ISavedDatabaseQuery<List<HtmlLangItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HtmlLangQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HtmlLangQuery()
        {
        }

        public List<HtmlLangItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Language becomes 'Invalid' when a declaration exists but no Language was stored.
            // Region becomes 'Invalid' when no Region was stored and the declaration contains a
            // hyphen: 'fr-qq' with a NULL region gives 'Invalid', while 'fr' gives 'Not Set'.
            // Valid counts rows whose InvalidLanguage is 0 and Invalid counts rows whose flag is
            // 1. A row with any other value, or NULL, is counted in Urls but in neither sum.
            var sql = @"SELECT
                    Host,
                    CASE WHEN HtmlLanguage IS NULL THEN 'Not Set' ELSE HtmlLanguage END as HtmlLanguage,
                    CASE WHEN HtmlLanguage IS NULL THEN 'Not Set'
                         WHEN Language IS NULL THEN 'Invalid' ELSE Language END as Language,
                    CASE WHEN HtmlLanguage IS NULL THEN 'Not Set'
                         WHEN Region IS NULL AND HtmlLanguage LIKE '%-%' THEN 'Invalid'
                         WHEN Region IS NULL THEN 'Not Set'
                         ELSE Region
                    END as Region,
                    COUNT(0) as 'Urls',
                    SUM(CASE WHEN HtmlLanguage IS NOT NULL AND InvalidLanguage = 0 THEN 1 ELSE 0 END) as 'Valid',
                    SUM(CASE WHEN HtmlLanguage IS NOT NULL AND InvalidLanguage = 1 THEN 1 ELSE 0 END) as 'Invalid'
                    FROM UrlResource
                    WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 AND HtmlLanguage IS NOT NULL
                    ";

            if (_templateNumber != 0)
            {
                // A template number of 0 means no template filter.
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            string segmentParamValue = string.Empty;

            if (_segmentId != 0)
            {
                // Segment 2 becomes '%,2,%', which matches ',2,5,' but not ',12,'.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Each result row is one host and HtmlLanguage pair. The grouping is appended after
            // the filters.
            sql += " GROUP BY Host, HtmlLanguage ORDER BY Host, HtmlLanguage";

            return connection.Query<HtmlLangItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParamValue }, transaction: transaction)
                .AsList();
        }
    }
}
