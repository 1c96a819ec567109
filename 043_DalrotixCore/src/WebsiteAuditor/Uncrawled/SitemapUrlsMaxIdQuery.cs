/*
 * Returns the highest XmlSitemapUrl Id among rows with no CrawlStatus, the same filter
 * FetchSitemapUrlsQuery applies, so the bound matches its rows.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class SitemapUrlsMaxIdQuery : IDatabaseQuery<long>
{
    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalarSafe<long>(
            "SELECT MAX(Id) FROM XmlSitemapUrl WHERE CrawlStatus IS NULL",
            transaction: transaction);
    }
}
