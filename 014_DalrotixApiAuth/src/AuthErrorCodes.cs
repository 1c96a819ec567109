/*
 * Exposes each error code as a lowercase snake_case `const` string, so the compiler copies the
 * value into every assembly that uses it, and those assemblies must be rebuilt to see a change.
 */
namespace Dalrotix.Api.Auth;

/// <summary>
/// String identifiers for authentication/authorization error responses.
/// </summary>
public static class AuthErrorCodes
{
    public const string InvalidCredentials = "invalid_credentials";
        public const string InvalidToken = "invalid_token";
        public const string InvalidRequest = "invalid_request";
        public const string InsufficientScope = "insufficient_scope";
        public const string TierQuotaExceeded = "tier_quota_exceeded";
        public const string RateLimitExceeded = "rate_limit_exceeded";
        public const string ForbiddenRemoteOrigin = "forbidden_remote_origin";
}
