/*
 * Receives rows from the near-duplicate SQL query by matching column aliases. Every value column
 * except the two URLs is nullable, so a NULL column can still be mapped.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent
{
    public class DuplicateUrlItem
    {
        public string Url { get; set; }

        public string DuplicateUrl { get; set; }

        public int? DuplicateCount { get; set; }

        public int? Depth { get; set; }

        public long? Similarity { get; set; }

        public bool? Indexable { get; set; }

        public IndexableStatus? IndexableStatus { get; set; }
    }
}
