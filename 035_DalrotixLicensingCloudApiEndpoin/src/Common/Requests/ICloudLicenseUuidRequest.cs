/*
 * Requests that carry a cloud license identifier implement this shared contract, so code can read
 * or set the identifier on any of them.
 */
namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Common.Requests;

public interface ICloudLicenseUuidRequest
{
    public string CloudLicenseUuid { get; set; }
}
