/*
 * Extends Link with UrlRank and redeclares Href and AnchorText as required, so initializers must
 * set both.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
    public class IncomingLink : Link
    {
        public IncomingLink()
        {
        }
     
        public required string Href { get; set; }
        
        public required string AnchorText { get; set; }
        
        public int UrlRank { get; set; }
    }
}
