/*
 * Reports whether a continuable trial exists, and the three nullable strings describe that trial.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.License.Responses;

public class ContinuableTrialResponse
{
    public bool Exists { get; set; }
    public string? CloudLicenseUuid { get; set; }
    public string? SubdomainName { get; set; }
    public string? DataCenter { get; set; }
}
