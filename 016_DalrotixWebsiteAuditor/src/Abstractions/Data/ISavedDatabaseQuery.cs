namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>
/// A query whose result the process session stores under the query's name and hands back from
/// that store on later calls (IProcessDatabaseSession.Query).
/// </summary>
public interface ISavedDatabaseQuery<out TResult> : IDatabaseQuery<TResult>
{
}
