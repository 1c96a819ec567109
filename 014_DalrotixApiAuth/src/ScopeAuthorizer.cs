/*
 * Answers authorization checks against an AuthContext: whether the principal holds an exact scope,
 * and whether the license tier meets a minimum.
 */
using System;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    public sealed class ScopeAuthorizer : IScopeAuthorizer
    {
        public bool HasScope(AuthContext context, string requiredScope)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentException.ThrowIfNullOrWhiteSpace(requiredScope);
            // The scope must be in the principal's set; no expansion or wildcard matching happens
            // here.
            return context.Principal.Scopes.Contains(requiredScope);
        }

        public bool HasTier(AuthContext context, AccessTier minimumTier)
        {
            ArgumentNullException.ThrowIfNull(context);
            // This compares the enum's numeric values, so it depends on AccessTier values rising
            // with privilege.
            return context.License.Tier >= minimumTier;
        }
    }
}
