/*
 * Counts, for each page template, how many filtered UrlResource rows show each kind of
 * duplication, and returns one object per template. Execute runs a single grouped SQL query
 * through Dapper on the caller's connection and optional transaction. Dapper fills each property
 * of the nested class from the column alias with the same name.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public class FetchHtmlTemplatesDuplicateContentQuery :
    ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplatesDuplicateContentQuery.HtmlTemplatesDuplicateContent>>
{
    /// <summary>
    /// Each figure counts rows, not a sum of counters: a template whose three rows have
    /// DuplicateTitleCount 2, 0 and 5 gets Titles = 2. A template with no matching rows yields no
    /// result, so the sequence can be empty.
    /// </summary>
    public IEnumerable<HtmlTemplatesDuplicateContent> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // TemplateName and HasDuplicateContent are never selected.
        var columns =
            @"SELECT TemplateNumber,
                        SUM(CASE WHEN HasDuplicateContent = 1 THEN 1 ELSE 0 END) as Duplicates,
                        SUM(CASE WHEN DuplicateContentCount > 0 THEN 1 ELSE 0 END) as Content,
                        SUM(CASE WHEN DuplicateTitleCount > 0 THEN 1 ELSE 0 END) as Titles,
                        SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as TitlesMetaDescriptions,
                        SUM(CASE WHEN DuplicateMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as MetaDescriptions,
                        SUM(CASE WHEN DuplicateH1Count > 0 THEN 1 ELSE 0 END) as Header1s,
                        SUM(CASE WHEN DuplicateUrlCount > 0 THEN 1 ELSE 0 END) as Urls,
                        SUM(CASE WHEN NearDuplicateCount > 0 THEN 1 ELSE 0 END) as Similar
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";

        // The empty anonymous object supplies no parameters, and the transaction is passed on so
        // the read runs inside the caller's transaction when one is given.
        return connection.Query<HtmlTemplatesDuplicateContent>(columns, new {}, transaction);
    }

    public class HtmlTemplatesDuplicateContent
    {
        public int TemplateNumber { get; set; }
        
        public string? TemplateName { get; set; }
        
        public int Content { get; set; }
        
        public int Header1s { get; set; }
        
        public int Titles { get; set; }
        
        public int MetaDescriptions { get; set; }
        
        public int TitlesMetaDescriptions { get; set; }
        
        public int Urls { get; set; }
        
        public int Similar { get; set; }
        
        public int Duplicates { get; set; }
        
        public int HasDuplicateContent { get; set; }
    }
}
