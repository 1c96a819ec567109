/*
 * Picks the accessibility engine: Axe has value 0 and so is the default, and Chrome is 1.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<AccessibilityEngine>))]
    public enum AccessibilityEngine
    {
        Axe,
        Chrome,
    }
}
