/*
 * Declares a class with only an empty public constructor and no other members.
 */
namespace Dalrotix.Core.WebsiteAuditor.Processes;

public class PageSpeedCrawlProcess
{
    public PageSpeedCrawlProcess() { }
}
