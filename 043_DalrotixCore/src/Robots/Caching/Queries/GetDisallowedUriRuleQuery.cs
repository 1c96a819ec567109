using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Robots.Caching.Queries;

/// <summary>
///     Retrieves a single disallow rule by URL hash using exact match lookup
/// </summary>
public sealed class GetDisallowedUriRuleQuery : ISqliteQuery<string?>
{
    /// <summary>
    /// UriHash is the primary key, so LIMIT 1 only stops the scan early.
    /// </summary>
    private static readonly string DisallowedUriWithRuleSelectSql = """
                                                                    SELECT Rule FROM DisallowedUris WHERE UriHash = @UriHash LIMIT 1;
                                                                    """;

    private readonly GetDisallowedUriRuleQuery.QueryParams _queryParams;

    /// <summary>
    ///     Name of the query
    /// </summary>
    public string QueryName => "GetDisallowedUriRule";

    public GetDisallowedUriRuleQuery(QueryParams queryParams)
    {
        _queryParams = queryParams;
    }

    /// <summary>
    ///     Execute the query using the supplied database command
    /// </summary>
    /// <param name="command">SqliteCommand to execute query</param>
    /// <returns>Disallow rule string if found, null otherwise</returns>
    public string? Execute(SqliteCommand command)
    {
        command.Parameters.AddWithValue("@UriHash", _queryParams.UriHash);

        command.CommandText = DisallowedUriWithRuleSelectSql;

        using var reader = command.ExecuteReader();

        // The body always returns on the first row, so this acts as a single if; no row gives
        // null.
        while (reader.Read())
        {
            if (reader[0] != DBNull.Value)
            {
                // A NULL Rule column is returned as null, same as a missing row.
                return reader.GetString(0);
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// Parameters for the query
    /// </summary>
    public struct QueryParams
    {
        public required long UriHash { get; set; }
    }
}
