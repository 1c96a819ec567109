/*
 * Page-load point to wait for in Chrome navigation; Load is 0 and the default, and
 * InteractiveTime, listed last, is 4.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<WaitUntilChromeNavigation>))]
    public enum WaitUntilChromeNavigation
    {
        Load,
        DOMContentLoaded,
        Networkidle0,
        Networkidle2,
        InteractiveTime,
    }
}
