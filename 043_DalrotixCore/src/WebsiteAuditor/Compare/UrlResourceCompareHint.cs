/*
 * Comparison figures for one hint across two audits: a value for each audit, plus New and Fixed
 * counts.
 */
namespace Dalrotix.Core.WebsiteAuditor.Compare
{

    public class UrlResourceCompareHint
    {

        public string HintId { get; set; }
        public int AuditOne { get; set; }
        public int AuditTwo { get; set; }
        public int New { get; set; }
        public int Fixed { get; set; }

    }

}
