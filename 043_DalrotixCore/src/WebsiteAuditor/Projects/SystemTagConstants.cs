/*
 * Holds two tag names as public static string fields, each equal to its field name.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects;

public static class SystemTagConstants
{
    public static string ChromeCrawler = "ChromeCrawler";
    public static string HtmlCrawler = "HtmlCrawler";
}
