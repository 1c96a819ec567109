/*
 * Runs export and import jobs on the thread pool and streams each job's lifecycle to SignalR
 * clients grouped by job Id. Every public Do* method follows the same steps: create an
 * ExporterTask with a new Guid Id, subscribe the hub-forwarding handlers, register it in the
 * running-task map, capture an OperationContext, and start the matching private *Async worker with
 * execution-context flow suppressed. Each worker waits the notification delay, opens a telemetry
 * operation, runs the caller's delegate and reports its outcome through the task's events.
 * FinishOperation always removes the task from the map, so Cancel only reaches jobs that are still
 * in flight.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Monitoring;
using Dalrotix.Core.SignalR.Hubs;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

namespace Dalrotix.Core.SignalR;

/// <summary>
/// The running-task map is the only mutable state, and it is a ConcurrentDictionary, so the Do*
/// methods, the workers' finally blocks and Cancel can run on different threads.
/// </summary>
public class ExporterTaskManager
{
    /// <summary>
    /// Serilog message template whose CorrelationId property is filled with the task Id when a
    /// Google Sheets export fails.
    /// </summary>
    internal const string GoogleSheetsExportFailedTemplate = "An error occurred whilst exporting to Google Sheets for {CorrelationId}";

    private readonly IHubContext<ExporterTaskHub> _hubContext;
    private readonly ILogger _logger;
    /// <summary>
    /// Wait applied before any Started event and, for imports, between progress steps.
    /// </summary>
    private readonly TimeSpan _notificationDelay;
    /// <summary>
    /// Keyed by task Id with ordinal comparison; an entry lives from just before the worker starts
    /// until FinishOperation removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExporterTask> _runningTasks;

    /// <summary>
    /// Production entry point with a fixed five-second notification delay.
    /// </summary>
    public ExporterTaskManager(IHubContext<ExporterTaskHub> hubContext, ILogger logger)
        : this(hubContext, logger, TimeSpan.FromSeconds(5)) { }

    /// <summary>
    /// Lets callers in the same assembly choose the delay, for example zero so the workers start
    /// without waiting.
    /// </summary>
    internal ExporterTaskManager(IHubContext<ExporterTaskHub> hubContext, ILogger logger, TimeSpan notificationDelay)
    {
        _notificationDelay = notificationDelay;
        _hubContext = hubContext;
        // Tags every log event from this manager with its source type.
        _logger = logger.ForContext(GetType());
        _runningTasks = new ConcurrentDictionary<string, ExporterTask>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns as soon as the worker is queued; the caller gets the task (and its Id) while the
    /// export is still pending, and isConnectedToServer is passed through unchanged to the
    /// completion report.
    /// </summary>
    public ExporterTask DoSitemapExport(bool isConnectedToServer, Func<ExporterTask, string> taskToRun)
    {
        // A fresh Guid string makes a collision with an existing key practically impossible, so
        // the ignored TryAdd result does not matter.
        var task = new ExporterTask(Guid.NewGuid().ToString(), _logger);

        // Handlers are attached before the worker starts, so no event raised by the worker can be
        // missed.
        BroadcastTaskStatus(task);

        _runningTasks.TryAdd(task.Id, task);

        // We can't spin off Tasks from a stable correlation ID in MDC because it pollutes sub tasks that MIGHT get picked up
        // or might not, so we have to force it so it is known
        // we need to have the correlation ID on file, and refer to it in the subsequent Tasks
        var context = OperationContext.Capture(task.Id);

        // SuppressFlow throws when flow is already suppressed, so the ternary only calls it when
        // needed; while suppressed, Task.Run does not copy ambient AsyncLocal state into the
        // worker, which is why the context is passed explicitly.
        using (ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow())
        {
            // The using block ends after Task.Run has queued the work, which restores flow for the
            // caller before it receives the task.
            task.RunningTask = Task.Run(async () => await DoSitemapExportAsync(task, taskToRun, isConnectedToServer, context));
            return task;
        }
    }

    /// <summary>
    /// Same start-up sequence as the sitemap export; completion is only reported when the delegate
    /// returns a non-empty string.
    /// </summary>
    public ExporterTask DoExport(Func<ExporterTask, string> taskToRun)
    {
        var task = new ExporterTask(Guid.NewGuid().ToString(), _logger);

        BroadcastTaskStatus(task);

        _runningTasks.TryAdd(task.Id, task);

        // We can't spin off Tasks from a stable correlation ID in MDC because it pollutes sub tasks that MIGHT get picked up
        // or might not, so we have to force it so it is known
        // we need to have the correlation ID on file, and refer to it in the subsequent Tasks
        var context = OperationContext.Capture(task.Id);

        using (ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow())
        {
            task.RunningTask = Task.Run(async () => await DoExportAsync(task, taskToRun, context));
            return task;
        }
    }

    /// <summary>
    /// Same start-up sequence; the delegate returns an upload result instead of a string, and
    /// failures are translated into user-facing messages.
    /// </summary>
    public ExporterTask DoGoogleSheetsExport(Func<ExporterTask, GoogleSheetsUploadResult> taskToRun)
    {
        var task = new ExporterTask(Guid.NewGuid().ToString(), _logger);

        BroadcastTaskStatus(task);

        _runningTasks.TryAdd(task.Id, task);

        // We can't spin off Tasks from a stable correlation ID in MDC because it pollutes sub tasks that MIGHT get picked up
        // or might not, so we have to force it so it is known
        // we need to have the correlation ID on file, and refer to it in the subsequent Tasks
        var context = OperationContext.Capture(task.Id);

        using (ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow())
        {
            task.RunningTask = Task.Run(async () => await DoGoogleSheetsExportAsync(task, taskToRun, context));
            return task;
        }
    }

    /// <summary>
    /// Same start-up sequence, but the worker raises AuditExportStarted instead of ExportStarted.
    /// </summary>
    public ExporterTask DoAuditExport(Func<ExporterTask, string> taskToRun)
    {
        var task = new ExporterTask(Guid.NewGuid().ToString(), _logger);

        BroadcastTaskStatus(task);

        _runningTasks.TryAdd(task.Id, task);

        // We can't spin off Tasks from a stable correlation ID in MDC because it pollutes sub tasks that MIGHT get picked up
        // or might not, so we have to force it so it is known
        // we need to have the correlation ID on file, and refer to it in the subsequent Tasks
        var context = OperationContext.Capture(task.Id);

        using (ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow())
        {
            task.RunningTask = Task.Run(async () => await DoAuditExportAsync(task, taskToRun, context));
            return task;
        }
    }

    /// <summary>
    /// Same start-up sequence; the worker reports import progress steps before calling the
    /// delegate.
    /// </summary>
    public ExporterTask DoImport(Func<ExporterTask, dynamic> taskToRun)
    {
        var task = new ExporterTask(Guid.NewGuid().ToString(), _logger);

        BroadcastTaskStatus(task);

        _runningTasks.TryAdd(task.Id, task);

        // We can't spin off Tasks from a stable correlation ID in MDC because it pollutes sub tasks that MIGHT get picked up
        // or might not, so we have to force it so it is known
        // we need to have the correlation ID on file, and refer to it in the subsequent Tasks
        var context = OperationContext.Capture(task.Id);

        using (ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow())
        {
            task.RunningTask = Task.Run(async () => await DoImportAsync(task, taskToRun, context));
            return task;
        }
    }

    /// <summary>
    /// Outer try covers the delay, telemetry start and start events; the inner try covers only the
    /// caller's delegate, so delegate failures become task errors while failures elsewhere fault
    /// RunningTask after the finally block runs.
    /// </summary>
    private async Task DoSitemapExportAsync(ExporterTask task, Func<ExporterTask, string> taskToRun, bool isConnectedToServer, OperationContext context)
    {
        OperationTelemetry.Operation operation = null;
        try
        {
            // A cancellation during the wait throws TaskCanceledException into the outer catch
            // while the operation is still null, so no Started event is ever raised for that task.
            await Task.Delay(_notificationDelay, task.CancellationToken);
            // Catches a cancellation requested just as the delay finished.
            task.CancellationToken.ThrowIfCancellationRequested();

            // The operation is created only after the wait, so a job cancelled during the delay
            // records no telemetry.
            operation = OperationTelemetry.Start("export", _logger, null, null, context, true);

            task.ReportStarted();
            task.ReportExportStarted();

            try
            {
                // The delegate runs synchronously on the pool thread and receives the task so it
                // can reach its Report methods and CancellationToken.
                var result = taskToRun(task);
                if (result.IsNotNullOrEmpty())
                {
                    operation?.Finish("success");
                }

                // Unlike the other exports, completion is reported even when the result is null or
                // empty; only the success telemetry depends on a non-empty result.
                task.ReportSitemapExportCompleted(result, isConnectedToServer);
            }
            catch (OperationCanceledException)
            {
                operation?.Finish("cancelled");
            }
            catch (Exception ex)
            {
                // The error goes only to the task; FinishOperation later marks the operation as
                // error if task.Error is set.
                task.ReportError(ex.Message);
            }
        }
        catch (OperationCanceledException)
        {
            operation?.Finish("cancelled");
        }
        catch (Exception)
        {
            // Rethrowing leaves RunningTask faulted for anyone awaiting it, after the finally
            // block has cleaned up.
            operation?.Finish("error");
            throw;
        }
        finally
        {
            // Runs on every path, including cancellation during the initial delay, so the task
            // always leaves the running map.
            FinishOperation(task, operation);
        }
    }

    /// <summary>
    /// With a null or empty result nothing is reported to clients and no success is recorded;
    /// FinishOperation then only disposes the operation unless the task was cancelled or errored.
    /// </summary>
    private async Task DoExportAsync(ExporterTask task, Func<ExporterTask, string> taskToRun, OperationContext context)
    {
        OperationTelemetry.Operation operation = null;
        try
        {
            await Task.Delay(_notificationDelay, task.CancellationToken);
            task.CancellationToken.ThrowIfCancellationRequested();

            operation = OperationTelemetry.Start("export", _logger, null, null, context, true);

            task.ReportStarted();
            task.ReportExportStarted();

            try
            {
                var result = taskToRun(task);
                if (result.IsNotNullOrEmpty())
                {
                    operation?.Finish("success");
                    task.ReportExportCompleted(result);
                }
            }
            catch (OperationCanceledException)
            {
                operation?.Finish("cancelled");
            }
            catch (Exception ex)
            {
                task.ReportError(ex.Message);
            }
        }
        catch (OperationCanceledException)
        {
            operation?.Finish("cancelled");
        }
        catch (Exception)
        {
            operation?.Finish("error");
            throw;
        }
        finally
        {
            FinishOperation(task, operation);
        }
    }

    /// <summary>
    /// Same outline as the other workers, with a richer catch that maps API error text to messages
    /// for the user.
    /// </summary>
    private async Task DoGoogleSheetsExportAsync(ExporterTask task, Func<ExporterTask, GoogleSheetsUploadResult> taskToRun, OperationContext context)
    {
        OperationTelemetry.Operation operation = null;
        try
        {
            await Task.Delay(_notificationDelay, task.CancellationToken);
            task.CancellationToken.ThrowIfCancellationRequested();

            operation = OperationTelemetry.Start("export", _logger, null, null, context, true);

            task.ReportStarted();
            task.ReportExportStarted();

            try
            {
                var result = taskToRun(task);
                // A null result ends the job silently, the same way an empty string does for the
                // string-based exports.
                if (result != null)
                {
                    operation?.Finish("success");
                    // The spreadsheet and folder URLs both come from the upload result and travel
                    // together in the completion event.
                    task.ReportGoogleSheetsExportCompleted(result.GetSpreadsheetUrl(), result.GetFolderUrl());
                }
            }
            catch (OperationCanceledException)
            {
                operation?.Finish("cancelled");
            }
            catch (Exception ex)
            {
                // Assume a recognised failure; only the fallback branches clear this flag, which
                // raises the log level.
                var isKnownError = true;
                // Checks are ordered from most to least specific: a message containing "User Rate
                // Limit Exceeded" also contains "Rate Limit Exceeded", so the user check must come
                // before the account check to be reached.
                if (ex.Message.IndexOf("Daily Limit Exceeded", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("Daily Google Sheets Limit Exceeded. Please try again in 24 hours.");
                }
                else if (ex.Message.IndexOf("User Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("Google Sheets User Rate Limit Exceeded. Please try again in an hour.");
                }
                else if (ex.Message.IndexOf("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("Google Sheets Account Rate Limit Exceeded. Please try again in an hour.");
                }
                else if (ex.Message.IndexOf("Credentials", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("Your Google Account credentials are invalid, please add them again.");
                }
                else if (ex.Message.IndexOf("grant", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("There as an issue trying to validate your Google account, please try re-authorising. If you continue to have issues, try adding your Google Account again.");
                }
                else if (ex.Message.IndexOf("Backend Error", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    task.ReportError("Google's API errored. The API failed to process the export or throw an error whilst processing it. Please try again later.");
                }
                else
                {
                    // Unrecognised failures still get a user message: a generic API message when
                    // the text contains "Error", otherwise the raw exception message.
                    isKnownError = false;
                    if (ex.Message.IndexOf("Error", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        task.ReportError("Google's API errored. Please try again later.");
                    }
                    else
                    {
                        task.ReportError(ex.Message);
                    }
                }

                // Recognised quota or credential problems are logged as warnings, while
                // unrecognised ones are logged as errors, both with the task Id as CorrelationId.
                if (isKnownError)
                {
                    _logger.Warning(ex, GoogleSheetsExportFailedTemplate, task.Id);
                }
                else
                {
                    _logger.Error(ex, GoogleSheetsExportFailedTemplate, task.Id);
                }
            }
        }
        catch (OperationCanceledException)
        {
            operation?.Finish("cancelled");
        }
        catch (Exception)
        {
            operation?.Finish("error");
            throw;
        }
        finally
        {
            FinishOperation(task, operation);
        }
    }

    /// <summary>
    /// Same outline as DoExportAsync; it differs only in the start and completion events it raises.
    /// </summary>
    private async Task DoAuditExportAsync(ExporterTask task, Func<ExporterTask, string> taskToRun, OperationContext context)
    {
        OperationTelemetry.Operation operation = null;
        try
        {
            await Task.Delay(_notificationDelay, task.CancellationToken);
            task.CancellationToken.ThrowIfCancellationRequested();

            operation = OperationTelemetry.Start("export", _logger, null, null, context, true);

            task.ReportStarted();
            task.ReportAuditExportStarted();

            try
            {
                var result = taskToRun(task);
                if (result.IsNotNullOrEmpty())
                {
                    operation?.Finish("success");
                    task.ReportAuditExportCompleted(result);
                }
            }
            catch (OperationCanceledException)
            {
                operation?.Finish("cancelled");
            }
            catch (Exception ex)
            {
                task.ReportError(ex.Message);
            }
        }
        catch (OperationCanceledException)
        {
            operation?.Finish("cancelled");
        }
        catch (Exception)
        {
            operation?.Finish("error");
            throw;
        }
        finally
        {
            FinishOperation(task, operation);
        }
    }

    /// <summary>
    /// Unlike the exports, success is recorded and completion reported for any delegate result,
    /// including null.
    /// </summary>
    private async Task DoImportAsync(ExporterTask task, Func<ExporterTask, dynamic> taskToRun, OperationContext context)
    {
        OperationTelemetry.Operation operation = null;
        try
        {
            await Task.Delay(_notificationDelay, task.CancellationToken);
            task.CancellationToken.ThrowIfCancellationRequested();

            operation = OperationTelemetry.Start("import", _logger, null, null, context, true);

            task.ReportStarted();
            task.ReportImportStarted();

            // Five steps report progress 3, 4, 5, 6 and 7, each followed by another delay, so with
            // the default five seconds the delegate starts about 30 seconds after the job is
            // queued.
            for (var i = 1; i < 6; i++)
            {
                task.ReportProgress(2 + i);
                await Task.Delay(_notificationDelay, task.CancellationToken);
            }

            try
            {
                // The result is dynamic, so the ReportImportCompleted overload is resolved at run
                // time from its actual type.
                dynamic result = taskToRun(task);
                operation?.Finish("success");
                task.ReportImportCompleted(result);
            }
            catch (OperationCanceledException)
            {
                operation?.Finish("cancelled");
            }
            catch (Exception ex)
            {
                task.ReportError(ex.Message);
            }
        }
        catch (OperationCanceledException)
        {
            operation?.Finish("cancelled");
        }
        catch (Exception)
        {
            operation?.Finish("error");
            throw;
        }
        finally
        {
            FinishOperation(task, operation);
        }
    }

    /// <summary>
    /// Cancellation takes precedence over error when both apply; if neither applies, the operation
    /// keeps whatever Finish state the worker set.
    /// </summary>
    private void FinishOperation(ExporterTask task, OperationTelemetry.Operation operation)
    {
        if (task.CancellationToken.IsCancellationRequested)
        {
            operation?.Finish("cancelled");
        }
        else if (task.Error != null)
        {
            operation?.Finish("error");
        }

        // Disposing before removal means a job still in the map has not released its telemetry.
        operation?.Dispose();
        _runningTasks.TryRemove(task.Id, out _);
    }

    /// <summary>
    /// Subscribes 14 handlers, one per task event; the handlers forward events to the hub and keep
    /// this manager reachable from the task until UnbindEvents runs.
    /// </summary>
    private void BroadcastTaskStatus(ExporterTask task)
    {
        task.ErrorChanged += HandleTaskError;
        task.ProgressChanged += HandleTaskProgressChanged;
        task.Completed += HandleTaskCompleted;
        task.ImportCompleted += HandleTaskImportCompleted;
        task.ExportCompleted += HandleTaskExportCompleted;
        task.ExportToGoogleSheetsCompleted += HandleTaskExportToGoogleSheetsCompleted;
        task.AuditExportCompleted += HandleTaskAuditExportCompleted;
        task.SitemapExportCompleted += HandleTaskSitemapExportCompleted;
        task.Started += HandleTaskOnStarted;
        task.ExportStarted += HandleTaskOnExportStarted;
        task.AuditExportStarted += HandleTaskOnAuditExportStarted;
        task.SheetsUploadStarted += HandleTaskOnSheetsUploadStarted;
        task.ImportStarted += HandleTaskOnImportStarted;
        task.ExportToGoogleSheetsCellLimitReached += HandleTaskCellLimitReached;
    }

    /// <summary>
    /// Only this handler waits for SendAsync to finish, so the worker does not continue past
    /// ReportStarted until the hub has accepted the message.
    /// </summary>
    private void HandleTaskOnStarted(object sender, EventArgs eventArgs)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("started", task.Id).GetAwaiter().GetResult();
    }

    private void HandleTaskOnImportStarted(object sender, EventArgs eventArgs)
    {
        var task = (ExporterTask)sender;
        // The remaining handlers do not await SendAsync; they return as soon as the send has
        // started.
        _hubContext.Clients.Group(task.Id).SendAsync("importStarted", task.Id);
    }

    private void HandleTaskOnAuditExportStarted(object sender, EventArgs eventArgs)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("auditExportStarted", task.Id);
    }

    private void HandleTaskOnSheetsUploadStarted(object sender, EventArgs eventArgs)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("sheetsUploadStarted", task.Id);
    }

    private void HandleTaskOnExportStarted(object sender, EventArgs eventArgs)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("exportStarted", task.Id);
    }

    /// <summary>
    /// Each specific completion sends the generic taskCompleted message plus its own message, then
    /// detaches, so events the task raises later no longer reach clients.
    /// </summary>
    private void HandleTaskImportCompleted(object sender, CompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Data);
        _hubContext.Clients.Group(task.Id).SendAsync("taskImportCompleted", task.Id, e.Data);
        UnbindEvents(task);
    }

    private void HandleTaskExportCompleted(object sender, CompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Data);
        _hubContext.Clients.Group(task.Id).SendAsync("taskExportCompleted", task.Id, e.Data);
        UnbindEvents(task);
    }

    /// <summary>
    /// The generic message carries only the spreadsheet URL; the specific one adds the folder URL.
    /// </summary>
    private void HandleTaskExportToGoogleSheetsCompleted(object sender, GoogleSheetsCompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Url);
        _hubContext.Clients.Group(task.Id).SendAsync("taskGoogleSheetsExportCompleted", task.Id, e.Url, e.Folder);
        UnbindEvents(task);
    }

    private void HandleTaskSitemapExportCompleted(object sender, CompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Data);
        _hubContext.Clients.Group(task.Id).SendAsync("taskSitemapExportCompleted", task.Id, e.Data, e.IsServer);
        UnbindEvents(task);
    }

    private void HandleTaskAuditExportCompleted(object sender, CompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Data);
        _hubContext.Clients.Group(task.Id).SendAsync("taskAuditExportCompleted", task.Id, e.Data);
        UnbindEvents(task);
    }

    private void HandleTaskCompleted(object sender, CompleteEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("taskCompleted", task.Id, e.Data);
        UnbindEvents(task);
    }

    /// <summary>
    /// Detaches each handler attached in BroadcastTaskStatus; removing a handler that is no longer
    /// attached has no effect.
    /// </summary>
    private void UnbindEvents(ExporterTask task)
    {
        task.ErrorChanged -= HandleTaskError;
        task.ProgressChanged -= HandleTaskProgressChanged;
        task.Completed -= HandleTaskCompleted;
        task.ImportCompleted -= HandleTaskImportCompleted;
        task.AuditExportCompleted -= HandleTaskAuditExportCompleted;
        task.ImportCompleted -= HandleTaskImportCompleted;
        task.ExportCompleted -= HandleTaskExportCompleted;
        task.ExportToGoogleSheetsCompleted -= HandleTaskExportToGoogleSheetsCompleted;
        task.Started -= HandleTaskOnStarted;
        task.SitemapExportCompleted -= HandleTaskSitemapExportCompleted;
        task.ExportStarted -= HandleTaskOnExportStarted;
        task.AuditExportStarted -= HandleTaskOnAuditExportStarted;
        task.SheetsUploadStarted -= HandleTaskOnSheetsUploadStarted;
        task.ImportStarted -= HandleTaskOnImportStarted;
        task.ExportToGoogleSheetsCellLimitReached -= HandleTaskCellLimitReached;
    }

    /// <summary>
    /// Passes the row count reached when the sheet cell limit was hit, without ending the task or
    /// detaching handlers.
    /// </summary>
    private void HandleTaskCellLimitReached(object sender, CellLimitReachedEventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("cellLimitReached", task.Id, e.RowsImported);
    }

    /// <summary>
    /// Sends the task's current Progress value rather than anything carried in the event args.
    /// </summary>
    private void HandleTaskProgressChanged(object sender, EventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("progressChanged", task.Id, task.Progress);
    }

    /// <summary>
    /// Sends the task's current Error text; error events do not detach handlers.
    /// </summary>
    private void HandleTaskError(object sender, EventArgs e)
    {
        var task = (ExporterTask)sender;
        _hubContext.Clients.Group(task.Id).SendAsync("errorChanged", task.Id, task.Error);
    }

    /// <summary>
    /// Asks every task still in the map to cancel and disposes its running Task.
    /// </summary>
    public void Cancel()
    {
        // Enumerating a ConcurrentDictionary does not throw if workers remove entries during the
        // loop, though removed tasks may or may not be visited.
        foreach (var task in _runningTasks)
        {
            try
            {
                task.Value.Cancel();
                // Task.Dispose throws InvalidOperationException while the task has not completed;
                // the empty catch keeps that, or any failure from one task, from stopping the loop
                // for the rest.
                task.Value.RunningTask?.Dispose();
            }
            catch (Exception)
            {
                // noop
            }
        }
    }
}
