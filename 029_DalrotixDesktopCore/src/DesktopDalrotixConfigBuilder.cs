/*
 * Builds the desktop configuration through the base builder synchronously and returns it in
 * already-completed tasks, meeting the async builder interface without real asynchronous work.
 */
using Dalrotix.Core.IO;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Desktop.Core;

public sealed class DesktopDalrotixConfigBuilder : BaseDalrotixConfigBuilder, IDalrotixConfigBuilder
{
    /// <summary>
    /// The base receives the Desktop application type and a DesktopDirectories built from the same
    /// logger.
    /// </summary>
    public DesktopDalrotixConfigBuilder(ILokiLogger logger) : base(ApplicationType.Desktop, new DesktopDirectories(logger), logger)
    {
    }

    public Task<DalrotixConfig> BuildAsync(CancellationToken cancellationToken = default)
    {
        // Fills the base class's DalrotixConfig; if nothing was built it stays null and the
        // caller receives null.
        BuildFromConfigurations();

        return Task.FromResult(DalrotixConfig);
    }

    /// <summary>
    /// Completes at once without changing anything; the token is not observed.
    /// </summary>
    public Task UpdateAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
