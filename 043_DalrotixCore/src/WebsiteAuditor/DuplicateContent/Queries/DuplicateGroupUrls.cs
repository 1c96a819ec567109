/*
 * Runs a caller-supplied SQL statement once per batch of at most 25 groups, binding each batch's
 * distinct hashes and its ids as list parameters, and joins all rows in batch order; an empty
 * group list runs no query.
 */
using Dapper;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

internal static class DuplicateGroupUrls
{
    internal const int MaxGroupsPerStatement = 25;

    internal static List<TRow> Query<TGroup, TRow>(
        IDbConnection connection,
        IDbTransaction transaction,
        string sql,
        IReadOnlyList<TGroup> groups,
        Func<TGroup, long> hash,
        Func<TGroup, long> id)
    {
        var result = new List<TRow>();

        // For example, 60 groups give batches of 25, 25 and 10, so three statements run.
        foreach (var chunk in groups.Chunk(MaxGroupsPerStatement))
        {
            var @params = new
            {
                Hashes = chunk.Select(hash).Distinct().ToList(),
                Ids = chunk.Select(id).ToList()
            };

            result.AddRange(connection.Query<TRow>(sql, @params, transaction));
        }

        return result;
    }
}
