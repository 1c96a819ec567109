using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// Describes the available ways of handling audits in the crawl queue, in a concurrent state.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ConcurrentAuditQueue>))]
    public enum ConcurrentAuditQueue
    {
        /// <summary>
        /// First in, first out
        /// </summary>
        FirstInFirstOut,

        /// <summary>
        /// Proceeds with the next crawl job if enough HTML threads/Chrome Instances are available
        /// This may mean that the job that is next in line gets skipped over until enough threads become available.
        /// It's more efficient than FirstInFirstOut (see above) since it allows for it to use more threads at one time.
        /// </summary>
        NextBasedOnAvailableThreads
    }
}
