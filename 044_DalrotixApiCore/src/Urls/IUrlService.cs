using Dalrotix.Api.Abstractions.V1.Urls.Requests;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// URL rows of a finished audit: filtered queries and single-URL reads.
/// </summary>
public interface IUrlService
{
    UrlQueryResult Query(QueryUrlsRequest request);

    IReadOnlyDictionary<string, object?> Get(GetUrlRequest request);
}
