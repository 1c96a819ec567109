/*
 * Checks asynchronously whether a given cloud license identifier is accepted, and returns the
 * result as a boolean.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Authentication.Middleware;

public interface ICloudLicenseUuidValidator
{
    Task<bool> IsValid(string cloudLicenseUuid);
}
