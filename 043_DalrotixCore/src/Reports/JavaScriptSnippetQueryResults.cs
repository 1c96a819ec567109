/*
 * Carries one page of snippet query output: the matching count, the rows as dynamic dictionaries,
 * column names and display headers, or an Error message when the query failed.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Reports
{
    public sealed class JavaScriptSnippetQueryResults
    {
        public int Total { get; set; }
        public string Error { get; set; }
        public IEnumerable<dynamic> Items { get; set; }
        public IEnumerable<string> Headers { get; set; }
        public IEnumerable<string> Columns { get; set; }
        public JavaScriptSnippetQuerySettings Settings { get; set; }
    }
}
