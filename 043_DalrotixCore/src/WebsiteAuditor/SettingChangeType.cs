/*
 * How a setting differs between two sets: same, changed, added or removed.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public enum SettingChangeType
{
    Same,
    Changed,
    Added,
    Removed
}
