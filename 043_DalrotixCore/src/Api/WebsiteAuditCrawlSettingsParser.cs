/*
 * Declares a public class that has no members, fields or behaviour of its own.
 */
namespace Dalrotix.Core.Api;

public class WebsiteAuditCrawlSettingsParser
{

}
