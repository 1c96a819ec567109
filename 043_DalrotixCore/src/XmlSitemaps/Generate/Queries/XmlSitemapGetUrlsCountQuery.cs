/*
 * Counts UrlResource rows with UrlType 0, CrawlStatus 1 and Indexable 1 from the chosen crawl
 * sources. When IncludeDownloadsSitemap is set, the interpolated null becomes empty text, so the
 * ContentType condition disappears and every content type is counted; otherwise only ContentType 1
 * rows are counted.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.XmlSitemaps.Generate.Queries;

public sealed class XmlSitemapGetUrlsCountQuery : IDatabaseQuery<int>
{
    private readonly XmlSitemapGeneratorSettings _settings;

    public XmlSitemapGetUrlsCountQuery(XmlSitemapGeneratorSettings settings)
    {
        _settings = settings;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string sql = $@"
                SELECT
                    COUNT(0)
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    {(_settings.IncludeDownloadsSitemap ? null : "AND ContentType = 1")}
                    AND Indexable = 1
                    {(_settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources")}
                ORDER BY Id ASC";

        // Get
        object parameters = new
        {
            _settings.CrawlSources,
            _settings.CrawlSource
        };

        // Only CrawlSource and CrawlSources are passed, matching the two parameter names the SQL
        // can contain.
        int count = connection.ExecuteScalarSafe<int>(sql, parameters);

        return count;
    }
}
