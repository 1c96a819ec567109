/*
 * Carries one cloud license identifier to be checked by the license validation call.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Authentication.Requests;

public sealed record CloudLicenseUuidValidatorRequest(string CloudLicenseUuid);
