/*
 * Describes one property by its identifier, type, display name and parent, all kept as strings.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics;

public class PropertySummary
{
    public string Property { get; set; }
    public string PropertyType { get; set; }
    public string DisplayName { get; set; }
    public string Parent { get; set; }

}
