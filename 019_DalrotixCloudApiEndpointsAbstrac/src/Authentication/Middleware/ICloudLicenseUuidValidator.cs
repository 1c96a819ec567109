/*
 * Declares an async check that reports whether a given cloud license UUID string is valid.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Authentication.Middleware;

public interface ICloudLicenseUuidValidator
{
    public Task<bool> IsValid(string cloudLicenseUuid);
}
