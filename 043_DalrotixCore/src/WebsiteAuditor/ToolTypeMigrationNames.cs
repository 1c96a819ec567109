/*
 * Exposes one constant string whose value equals its own name.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public class ToolTypeMigrationNames
{
    public const string WebsiteAuditor = "WebsiteAuditor";
}
