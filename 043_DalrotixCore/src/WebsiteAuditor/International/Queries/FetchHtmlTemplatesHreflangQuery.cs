/*
 * Summarises hreflang coverage per HTML template by grouping matching UrlResource rows on
 * TemplateNumber. It sums per-row flags and counts into one HtmlTemplateInternationalData per
 * template.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public class FetchHtmlTemplatesHreflangQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplatesHreflangQuery.HtmlTemplateInternationalData>>
{
    public IEnumerable<HtmlTemplateInternationalData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // WithHreflang and WithoutHreflang apply the same test with swapped results, so together
        // they equal the group's row count. Rows whose ValidHreflang is NULL count in neither
        // ValidHreflang nor InvalidHreflang.
        var query = @"SELECT TemplateNumber,
                        SUM(CASE WHEN Hreflang IS NULL OR Hreflang = '' THEN 0 ELSE 1 END) as WithHreflang,
                        SUM(CASE WHEN Hreflang IS NULL OR Hreflang = '' THEN 1 ELSE 0 END) as WithoutHreflang,
                        SUM(CASE WHEN ValidHreflang = 1 THEN 1 ELSE 0 END) as ValidHreflang,
                        SUM(CASE WHEN ValidHreflang = 0 THEN 1 ELSE 0 END) as InvalidHreflang,
                        SUM(OutgoingBrokenHreflangCount) as OutgoingBrokenHreflang,
                        SUM(OutgoingRedirectHreflangCount) as OutgoingRedirectHreflang
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber ";

        // Dapper maps each result column to the property of the same name, so the aliases in the
        // SELECT must match HtmlTemplateInternationalData.
        return connection.Query<HtmlTemplateInternationalData>(
            query,
            transaction: transaction);
    }
    
    public class HtmlTemplateInternationalData
    {
        public int TemplateNumber { get; set; }
        /// <summary>
        /// TemplateName is not in the SELECT, so rows returned by Execute carry it as null.
        /// </summary>
        public string TemplateName { get; set; }
        public int WithHreflang { get; set; }
        public int WithoutHreflang { get; set; }
        public int ValidHreflang { get; set; }
        public int InvalidHreflang { get; set; }
        public int OutgoingBrokenHreflang { get; set; }
        public int OutgoingRedirectHreflang { get; set; }
    }
}
