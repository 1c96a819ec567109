/*
 * Returns the highest UrlResource Id among rows with UrlType 0, CrawlStatus 1 and Indexable 1 from
 * the configured crawl sources. When queryDownloads is true it looks at rows whose ContentType is
 * other than 1; when false, only rows with ContentType 1. The filter matches the Min Id and Urls
 * queries.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.XmlSitemaps.Generate.Queries;

public sealed class XmlSitemapGetMaxIdQuery : IDatabaseQuery<long>
{
    private readonly XmlSitemapGeneratorSettings _settings;
    private readonly bool _queryDownloads;

    public XmlSitemapGetMaxIdQuery(XmlSitemapGeneratorSettings settings, bool queryDownloads)
    {
        _settings = settings;
        _queryDownloads = queryDownloads;
    }

    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // With exactly one source, CrawlSource is compared directly; otherwise Dapper expands
        // CrawlSources into an IN list, reading both from the settings object's properties.
        return connection.ExecuteScalarSafe<long>(
            $@"
                SELECT 
                    MAX(Id) 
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
