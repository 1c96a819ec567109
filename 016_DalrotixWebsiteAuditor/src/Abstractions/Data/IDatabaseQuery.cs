/*
 * A query object returning TResult from a connection and an optional transaction; it is covariant
 * in TResult.
 */
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseQuery<out TResult>
{
	public TResult Execute(IDbConnection connection, IDbTransaction? transaction);
}
