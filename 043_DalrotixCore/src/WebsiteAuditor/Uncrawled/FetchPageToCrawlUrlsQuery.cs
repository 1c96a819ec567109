/*
 * Reads one half-open Id range of PageToCrawl rows and returns them as UncrawledUrl items carrying
 * a stop reason, with the Source column aliased so Dapper maps it onto UrlSource, and calls
 * SetSource on each.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Uris;
using Dalrotix.HtmlParser.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class FetchPageToCrawlUrlsQuery : IDatabaseQuery<IEnumerable<UncrawledUrl>>
{
    private readonly long _startId;
    private readonly long _endId;
    private readonly string? _stopReason;

    public FetchPageToCrawlUrlsQuery(long startId, long endId, string? stopReason)
    {
        _startId = startId;
        _endId = endId;
        _stopReason = stopReason;
        // A null or empty reason falls back to "Audit Stopped Early", so every returned item has a
        // reason.
        if (_stopReason.IsNullOrEmpty())
        {
            _stopReason = "Audit Stopped Early";
        }
    }

    public IEnumerable<UncrawledUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = $"SELECT Url, Source as UrlSource FROM PageToCrawl WHERE Id >= {_startId} AND Id < {_endId}";
        var items = connection.Query<UncrawledUrl>(sql, transaction: transaction);
        // Dapper buffers rows by default, so these changes stay on the returned objects.
        foreach (var item in items)
        {
            item.Reason = _stopReason;
            item.SetSource();
        }
        
        return items;
    }
}
