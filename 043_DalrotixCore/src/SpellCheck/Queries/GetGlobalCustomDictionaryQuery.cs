using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Queries;

/// <summary>
/// Loads the single custom dictionary shared by the whole audit.
/// </summary>
public sealed class GetGlobalCustomDictionaryQuery : IDatabaseQuery<CustomDictionary>
{
    public CustomDictionary Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Global custom dictionaries belong to an entire audit - they don't belong to a domain
        const string sql = @"SELECT * FROM CustomDictionary WHERE Host IS NULL LIMIT 1;";

        // Returns null when no global dictionary exists; with several, LIMIT 1 picks an arbitrary
        // one.
        return connection.Query<CustomDictionary>(sql, transaction: transaction).FirstOrDefault();
    }

}
