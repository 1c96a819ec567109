/*
 * Loads Id and Minhash for UrlResource rows with UrlType 0 and Indexable 1, Duplicate null or 0,
 * and a non-null, non-empty Minhash, mapping each row to UrlMinhash through Dapper inside the
 * caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchUrlMinhashQuery : IDatabaseQuery<List<UrlMinhash>>
{
    private readonly long _websiteAuditCrawlId;

    public FetchUrlMinhashQuery(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public List<UrlMinhash> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT Id, Minhash FROM UrlResource WHERE UrlType = 0 AND Indexable = 1 AND (Duplicate IS NULL OR Duplicate = 0) AND NOT Minhash IS NULL AND Minhash <> ''";

        return connection.Query<UrlMinhash>(sql, transaction: transaction).AsList();
    }
}
