using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;

namespace Dalrotix.Api.Core.LostAndFound;

/// <summary>
/// Lost &amp; Found: hints and URLs that changed between an audit and its previous audit.
/// </summary>
public interface ILostAndFoundService
{
    LostAndFoundHintListResult ListHints(ListLostAndFoundHintsRequest request);

    LostAndFoundUrlSampleResult SampleUrls(SampleLostAndFoundUrlsRequest request);

    LostAndFoundUrlListResult ListUrls(ListLostAndFoundUrlsRequest request);
}
