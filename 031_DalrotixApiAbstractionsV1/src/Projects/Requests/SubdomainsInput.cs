/*
 * Carries the subdomain mode as a plain, unchecked string.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record SubdomainsInput(string Mode);
