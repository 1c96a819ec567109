/*
 * Carries the yes-or-no answer from a cloud license identifier validation.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Authentication.Responses;

public sealed record CloudLicenseUuidValidatorResponse(bool IsValid);
