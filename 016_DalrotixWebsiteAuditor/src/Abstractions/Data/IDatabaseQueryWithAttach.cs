/*
 * Query variant that gets only a connection; IDatabaseSession.QueryWithAttach accepts it.
 */
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseQueryWithAttach<out TResult>
{
	public TResult Execute(IDbConnection connection);
}
