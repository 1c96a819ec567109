/*
 * Returns the highest Id in PageToCrawl, with no filter, as the upper bound for the Id ranges
 * FetchPageToCrawlUrlsQuery reads.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class PageToCrawlMaxIdQuery : IDatabaseQuery<long>
{
    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalarSafe<long>(
            "SELECT MAX(Id) FROM PageToCrawl",
            transaction: transaction);
    }
}
