/*
 * Adds a create-or-update call to the application manager, keyed by client id.
 */
using OpenIddict.Abstractions;

namespace Dalrotix.Api.Auth.OpenIddict;

public static class OpenIddictApplicationManagerExtensions
{
    /// <summary>
    /// Returns true when no application had the client id and one was created, and false when the
    /// existing one was overwritten with the descriptor.
    /// </summary>
    public static async Task<bool> UpsertAsync(
        this IOpenIddictApplicationManager manager,
        string clientId,
        OpenIddictApplicationDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(descriptor);

        var existing = await manager.FindByClientIdAsync(clientId, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            await manager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);
            return true;
        }

        await manager.UpdateAsync(existing, descriptor, cancellationToken).ConfigureAwait(false);
        return false;
    }
}
