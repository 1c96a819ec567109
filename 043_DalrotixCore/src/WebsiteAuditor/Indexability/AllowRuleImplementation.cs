/*
 * Lists three ways of applying Allow rules; Standard is the default.
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    public enum AllowRuleImplementation
    {
        Standard,
        AllowOverrides,
        MoreSpecific
    }
}
