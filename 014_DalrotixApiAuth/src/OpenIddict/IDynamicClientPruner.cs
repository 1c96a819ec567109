namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Clears Dynamic Client Registration registrations left unused.
/// </summary>
public interface IDynamicClientPruner
{
    /// <summary>
    /// Prunes registrations created before <paramref name="createdBeforeUtc"/>.
    /// Returns how many were removed.
    /// </summary>
    Task<int> PruneOlderThanAsync(DateTimeOffset createdBeforeUtc, CancellationToken cancellationToken);
}
