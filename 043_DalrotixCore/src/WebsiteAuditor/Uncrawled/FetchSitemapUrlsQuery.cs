/*
 * Reads one half-open Id range of XmlSitemapUrl rows that have no CrawlStatus and returns them as
 * UncrawledUrl items with the given stop reason and the XML sitemap source.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class FetchSitemapUrlsQuery : IDatabaseQuery<IEnumerable<UncrawledUrl>>
{
    private readonly long _startId;
    private readonly long _endId;
    private readonly string _stopReason;

    public FetchSitemapUrlsQuery(long startId, long endId, string stopReason)
    {
        _startId = startId;
        _endId = endId;
        // Unlike the page query, a null or empty reason is kept as given.
        _stopReason = stopReason;
    }

    public IEnumerable<UncrawledUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = $"SELECT Url FROM XmlSitemapUrl WHERE Id >= {_startId} AND Id < {_endId} AND CrawlStatus IS NULL";
        var items = connection.Query<UncrawledUrl>(sql, transaction: transaction);
        foreach (var item in items)
        {
            item.Reason = _stopReason;
            // The SELECT returns only Url, so the source is supplied here for every row before
            // SetSource is called.
            item.UrlSource = UriSource.XMLSitemap;
            item.SetSource();
        }
        
        return items;
    }
}
