/*
 * Lets any request type expose a settable cloud license UUID through one shared contract.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Common.Requests;

public interface ICloudLicenseUuidRequest
{
    string CloudLicenseUuid { get; set; }
}
