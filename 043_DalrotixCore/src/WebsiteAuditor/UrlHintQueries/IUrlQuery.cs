/*
 * Database query keyed by URL hash, paged through Init.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.UrlHintQueries;

public interface IUrlQuery<out T> : IDatabaseQuery<T>
{
    void Init(long urlHash, int pageIndex, int pageSize);
}
