/*
 * A record that carries only the true or false result of a cloud license UUID check.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Authentication.Responses;

public sealed record CloudLicenseUuidValidatorResponse(bool IsValid);
