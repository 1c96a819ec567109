/*
 * Reads every CustomDictionary row, global and host-specific alike, without filter or ordering, in
 * the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Queries;

public sealed class GetCustomDirectionariesQuery : IDatabaseQuery<IEnumerable<CustomDictionary>>
{
    public IEnumerable<CustomDictionary> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<CustomDictionary>("SELECT * FROM CustomDictionary", new { }, transaction);
    }
}
