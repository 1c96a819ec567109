/*
 * Declares a sealed request class with no members beyond an empty parameterless constructor.
 */
namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Features.Requests;

public sealed class FetchFeaturesRequest
{
    public FetchFeaturesRequest()
    {
    }
}
