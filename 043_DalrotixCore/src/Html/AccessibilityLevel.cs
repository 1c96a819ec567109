/*
 * Accessibility level with None at zero, so an unset field reads as None; Level1 to Level3 follow
 * as 1 to 3.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Html
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumMemberConverter<AccessibilityLevel>))]
    public enum AccessibilityLevel
    {
        None,
        Level1,
        Level2,
        Level3
    }
}
