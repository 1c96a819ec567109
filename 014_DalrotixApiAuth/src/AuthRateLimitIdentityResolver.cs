/*
 * Builds the rate-limit principal for the current request: the subject id and tier, plus the start
 * of the current UTC month as the quota period. When authentication has stored an AuthContext in
 * HttpContext.Items, its principal and license tier are used. Otherwise every caller shares the
 * "unauthenticated" subject, with the tier taken from the license context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Resolves the tier-aware rate-limit identity from the existing authentication
    /// context. It does not accept caller-provided identity strings or tiers.
    /// </summary>
    public sealed class AuthRateLimitIdentityResolver : IRateLimitIdentityResolver
    {
        /// <summary>
        /// Every request that has no AuthContext is counted under this one shared id.
        /// </summary>
        public const string DefaultSubjectId = "unauthenticated";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILicenseContext _licenseContext;
        private readonly TimeProvider _timeProvider;

        public AuthRateLimitIdentityResolver(
            IHttpContextAccessor httpContextAccessor,
            ILicenseContext licenseContext,
            TimeProvider timeProvider)
        {
            _httpContextAccessor = httpContextAccessor
                ?? throw new ArgumentNullException(nameof(httpContextAccessor));
            _licenseContext = licenseContext ?? throw new ArgumentNullException(nameof(licenseContext));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        }

        public ValueTask<RateLimitPrincipal> ResolveAsync(CancellationToken cancellationToken)
        {
            var now = _timeProvider.GetUtcNow();
            // GetUtcNow has a zero offset, so Year and Month are UTC. For example, the 17th at
            // 14:05 UTC gives the 1st of that month at 00:00 UTC.
            var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
            // The `as` cast yields null both when the key is missing and when it holds some other
            // type, and both send the request down the anonymous path.
            var authContext = _httpContextAccessor.HttpContext?.Items["Dalrotix.Auth.AuthContext"] as AuthContext;

            if (authContext is not null)
            {
                var tier = MapTier(authContext.License.Tier);
                return new ValueTask<RateLimitPrincipal>(new RateLimitPrincipal(
                    authContext.Principal.SubjectId,
                    tier,
                    monthStart));
            }

            var anonymousTier = MapTier(_licenseContext.GetCurrent().Tier);
            return new ValueTask<RateLimitPrincipal>(new RateLimitPrincipal(
                DefaultSubjectId,
                anonymousTier,
                monthStart));
        }

        /// <summary>
        /// Any tier without its own mapping falls back to the Free rate-limit tier.
        /// </summary>
        private static ApiRateLimitTier MapTier(AccessTier tier)
        {
            return tier switch
            {
                AccessTier.Free => ApiRateLimitTier.Free,
                AccessTier.Pro => ApiRateLimitTier.Pro,
                AccessTier.Agency => ApiRateLimitTier.Agency,
                _ => ApiRateLimitTier.Free
            };
        }
    }
}
