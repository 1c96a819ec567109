/*
 * Contract for asynchronously producing a DalrotixConfig and for a separate update step, both
 * cancellable.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

/// <summary>
/// Builds DalrotixConfig
/// </summary>
public interface IDalrotixConfigBuilder
{
    Task<DalrotixConfig> BuildAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(CancellationToken cancellationToken = default);
}
