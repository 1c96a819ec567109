/*
 * Which form of a page is saved: Html (0, the default), Body (1) or Text (2).
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<HtmlSaveType>))]
    public enum HtmlSaveType
    {
        Html,
        Body,
        Text,
    }
}
