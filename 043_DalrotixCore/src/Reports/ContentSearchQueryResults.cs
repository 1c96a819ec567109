/*
 * Carries a content-search query's outcome: a page of rows, the total, column names, headers, and
 * an error message when the query failed.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Reports;

public sealed class ContentSearchQueryResults
{
    public int Total { get; set; }

    public string Error { get; set; }

    public IEnumerable<object> Items { get; set; }

    public IEnumerable<string> Headers { get; set; }

    public IEnumerable<string> Columns { get; set; }
    
    public ContentSearchQuerySettings Settings { get; set; }
}
