/*
 * Contract for asynchronously building a DalrotixConfig and for running an update, both
 * cancellable.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration
{
    public interface IDalrotixConfigBuilder
    {
        Task<DalrotixConfig> BuildAsync(CancellationToken cancellationToken = default);
        Task UpdateAsync(CancellationToken cancellationToken = default);
    }
}
