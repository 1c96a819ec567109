/*
 * One segment rule: a field name, a comparison value and the operator that joins them.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Segments
{
    public class UrlSegmentRule
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public PredicateOperator Operator { get; set; }
    }
}
