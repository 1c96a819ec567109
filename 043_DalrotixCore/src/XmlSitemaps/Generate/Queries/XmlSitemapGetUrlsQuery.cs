/*
 * Loads one Id window of sitemap URL rows from UrlResource as XmlSitemapUrl objects, using the
 * same row filter as the Min and Max Id queries. The window is half-open, taking rows with StartId
 * <= Id < EndId in ascending Id order. For example, StartId 1 and EndId 1001 return at most Ids 1
 * to 1000, and a following window starting at 1001 neither repeats nor skips a row.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.XmlSitemaps.Generate.Queries;

public sealed class XmlSitemapGetUrlsQuery : IDatabaseQuery<IEnumerable<XmlSitemapUrl>>
{
    private readonly XmlSitemapGeneratorSettings _settings;
    private readonly long _startId;
    private readonly long _endId;
    private readonly bool _queryDownloads;

    public XmlSitemapGetUrlsQuery(
        XmlSitemapGeneratorSettings settings,
        long startId,
        long endId,
        bool queryDownloads)
    {
        _settings = settings;
        _startId = startId;
        _endId = endId;
        _queryDownloads = queryDownloads;
    }

    public IEnumerable<XmlSitemapUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // build up our query
        string sql = $@"
                SELECT
                    Id,
                    Url,
                    UrlHash,
                    Depth,
                    LastModified,
                    UrlType
                FROM
                    UrlResource
                WHERE
                    Id >= @StartId
                    AND Id < @EndId
                    AND UrlType = 0
                    AND CrawlStatus = 1
                    {(_queryDownloads ? "AND ContentType <> 1" : "AND ContentType = 1")}
                    AND Indexable = 1
                    {(_settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources")}
                ORDER BY Id ASC";

        // Get
        object parameters = new
        {
            _settings.CrawlSources,
            _settings.CrawlSource,
            StartId = _startId,
            EndId = _endId
        };

        // Dapper maps the selected columns onto XmlSitemapUrl by name; queryDownloads selects rows
        // with ContentType other than 1 instead of ContentType 1.
        return connection.Query<XmlSitemapUrl>(sql, parameters);
    }
}
