/*
 * A record that carries the single cloud license UUID sent to be validated.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Authentication.Requests;

public sealed record CloudLicenseUuidValidatorRequest(string CloudLicenseUuid);
