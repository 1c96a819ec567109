/*
 * Runs analysis work on the thread pool and keeps each WebsiteAnalyzerTask in a concurrent
 * dictionary keyed by a new GUID string, so callers can look it up while it runs. When the action
 * ends, whether normally or by throwing, the task is marked complete with its last results and
 * removed. The static Instance gives one shared manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Dalrotix.Core.WebsiteAuditor.Hubs;

public class WebsiteAnalyzerTaskManager
{
    private IHubContext _hubContext;
    private readonly ConcurrentDictionary<string, WebsiteAnalyzerTask> _runningTasks;

    public WebsiteAnalyzerTaskManager()
    {
        this._runningTasks = new ConcurrentDictionary<string, WebsiteAnalyzerTask>();
    }

    /// <summary>
    /// Returns the task at once; the action runs on a pool thread and gets the same task to report
    /// progress and read its cancellation token.
    /// </summary>
    public WebsiteAnalyzerTask DoTaskAsync(Action<WebsiteAnalyzerTask> action)
    {
        var task = new WebsiteAnalyzerTask(Guid.NewGuid().ToString());

        _runningTasks.TryAdd(task.Id, task);

        Task.Run(() =>
        {
            try
            {
                action(task);
            }
            finally
            {
                // In finally so completion and removal happen even when the action throws.
                task.ReportComplete(task.Results);
                _runningTasks.TryRemove(task.Id, out task);
            }
        });

        BroadcastTaskStatus(task);

        return task;
    }

    private void BroadcastTaskStatus(WebsiteAnalyzerTask task)
    {
        task.ProgressChanged += HandleTaskProgressChanged;
        task.Completed += HandleTaskCompleted;
    }

    /// <summary>
    /// Detaches both handlers once the task completes, so the manager keeps no subscription to a
    /// finished task.
    /// </summary>
    private void HandleTaskCompleted(object sender, EventArgs e)
    {
        var task = (WebsiteAnalyzerTask)sender;

        task.ProgressChanged -= HandleTaskProgressChanged;
        task.Completed -= HandleTaskCompleted;
    }

    private void HandleTaskProgressChanged(object sender, EventArgs e)
    {
        var task = (WebsiteAnalyzerTask)sender;
    }

    /// <summary>
    /// Returns null for an unknown id and for a task whose action has finished and been removed.
    /// </summary>
    public WebsiteAnalyzerTask GetTask(string id)
    {
        if (_runningTasks.TryGetValue(id, out var details))
        {
            return details;
        }

        return null;
    }

    public static readonly WebsiteAnalyzerTaskManager Instance = new WebsiteAnalyzerTaskManager();
}
