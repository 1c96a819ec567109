/*
 * Inserts UrlListUrl records within the caller's transaction. Given the list as its parameter,
 * Dapper runs the INSERT once for each record, binding that record's Url property to @Url, and
 * returns the total affected-row count.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Commands;

public sealed class InsertUrlListUrlsCommand : IDapperCommand<int>
{
    private readonly IReadOnlyList<UrlListUrl> _urlListUrls;

    public InsertUrlListUrlsCommand(IReadOnlyList<UrlListUrl> bulkUrlRecords)
    {
        // A null list is rejected here, so Execute can rely on the list existing.
        _urlListUrls = bulkUrlRecords ?? throw new ArgumentNullException(nameof(bulkUrlRecords));
    }

    public string CommandName { get; } = "InsertUrls";

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // An empty list returns 0 without touching the database.
        if (!_urlListUrls.Any())
        {
            return 0;
        }

        const string sql = """
            INSERT INTO UrlListUrl (Url)
            VALUES (@Url)
            """;

        var rowsAffected = connection.Execute(sql,
            param: _urlListUrls,
            transaction: transaction);

        return rowsAffected;
    }
}
