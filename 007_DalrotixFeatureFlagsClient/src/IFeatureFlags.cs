using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Domain-scoped feature-flag accessor.
/// </summary>
public interface IFeatureFlags
{
    Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an explicit context for a single call, in place of any domain context provider.
    /// </summary>
    Task<bool> IsEnabledAsync(string key, EvaluationContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Supplies the evaluation context for a domain.
/// </summary>
public interface IFlagContextProvider
{
    /// <summary>
    /// Called by the accessor for evaluations that have no explicit context; it is resolved per
    /// domain and may be absent.
    /// </summary>
    EvaluationContext GetContext();
}
