/*
 * Extends the database session with a query overload for ISavedDatabaseQuery objects.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IProcessDatabaseSession : IDatabaseSession
{
    TResult Query<TResult>(ISavedDatabaseQuery<TResult> query);
}
