using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// The kind of crawler used for an audit.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlerType>))]
    public enum CrawlerType
    {
        /// <summary>
        /// Stored by name through the string converter, so renames affect saved configurations.
        /// </summary>
        Browser = 0,
        Bot = 1
    }
}
