/*
 * Runs the same filters as XmlSitemapGetMaxIdQuery but returns MIN(Id). SetLimitIds calls it only
 * after a non-zero maximum and opens the first window here, for example minimum 42 gives a window
 * from 42 to 100042.
 */
using System.Data;

using Dalrotix.Core.Data;

namespace Dalrotix.Core.XmlSitemaps
{
	internal class XmlSitemapGetMinIdQuery : IDatabaseQuery<long>
	{
		readonly XmlSitemapGeneratorSettings _settings;
		readonly bool _queryDownloads;

		public XmlSitemapGetMinIdQuery(XmlSitemapGeneratorSettings settings, bool queryDownloads)
		{
			this._settings = settings;
			this._queryDownloads = queryDownloads;
		}

		public long Execute(IDbConnection connection, IDbTransaction transaction)
		{
			string sql = @"
                SELECT 
                    MIN(Id) 
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    " + (this._queryDownloads ? "AND ContentType <> 1" : "AND ContentType = 1") + @"
                    AND Indexable = 1
                    " + (this._settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources") + @"
                ORDER BY Id ASC";

			// The settings object supplies the SQL parameters by property name.
			return Dalrotix.Core.Data.Dapper.ExecuteScalarSafe<long>(connection, sql, this._settings);
		}
	}
}
