/*
 * Carries the outcome of one report query: a total count, the row items with their headers and
 * column names, an error text, the settings used, a hint and a missing-URL-data flag.
 */
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Reports
{
    public sealed class ReportQueryResults
    {
        public int Total { get; set; }

        public string Error { get; set; }

        public IEnumerable<object> Items { get; set; }

        public IEnumerable<string> Headers { get; set; }

        public IEnumerable<string> Columns { get; set; }

        public ReportQuerySettings<UrlResource> Settings { get; set; }
        
        public Hint Hint { get; set; }

        public bool IsMissingUrlData
        {
            get; set;
        }
    }
}
