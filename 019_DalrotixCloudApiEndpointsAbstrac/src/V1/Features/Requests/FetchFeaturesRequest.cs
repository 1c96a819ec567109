namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Features.Requests;

/// <summary>
/// An empty request to use a marker for the fetch cloud features route handler.
/// </summary>
public sealed class FetchFeaturesRequest
{
}
