/*
 * Inserts a list of CanonicalUrl rows in the given transaction, using the statement built by
 * SqliteSqlBuilder.InsertWithRowId.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability;

public sealed class InsertCanonicalUrlsCommand : DatabaseCommandBase
{
    private readonly List<CanonicalUrl> _canonicalUrls;

    public InsertCanonicalUrlsCommand(List<CanonicalUrl> canonicalUrls)
    {
        _canonicalUrls = canonicalUrls;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Null or empty input returns early, so an empty batch never reaches the database.
        if (this._canonicalUrls == null || this._canonicalUrls.Count == 0)
            return;

        var cmd = SqliteSqlBuilder.InsertWithRowId<CanonicalUrl>();

        // Dapper executes the statement once for each list item.
        connection.Execute(cmd, this._canonicalUrls, transaction);
    }
}
