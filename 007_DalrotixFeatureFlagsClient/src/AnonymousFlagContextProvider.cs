using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Default context provider — evaluates flags anonymously (no user targeting).
/// To turn on targeting, register an <see cref="IFlagContextProvider"/> that
/// resolves the caller's principal.
/// </summary>
public sealed class AnonymousFlagContextProvider : IFlagContextProvider
{
    /// <summary>
    /// With an empty context, all callers share one cache entry for each flag.
    /// </summary>
    public EvaluationContext GetContext() => EvaluationContext.Empty;
}
