/*
 * Pairs a report column attribute with a property name string.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Reports
{
    public class DataItem
    {
        public ReportColumnAttribute Attribute { get; set; }
        
        public string Prop { get; set; }

    }
}
