/*
 * Answers whether the LinkStats table holds a row for a given HrefHash. The caller sets the hash
 * in QueryParams when constructing the query, then hands a SqliteCommand to Execute.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Queries;

public sealed class ContainsLinkStatsByHrefHashQuery : ISqliteQuery<bool>
{
    private readonly QueryParams _queryParams;
    
    private static readonly string Sql = """
                                         SELECT EXISTS(SELECT 1 FROM LinkStats WHERE HrefHash = @HrefHash)
                                         """;

    public string QueryName => nameof(ContainsLinkStatsByHrefHashQuery);

    public ContainsLinkStatsByHrefHashQuery(QueryParams queryParams) => 
        _queryParams = queryParams;
    
    public bool Execute(SqliteCommand command)
    {
        command.CommandText = Sql;
        command.Parameters.AddWithValue("@HrefHash", _queryParams.HrefHash);

        var value = command.ExecuteScalar();

        // The EXISTS result arrives as a long 0 or 1, so the cast holds; null falls through to
        // false.
        if (value != null)
        {
            return (long) value == 1;
        }

        return false;
    }

    public struct QueryParams
    {
        public long HrefHash { get; set; }
    }
}
