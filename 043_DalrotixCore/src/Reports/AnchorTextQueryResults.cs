namespace Dalrotix.Core.Reports;

public sealed class AnchorTextQueryResults
{
    // Total to ignore the potential limit, e.g. for Anchor Text with subqueries
    public int Total { get; set; }

    public string? Error { get; set; }

    public IEnumerable<object>? Items { get; set; }

    public IEnumerable<string>? Headers { get; set; }

    public IEnumerable<string>? Columns { get; set; }

    public AnchorTextQuerySettings? Settings { get; set; }
}
