/*
 * Runs a one-time rebuild of website audit data in the background when the host starts.
 * ExecuteAsync yields first and then calls the static rebuild synchronously. Cancellation and
 * disposal exceptions end it quietly, while any other exception is logged as fatal and the service
 * just finishes.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Core.Api.Data;
using System.Threading;

namespace Dalrotix.Core.HistoricalAuditData;

public class HistoricalDataBackgroundService : BackgroundService
{
    private readonly ILogger _logger;

    public HistoricalDataBackgroundService(ILogger logger)
    {
        // ForContext tags every event from this logger with the concrete type as its source
        // context.
        _logger = logger.ForContext(GetType());
    }

    public override async Task StartAsync(CancellationToken stoppingToken)
    {
        await base.StartAsync(stoppingToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        await base.StopAsync(stoppingToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yielding makes ExecuteAsync hand back an incomplete task, so the host's start-up
        // continues while the rebuild runs.
        await Task.Yield();

        _logger.Information("HistoricalDataBackgroundService Started"); 

        try
        { 
            HistoricalDataFetcher.RebuildWebsiteAuditData();
        }
        catch (OperationCanceledException)
        {
            //  aborting app
        }
        catch (ObjectDisposedException)
        {
            //  aborting app
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "Error Starting up HistoricalDataBackgroundService");
        } 

        return;
    }
}
