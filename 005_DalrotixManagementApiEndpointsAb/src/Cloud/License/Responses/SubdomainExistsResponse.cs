/*
 * Pairs a queried subdomain with a flag saying whether that subdomain exists.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.License.Responses;

public class SubdomainExistsResponse
{
    public string Subdomain { get; set; } = null!;
    public bool Exists { get; set; }
}
