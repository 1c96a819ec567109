/*
 * Query contract that is given only a connection, with no transaction.
 */
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseQueryWithAttach<out TResult>
{
    TResult Execute(IDbConnection connection);
}
