/*
 * Immutable record pairing a report identifier with its title and description.
 */
namespace Dalrotix.Core.Api.Reports;

public sealed record ReportInfo(string Report, string Title, string Description);
