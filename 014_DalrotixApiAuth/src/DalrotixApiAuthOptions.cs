using System;
namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Non-secret defaults for the public API trust boundary.
    /// </summary>
    public sealed class DalrotixApiAuthOptions
    {
        public const string SectionName = "ApiAuth";

        public string MetricsPrefix { get; set; } = "dalrotix.api.auth";

        /// <summary>
        /// Defaults to five minutes; none of the code shown reads this value.
        /// </summary>
        public TimeSpan SuccessCoalesceWindow { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Defaults to five minutes; none of the code shown reads this value.
        /// </summary>
        public TimeSpan LastUsedDebounce { get; set; } = TimeSpan.FromMinutes(5);
    }
}
