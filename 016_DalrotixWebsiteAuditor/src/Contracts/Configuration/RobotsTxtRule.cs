/*
 * Unlike its neighbours, this enum has no converter attribute; Respect (0) is its default.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public enum RobotsTxtRule
    {
        Respect,
        Ignore,
        IgnoreAndReport,
    }
}
