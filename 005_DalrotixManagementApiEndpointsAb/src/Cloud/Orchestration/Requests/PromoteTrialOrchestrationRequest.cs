/*
 * Links a trial cloud license UUID to a paid subscription license and a subdomain, and both
 * strings start empty rather than null.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Orchestration.Requests;

public sealed class PromoteTrialOrchestrationRequest
{
    public string TrialCloudLicenseUuid { get; set; } = string.Empty;
    public int PaidSubscriptionLicenseId { get; set; }
    public string SubdomainName { get; set; } = string.Empty;
}
