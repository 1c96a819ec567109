/*
 * Carries one link query's outcome: the total matching rows, the requested columns and headers,
 * the converted rows, and an error message when the query failed.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Generic;

namespace Dalrotix.Core.Reports
{
    public sealed class LinkQueryResults
    {

        public int Total { get; set; }
        public string Error { get; set; }

        public IEnumerable<object> Items { get; set; }

        public IEnumerable<string> Headers { get; set; }

        public IEnumerable<string> Columns { get; set; }

        public LinkQuerySettings Settings { get; set; }
    }
}
