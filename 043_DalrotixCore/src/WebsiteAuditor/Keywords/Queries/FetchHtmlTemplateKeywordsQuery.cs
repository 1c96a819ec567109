/*
 * Totals keyword, click and impression figures, overall and for branded keywords, over UrlResource
 * rows grouped by TemplateNumber. Only rows with UrlType 0, CrawlStatus 1 and ContentType 1 are
 * counted. The query takes no parameters, so each call covers the whole table on the caller's
 * connection and transaction.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

public class FetchHtmlTemplateKeywordsQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplateKeywordsQuery.HtmlTemplateKeywordData>>
{
	public IEnumerable<HtmlTemplateKeywordData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Each SUM alias matches an int property of the same name in HtmlTemplateKeywordData,
		// which is how Dapper maps it.
		var sql = @"SELECT u.TemplateNumber,
                            SUM(Keywords) as Keywords,
                            SUM(TotalClicks) as TotalClicks,
                            SUM(TotalImpressions) as TotalImpressions,
                            SUM(BrandedKeywords) as BrandedKeywords,
                            SUM(BrandedKeywordsClicks) as BrandedKeywordsClicks,
                            SUM(BrandedKeywordsImpressions) as BrandedKeywordsImpressions
                            FROM UrlResource u
                            WHERE u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1
                            GROUP BY u.TemplateNumber ";

		// Dapper buffers results by default, so the sequence has already been read by the time it
		// is returned.
		return connection.Query<HtmlTemplateKeywordData>(sql, transaction: transaction);
	}

	public class HtmlTemplateKeywordData
	{
		public int TemplateNumber { get; set; }
		/// <summary>
		/// TemplateName is not in the SELECT list, so it stays null after this query.
		/// </summary>
		public string TemplateName { get; set; }
		public int Keywords { get; set; }
		public int TotalClicks { get; set; }
		public int TotalImpressions { get; set; }
		public int BrandedKeywords { get; set; }
		public int BrandedKeywordsClicks { get; set; }
		public int BrandedKeywordsImpressions { get; set; }
	}
}
