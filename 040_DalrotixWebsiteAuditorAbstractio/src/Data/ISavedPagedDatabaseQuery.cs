/*
 * Query contract that also carries a page size and a page index.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface ISavedPagedDatabaseQuery<out TResult> : IDatabaseQuery<TResult>
{
    int PageSize { get; }
    int PageIndex { get; }

}
