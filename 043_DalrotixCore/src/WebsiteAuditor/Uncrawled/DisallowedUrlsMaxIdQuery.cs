/*
 * Returns the highest UrlResource Id whose IndexableStatus is Disallowed, giving the upper bound
 * for reading disallowed URLs in Id ranges with FetchDisallowedUrlsQuery.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class DisallowedUrlsMaxIdQuery : IDatabaseQuery<long>
{
    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = $"SELECT MAX(Id) FROM UrlResource WHERE IndexableStatus = @IndexableStatus";
        return connection.ExecuteScalarSafe<long>(sql, new { IndexableStatus = IndexableStatus.Disallowed }, transaction);
    }
}
