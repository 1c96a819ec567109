/*
 * Returns the largest UrlResource Id among rows with UrlType 0, CrawlStatus 1 and Indexable 1 from
 * the chosen crawl sources. ContentType 1 is required for the pages pass and excluded for the
 * downloads pass. SetLimitIds treats a zero result as no urls and stops that pass.
 */
using System.Data;

using Dalrotix.Core.Data;

namespace Dalrotix.Core.XmlSitemaps
{
	internal class XmlSitemapGetMaxIdQuery : IDatabaseQuery<long>
	{
		readonly XmlSitemapGeneratorSettings _settings;
		readonly bool _queryDownloads;

		public XmlSitemapGetMaxIdQuery(XmlSitemapGeneratorSettings settings, bool queryDownloads)
		{
			this._settings = settings;
			this._queryDownloads = queryDownloads;
		}

		public long Execute(IDbConnection connection, IDbTransaction transaction)
		{
			// With one crawl source, @CrawlSource binds the settings' CrawlSource property, its
			// first list entry; otherwise IN @CrawlSources is used. CrawlSources must be non-null.
			string sql = @"
                SELECT 
                    MAX(Id) 
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    " + (this._queryDownloads ? "AND ContentType <> 1" : "AND ContentType = 1") + @"
                    AND Indexable = 1
                    " + (this._settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources") + @"
                ORDER BY Id ASC";

			return Dalrotix.Core.Data.Dapper.ExecuteScalarSafe<long>(connection, sql, this._settings);
		}
	}
}
