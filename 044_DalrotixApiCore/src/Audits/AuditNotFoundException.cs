/*
 * Thrown when no audit matches the given id; it keeps that id.
 */
namespace Dalrotix.Api.Core.Audits;

public sealed class AuditNotFoundException(string id) : Exception($"Audit '{id}' was not found.")
{
    public string Id { get; } = id;
}
