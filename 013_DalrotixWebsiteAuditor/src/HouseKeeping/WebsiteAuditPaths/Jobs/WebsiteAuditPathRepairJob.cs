/*
 * Quartz job that runs the path repair once per trigger firing, passes it the scheduler's
 * cancellation token, and logs start, completion and cancellation. An OperationCanceledException
 * thrown while that token is signalled is logged and swallowed. Any other exception is logged as
 * fatal and rethrown so Quartz sees the failure. The attribute keeps two firings from running at
 * once.
 */
using Quartz;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Jobs;

[DisallowConcurrentExecution]
public sealed class WebsiteAuditPathRepairJob : IJob
{
  private readonly ILokiLogger _logger;
  private readonly IWebsiteAuditPathRepairer _pathRepairer;

  public WebsiteAuditPathRepairJob(
    ILokiLogger logger,
    IWebsiteAuditPathRepairer pathRepairer)
  {
    ArgumentNullException.ThrowIfNull(logger);
    ArgumentNullException.ThrowIfNull(pathRepairer);

    _logger = logger;
    _pathRepairer = pathRepairer;
  }

  public Task Execute(IJobExecutionContext context)
  {
    _logger.Information("[WebsiteAuditPathRepairJob.Execute] Job started");

    try
    {
      _pathRepairer.Repair(context.CancellationToken);

      _logger.Information("[WebsiteAuditPathRepairJob.Execute] Job completed");
    }
    catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
    {
      _logger.Information("[WebsiteAuditPathRepairJob.Execute] Cancelled");
    }
    catch (Exception ex)
    {
      _logger.Fatal(ex, "[WebsiteAuditPathRepairJob.Execute] Unexpected error");
      throw;
    }

    // Repair runs synchronously, so by this point the work is done and an already completed task
    // is returned.
    return Task.CompletedTask;
  }
}
