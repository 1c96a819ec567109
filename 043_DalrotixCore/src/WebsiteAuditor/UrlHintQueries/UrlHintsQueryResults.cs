/*
 * Holds the output of a URL hint query: a total count, column names and dynamically typed rows.
 * The constructor creates both lists empty, so they start non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Core.WebsiteAuditor.UrlHintQueries;

public class UrlHintsQueryResults
{
    public int Total { get; set; }

    public List<string> Columns { get; set; }

    public List<dynamic> Items { get; set; }

    public UrlHintsQueryResults()
    {
        this.Columns = [];
        this.Items = [];
    }
}
