using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration.Crawler
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlerType>))]
    public enum CrawlerType
    {
        /// <summary>
        /// Browser and Bot serialize as their names through the string enum converter.
        /// </summary>
        Browser,
        Bot
    }

    /// <summary>
    /// Has no converter attribute, so it serializes as a number unless one is set elsewhere.
    /// </summary>
    public enum RateLimitExhaustionAction
    {
        /// <summary>
        /// Leaves audit in NotStarted status to be retried later
        /// </summary>
        Pause,

        /// <summary>
        /// Completes audit with current data
        /// </summary>
        Finish
    }
}
