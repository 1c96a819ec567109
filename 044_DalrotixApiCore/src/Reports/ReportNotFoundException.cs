/*
 * Exception for a report slug that cannot be served, carrying the slug.
 */
namespace Dalrotix.Api.Core.Reports;

public sealed class ReportNotFoundException : Exception
{
    public ReportNotFoundException(string slug) : base($"Report '{slug}' was not found.")
    {
        Slug = slug;
    }

    public string Slug { get; }
}
