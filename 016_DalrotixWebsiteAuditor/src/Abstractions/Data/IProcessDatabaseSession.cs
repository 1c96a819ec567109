/*
 * Adds a Query overload that takes an ISavedDatabaseQuery to the base session.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IProcessDatabaseSession : IDatabaseSession
{
	public TResult Query<TResult>(ISavedDatabaseQuery<TResult> query);
}
