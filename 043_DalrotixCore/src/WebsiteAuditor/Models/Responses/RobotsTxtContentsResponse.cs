/*
 * Response that holds a robots.txt fetch status and the file's text contents.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public class RobotsTxtContentsResponse
{
    public string Status { get; set; }
    public string Contents { get; set; }
}
