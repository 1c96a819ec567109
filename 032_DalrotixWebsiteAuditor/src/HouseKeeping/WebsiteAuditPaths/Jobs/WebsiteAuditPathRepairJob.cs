using Quartz;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;
using ILogger = Serilog.ILogger;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Jobs;

/// <summary>
/// Quartz job which repairs website audit records whose <c>DataDirectoryPath</c> or
/// <c>FileDirectoryPath</c> columns are null or empty.
/// <see cref="DisallowConcurrentExecutionAttribute"/> guarantees at most one execution at a time.
/// </summary>
[DisallowConcurrentExecution]
public sealed class WebsiteAuditPathRepairJob : IJob
{
    private readonly ILogger _logger;
    private readonly IWebsiteAuditPathRepairer _pathRepairer;

    public WebsiteAuditPathRepairJob(ILokiLogger logger, IWebsiteAuditPathRepairer pathRepairer)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(pathRepairer);

        _logger = logger.ForContext(GetType());
        _pathRepairer = pathRepairer;
    }

    public Task Execute(IJobExecutionContext context)
    {
        _logger.Information("Job started");
        try
        {
            // Repair is synchronous, so a cancelled token stops it only between audits.
            _pathRepairer.Repair(context.CancellationToken);
            _logger.Information("Job completed");
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            _logger.Information("Cancelled");
        }

        return Task.CompletedTask;
    }
}
