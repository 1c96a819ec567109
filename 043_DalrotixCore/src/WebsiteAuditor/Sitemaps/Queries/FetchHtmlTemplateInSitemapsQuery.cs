/*
 * For each HTML template, reports how many of its pages are listed in a sitemap and how many are
 * not. It loads all templates, then counts pages grouped by template and sitemap hash through a
 * left join on sitemap URLs. It folds those counts into one result per template: rows without a
 * sitemap hash add to Missing, and all others add to Found.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public class FetchHtmlTemplateInSitemapsQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplateInSitemapsQuery.HtmlTemplateSitemapData>>
{
	public IEnumerable<HtmlTemplateSitemapData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var templates = connection.Query<HtmlTemplate>("SELECT * FROM HtmlTemplate", transaction: transaction);

		// Only rows with UrlType 0, CrawlStatus 1 and ContentType 1 are counted. A page listed in
		// two sitemaps yields two joined rows, so Found counts it twice.
		var sql =
			@"SELECT u.TemplateNumber as TemplateNumber, xsu.SitemapUrlHash as SitemapUrlHash, COUNT(0) as Count
                        FROM UrlResource u
                        LEFT JOIN XmlSitemapUrl xsu ON xsu.UrlHash = u.UrlHash
                        WHERE u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1 
                        GROUP BY TemplateNumber, xsu.SitemapUrlHash";

		var data = connection.Query<HtmlTemplateData>(sql, transaction: transaction);

		var results = new List<HtmlTemplateSitemapData>();

		foreach (var template in templates)
		{
			var sitemapUrlData = new HtmlTemplateSitemapData
			{
				TemplateNumber = template.TemplateNumber,
				TemplateName = template.Name,
				Total = template.Count,
			};

			results.Add(sitemapUrlData);

			foreach (var result in data.Where(h => h.TemplateNumber == template.TemplateNumber))
			{
				// A NULL from the left join is read as 0 into the long property, so a page with no
				// sitemap match counts as missing.
				if (result.SitemapUrlHash == 0)
				{
					sitemapUrlData.Missing += result.Count;
				}
				else
				{
					sitemapUrlData.Found += result.Count;
				}
			}
		}

		return results;
	}

	public class HtmlTemplateData
	{
		public int TemplateNumber { get; set; }

		[JsonConverter(typeof(LongToStringConverter))]
		public long SitemapUrlHash { get; set; }

		public int Count { get; set; }
	}

	public class HtmlTemplateSitemapData
	{
		public int TemplateNumber { get; set; }

		public string TemplateName { get; set; }

		public int Total { get; set; }

		public int Found { get; set; }

		public int Missing { get; set; }

		/// <summary>
		/// For example, Found 30 and Total 120 gives 25. Total comes from the template row, not
		/// from Found plus Missing, and a Total of 0 throws DivideByZeroException.
		/// </summary>
		public decimal Percentage => (decimal)Found / Total * 100;
	}
}
