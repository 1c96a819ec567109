/*
 * Pairs a website audit id with a new directory path string.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
    public class WebsiteAuditMoveRequest
    {
        public long WebsiteAuditId { get; set; }

        public string NewDirectory { get; set; }
    }
}
