/*
 * Returns the lowest Id in PageToCrawl, with no filter, as the lower bound for the Id ranges
 * FetchPageToCrawlUrlsQuery reads.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class PageToCrawlMinIdQuery : IDatabaseQuery<long>
{
    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalarSafe<long>(
            "SELECT MIN(Id) FROM PageToCrawl",
            transaction: transaction);
    }
}
