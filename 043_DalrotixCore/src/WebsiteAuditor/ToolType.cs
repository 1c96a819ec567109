/*
 * Tool kinds, where WebsiteAuditor is the only member and the zero default.
 */
namespace Dalrotix.Core.WebsiteAuditor
{
    public enum ToolType
    {
        WebsiteAuditor,
    }
}
