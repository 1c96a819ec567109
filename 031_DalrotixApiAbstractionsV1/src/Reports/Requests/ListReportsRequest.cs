/*
 * Immutable record that carries only the audit identifier whose reports are requested.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Requests;

public sealed record ListReportsRequest(string AuditId);
