/*
 * Pairs a group Id with a WebsiteAuditCrawlId; both default to zero.
 */
namespace Dalrotix.Core.UrlGroups.Models;

public class UrlGroupRequest
{
    public int Id { get; set; }
    public int WebsiteAuditCrawlId { get; set; }
}
