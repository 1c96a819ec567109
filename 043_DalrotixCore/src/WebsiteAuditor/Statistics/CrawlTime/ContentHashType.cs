/*
 * Page fields whose hashes are tracked, including title plus meta description.
 */
namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

public enum ContentHashType
{
    BodyText,
    Title,
    MetaDescription,
    H1,
    TitleAndMetaDescription,
}
