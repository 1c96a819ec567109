using System.Collections.Generic;
using Dalrotix.Core.Data;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;

namespace Dalrotix.Core.WebsiteAuditor.ExcludedUrls.Commands;

/// <summary>
/// Command for inserting excluded urls into the database.
/// </summary>
public sealed class InsertExcludedUrlCommand : DatabaseCommandBase
{
    private readonly List<ExcludedUrl> _urls;

    /// <summary>
    /// Initialize a new instance of <see cref="InsertExcludedUrlCommand"/>.
    /// </summary>
    /// <param name="urls">Urls to be inserted.</param>
    public InsertExcludedUrlCommand(List<ExcludedUrl> urls)
    {
        this._urls = urls;
    }

    /// <inheritdoc/>
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Uses Insert rather than InsertWithRowId. Dapper runs the statement once per item in the
        // list, inside the transaction.
        var cmd = SqliteSqlBuilder.Insert<ExcludedUrl>();

        connection.Execute(cmd, this._urls, transaction);
    }
}
