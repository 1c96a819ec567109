using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// How queued audits are picked when running audits concurrently.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ConcurrentAuditQueue>))]
    public enum ConcurrentAuditQueue
    {
        /// <summary>
        /// Names are stored as strings in JSON; renaming breaks saved settings.
        /// </summary>
        FirstInFirstOut = 0,
        NextBasedOnAvailableThreads = 1
    }
}
