/*
 * A query that also carries a page size and a page index.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface ISavedPagedDatabaseQuery<out TResult> : IDatabaseQuery<TResult>
{
	public int PageSize { get; }
	public int PageIndex { get; }
}
