/*
 * Holds per-tier monthly request caps bound from configuration, and provides a quota service that
 * permits everything.
 */
using System.Collections.Generic;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    public sealed class MonthlyQuotas
    {
        public const string SectionName = "ApiAuth:MonthlyQuotas";
        public Dictionary<AccessTier, int> Caps { get; init; } = new();

        /// <summary>
        /// A missing tier or a cap of zero or below means no cap: 0 or -5 both yield null.
        /// </summary>
        public int? CapFor(AccessTier tier) =>
            Caps.TryGetValue(tier, out int cap) && cap > 0 ? cap : null;
    }
    /// <summary>
    /// This implementation always returns Allow and records nothing, so no quota is ever enforced.
    /// </summary>
    public sealed class NullTierQuotaService : ITierQuotaService
    {
        public System.Threading.Tasks.ValueTask<QuotaDecision> CheckAsync(AuthContext context, RateLimitCategory category, System.Threading.CancellationToken cancellationToken) => System.Threading.Tasks.ValueTask.FromResult(QuotaDecision.Allow);
        public System.Threading.Tasks.ValueTask RecordAsync(AuthContext context, RateLimitCategory category, System.Threading.CancellationToken cancellationToken) => System.Threading.Tasks.ValueTask.CompletedTask;
    }
}
