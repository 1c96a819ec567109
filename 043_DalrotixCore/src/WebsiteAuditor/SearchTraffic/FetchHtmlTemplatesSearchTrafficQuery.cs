/*
 * Totals UrlResource rows with organic visits per template number: a URL count plus summed visits,
 * pageviews, sessions, clicks and impressions, read straight into HtmlTemplateTrafficData.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.SearchTraffic;

public class FetchHtmlTemplatesSearchTrafficQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplatesSearchTrafficQuery.HtmlTemplateTrafficData>>
{
    public IEnumerable<HtmlTemplateTrafficData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The Urls subquery applies the same four conditions as the outer WHERE to each template,
        // so it counts the rows in that group; rows with OrganicVisits of 0 are excluded from
        // every figure.
        var sql = @"SELECT u.TemplateNumber, 
                        (SELECT COUNT(0) FROM UrlResource ur WHERE ur.UrlType = 0 AND ur.CrawlStatus = 1 AND ur.ContentType = 1 AND ur.OrganicVisits > 0 AND ur.TemplateNumber = u.TemplateNumber) as Urls, 
                        SUM(u.OrganicVisits) as OrganicVisits, 
                        SUM(Pageviews) as Pageviews, 
                        SUM(Sessions) as Sessions, 
                        SUM(TotalClicks) as TotalClicks, 
                        SUM(TotalImpressions) as TotalImpressions
                        FROM UrlResource u
                        WHERE u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.OrganicVisits > 0
                        GROUP BY u.TemplateNumber";
        
        return connection.Query<HtmlTemplateTrafficData>(sql, null, transaction);
    }

    public class HtmlTemplateTrafficData
    {
        public int TemplateNumber { get; set; }
        public int Urls { get; set; }
        /// <summary>
        /// Not selected by the SQL, so Dapper leaves it null; any name must be filled in after the
        /// query.
        /// </summary>
        public string TemplateName { get; set; }
        public int OrganicVisits { get; set; }
        public int Pageviews { get; set; }
        public int Sessions { get; set; }
        public int TotalClicks { get; set; }
        public int TotalImpressions { get; set; }
    }
}
