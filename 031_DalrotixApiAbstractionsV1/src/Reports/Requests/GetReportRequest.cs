/*
 * Immutable record that identifies one report by its audit identifier and slug, with value
 * equality.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Requests;

public sealed record GetReportRequest(string AuditId, string Slug);
