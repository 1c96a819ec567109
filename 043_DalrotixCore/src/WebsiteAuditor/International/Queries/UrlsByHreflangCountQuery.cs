/*
 * Counts UrlResource rows whose Hreflang equals the given value, bound as the Dapper parameter
 * @Hreflang.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class UrlsByHreflangCountQuery : IDatabaseQuery<int>
{
    private readonly long _websiteAuditCrawlId;
    private readonly string _hreflang;

    public UrlsByHreflangCountQuery(long websiteAuditCrawlId, string hreflang)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
        this._hreflang = hreflang;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // SQL equality never matches NULL, so a null hreflang yields 0; no other filter is
        // applied.
        var sql = @"SELECT COUNT(0)
                        FROM UrlResource
                        WHERE Hreflang = @Hreflang";

        return connection.ExecuteScalar<int>(sql, new {Hreflang = this._hreflang}, transaction);
    }
}
