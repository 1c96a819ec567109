/*
 * Options for saving HTML. SaveType goes through JsonStringEnumMemberConverter, AddIndexFile
 * starts true, SaveDirectory starts empty, and both selector strings start null.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public class HtmlSaveConfiguration
    {
        [JsonConverter(typeof(JsonStringEnumMemberConverter<HtmlSaveType>))]
        public HtmlSaveType SaveType { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool AddIndexFile { get; set; } = true;

        public string SaveDirectory { get; set; } = string.Empty;

        public string CssSelector { get; set; }

        public string NotCssSelectors { get; set; }
    }
}
