/*
 * Returns the lowest UrlResource Id under the same filter as the Max Id query: UrlType 0,
 * CrawlStatus 1, Indexable 1, and the chosen crawl sources. queryDownloads switches the
 * content-type condition from ContentType 1 to ContentType other than 1.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.XmlSitemaps.Generate.Queries;

public sealed class XmlSitemapGetMinIdQuery : IDatabaseQuery<long>
{
    private readonly XmlSitemapGeneratorSettings _settings;
    private readonly bool _queryDownloads;

    public XmlSitemapGetMinIdQuery(XmlSitemapGeneratorSettings settings, bool queryDownloads)
    {
        _settings = settings;
        _queryDownloads = queryDownloads;
    }

    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A single crawl source uses an equality test on @CrawlSource; two or more use IN
        // @CrawlSources, which Dapper expands from the settings object's list.
        return connection.ExecuteScalarSafe<long>(
            $@"
                SELECT 
                    MIN(Id) 
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    {(_queryDownloads ? "AND ContentType <> 1" : "AND ContentType = 1")}
                    AND Indexable = 1
                    {(_settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources")}
                ORDER BY Id ASC",
            _settings);
    }
}
