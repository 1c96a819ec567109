/*
 * Returns one page of spelling-error query output with its total, error text, headers, columns and
 * the settings used.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.SpellCheck
{
    public sealed record SpellingErrorsQueryResults
    {
        public int Total { get; set; }
        public string Error { get; set; }
        public IEnumerable<object> Items { get; set; }
        public IEnumerable<string> Headers { get; set; }
        public IEnumerable<string> Columns { get; set; }
        public SpellingErrorsQuerySettings Settings { get; set; }
    }
}
