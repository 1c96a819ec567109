/*
 * Tracks one background analysis run by its string id, holding the latest results, a completion
 * flag and a cancellation source. ReportProgress may be called any number of times and
 * ReportComplete ends the run; each raises its event on the calling thread. Cancel signals
 * CancellationToken to whatever code watches it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.WebsiteAuditor.Hubs;

public class WebsiteAnalyzerEventArgs : EventArgs
{
    public WebsiteAnalyzerResults Results { get; set; }
}

public sealed class WebsiteAnalyzerTask
{
    private volatile int _progress;
    private volatile bool _completed;
    /// <summary>
    /// Volatile so a thread reading Results sees the latest reference written by ReportProgress on
    /// another thread.
    /// </summary>
    private volatile WebsiteAnalyzerResults _results;

    private readonly CancellationTokenSource _cancellationTokenSource;

    public event EventHandler<WebsiteAnalyzerEventArgs> ProgressChanged;

    public event EventHandler<WebsiteAnalyzerEventArgs> Completed;

    public WebsiteAnalyzerTask(string id)
    {
        Id = id;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public string Id { get; private set; }

    public int Progress => _progress;

    public bool IsComplete => _completed;

    public WebsiteAnalyzerResults Results => _results;

    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    /// <summary>
    /// Stores results before raising the event, so a handler reading Results sees the same value it
    /// was passed.
    /// </summary>
    public void ReportProgress(WebsiteAnalyzerResults results)
    {
        _results = results;
        OnProgressChanged(results);
    }

    /// <summary>
    /// Only the first call raises Completed and later calls return early; results given here reach
    /// handlers only, and the Results property keeps the last progress value.
    /// </summary>
    public void ReportComplete(WebsiteAnalyzerResults results)
    {
        if (this.IsComplete)
        {
            return;
        }

        this._completed = true;

        this.OnCompleted(results);
    }

    private void OnCompleted(WebsiteAnalyzerResults results)
    {
        this.Completed?.Invoke(this, new WebsiteAnalyzerEventArgs
        {
            Results = results
        });
    }

    private void OnProgressChanged(WebsiteAnalyzerResults results)
    {
        this.ProgressChanged?.Invoke(this, new WebsiteAnalyzerEventArgs
        {
            Results = results
        });
    }

    public void Cancel()
    {
        _cancellationTokenSource.Cancel();
    }
}
