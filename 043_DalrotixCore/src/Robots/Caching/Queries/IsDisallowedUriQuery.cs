using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Robots.Caching.Queries;

public sealed class IsDisallowedUriQuery : ISqliteQuery<bool>
{
    /// <summary>
    /// EXISTS always yields exactly one row with 0 or 1, which SQLite returns as a long.
    /// </summary>
    private static readonly string DisallowedUriSelectSql = "SELECT EXISTS(SELECT 1 FROM DisallowedUris WHERE UriHash = @UriHash)";

    private readonly IsDisallowedUriQuery.QueryParams _queryParams;

    /// <summary>
    ///     Name of the query
    /// </summary>
    public string QueryName => "IsDisallowedUri";

    public IsDisallowedUriQuery(QueryParams queryParams)
    {
        _queryParams = queryParams;
    }

    /// <summary>
    ///     Execute the query using the supplied database command
    /// </summary>
    /// <param name="command">SqliteCommand to execute query</param>
    /// <returns>Whether function succeeded or not</returns>
    public bool Execute(SqliteCommand command)
    {
        command.CommandText = DisallowedUriSelectSql;
        command.Parameters.AddWithValue("@UriHash", _queryParams.UriHash);

        var result = command.ExecuteScalar();
        // The cast assumes the 64-bit integer that SQLite returns for integer results.
        return result != null && (long)result == 1;
    }

    /// <summary>
    /// Parameters for the query
    /// </summary>
    public struct QueryParams
    {
        public required long UriHash { get; set; }
    }
}
