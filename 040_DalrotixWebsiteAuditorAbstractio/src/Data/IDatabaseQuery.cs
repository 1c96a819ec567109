/*
 * Query contract that returns a result from a connection and transaction, covariant in TResult.
 */
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseQuery<out TResult>
{
    TResult Execute(IDbConnection connection, IDbTransaction transaction);
}
