using Microsoft.AspNetCore.Http;
using OpenFeature.Model;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.FeatureFlags.Client;

namespace Dalrotix.Api.Auth.FeatureFlags;

/// <summary>
/// Auth-flavour <see cref="IFlagContextProvider"/>: projects the targeting
/// key from the per-request <see cref="AuthContext"/>, so flag evaluation
/// sees a stable identity for authenticated traffic. Unauthenticated
/// requests get an evaluation context without a targeting key.
/// </summary>
public sealed class AuthContextFlagContextProvider(IHttpContextAccessor httpContextAccessor) : IFlagContextProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor =
        httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));

    public EvaluationContext GetContext()
    {
        // Items holds the AuthContext under this exact key; a different key or a non-AuthContext
        // value yields no targeting key.
        var authCtx = _httpContextAccessor.HttpContext?.Items["Dalrotix.Auth.AuthContext"] as AuthContext;
        var subject = authCtx?.Principal.SubjectId;

        // Empty context if the request is unauthenticated.
        var builder = EvaluationContext.Builder();
        // A null or empty subject is never set as the targeting key, so anonymous evaluations
        // share no identity.
        if (!string.IsNullOrEmpty(subject))
        {
            builder.SetTargetingKey(subject);
        }

        return builder.Build();
    }
}
