/*
 * Tracks one long-running job and reports each stage of it to subscribers through events. The job
 * stores an id, a progress value, an error text and a completion flag. Worker code calls the
 * Report methods as the job moves along. Each call either updates the stored state and then raises
 * an event, or raises a stage event directly. Writes to progress, error and completion are guarded
 * by one lock, and every event is raised after that lock is released. The job's cancellation token
 * fires when Cancel is called or on its own one hour after construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotix.Core.SignalR
{
    public sealed class ExporterTask
    {
        public string Id { get; private set; }

        public string Error
        {
            get { return _error; }
        }

        public int Progress
        {
            get
            {
                using (_sync.EnterScope())
                {
                    return _progress;
                }
            }
        }

        public bool IsComplete
        {
            get
            {
                using (_sync.EnterScope())
                {
                    return _completed;
                }
            }
        }

        public CancellationToken CancellationToken
        {
            get { return _cancellationTokenSource.Token; }
        }

        public Task RunningTask { get; set; }

        private int _progress;
        private string _error;
        private bool _completed;
        private readonly ILogger _logger;
        /// <summary>
        /// EnterScope returns a scope that releases the lock when the using block ends, so every
        /// read and write below holds it only for one field access.
        /// </summary>
        private readonly Lock _sync = new Lock();
        /// <summary>
        /// Created in the constructor with a timeout, so the token handed out by CancellationToken
        /// is cancelled even if Cancel is never called.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        public event EventHandler<EventArgs> Started;
        public event EventHandler<EventArgs> ImportStarted;
        public event EventHandler<EventArgs> ExportStarted;
        public event EventHandler<EventArgs> AuditExportStarted;
        public event EventHandler<EventArgs> SheetsUploadStarted;
        public event EventHandler<EventArgs> ProgressChanged;
        public event EventHandler<EventArgs> ErrorChanged;
        public event EventHandler<CellLimitReachedEventArgs> ExportToGoogleSheetsCellLimitReached;
        public event EventHandler<CompleteEventArgs> Completed;
        public event EventHandler<CompleteEventArgs> ExportCompleted;
        public event EventHandler<GoogleSheetsCompleteEventArgs> ExportToGoogleSheetsCompleted;
        public event EventHandler<CompleteEventArgs> AuditExportCompleted;
        public event EventHandler<CompleteEventArgs> SitemapExportCompleted;
        public event EventHandler<CompleteEventArgs> ImportCompleted;

        public ExporterTask(string id, ILogger logger)
        {
            _logger = logger.ForContext(GetType());

            Id = id;

            // The timeout starts counting here. A job built at 10:00 sees its token cancelled at
            // 11:00 unless it was cancelled earlier.
            _cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromHours(1));
        }

        public void ReportStarted()
        {
            OnStart();
        }

        public void ReportImportStarted()
        {
            ImportStarted?.Invoke(this, EventArgs.Empty);
        }

        public void ReportExportStarted()
        {
            ExportStarted?.Invoke(this, EventArgs.Empty);
        }

        public void ReportAuditExportStarted()
        {
            AuditExportStarted?.Invoke(this, EventArgs.Empty);
        }

        public void ReportSheetsUploadStarted()
        {
            SheetsUploadStarted?.Invoke(this, EventArgs.Empty);
        }

        public void ReportProgress(int progress)
        {
            // The comparison runs before the lock is taken. Reporting 40 and then 40 again raises
            // ProgressChanged only once, while 40 then 41 raises it twice.
            if (_progress != progress)
            {
                using (_sync.EnterScope())
                {
                    _progress = progress;
                }

                // Raised after the lock scope has closed, so handlers run without holding the lock
                // while they read Progress.
                OnProgressChanged();
            }
        }

        public void ReportError(string error)
        {
            // Unlike progress, the error is stored and ErrorChanged is raised on every call, even
            // when the text has not changed.
            using (_sync.EnterScope())
            {
                _error = error;
            }

            OnError();
        }

        public void ReportComplete(string filePath)
        {
            // Whichever ReportComplete overload runs first sets the flag, and a later call in
            // sequence returns here without raising Completed again.
            if (IsComplete)
            {
                return;
            }

            using (_sync.EnterScope())
            {
                _completed = true;
            }

            // Both overloads end up putting their argument into CompleteEventArgs.Data, so a
            // handler receives a string here and an arbitrary object in the other overload.
            OnCompleted(filePath);
        }

        public void ReportComplete(object data)
        {
            if (IsComplete)
            {
                return;
            }

            using (_sync.EnterScope())
            {
                _completed = true;
            }

            OnCompleted(data);
        }

        /// <summary>
        /// The stage-specific completion events do not touch the completion flag. They can be
        /// raised any number of times and do not stop a later ReportComplete.
        /// </summary>
        public void ReportImportCompleted(object data)
        {
            ImportCompleted?.Invoke(this, new CompleteEventArgs { Data = data });
        }

        public void ReportExportCompleted(string filePath)
        {
            ExportCompleted?.Invoke(this, new CompleteEventArgs { Data = filePath });
        }

        public void ReportGoogleSheetsExportCompleted(string url, string driveFolder)
        {
            ExportToGoogleSheetsCompleted?.Invoke(this,
                new GoogleSheetsCompleteEventArgs { Url = url, Folder = driveFolder });
        }

        public void ReportGoogleSheetsExportCellLimitReached(int rowsImported)
        {
            ExportToGoogleSheetsCellLimitReached?.Invoke(this,
                new CellLimitReachedEventArgs {RowsImported = rowsImported});
        }

        public void ReportSitemapExportCompleted(string filePath, bool isServer)
        {
            // This is the only place that sets IsServer; every other CompleteEventArgs leaves it
            // false.
            SitemapExportCompleted?.Invoke(this, new CompleteEventArgs { Data = filePath, IsServer = isServer });
        }

        public void ReportAuditExportCompleted(string filePath)
        {
            AuditExportCompleted?.Invoke(this, new CompleteEventArgs { Data = filePath });
        }

        private void OnCompleted(string filePath)
        {
            Completed?.Invoke(this, new CompleteEventArgs {Data = filePath});
        }

        private void OnCompleted(object data)
        {
            Completed?.Invoke(this, new CompleteEventArgs {Data = data});
        }

        private void OnStart()
        {
            Started?.Invoke(this, EventArgs.Empty);
        }

        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnError()
        {
            ErrorChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancels the same source that the one-hour timeout uses, so the token reads as cancelled
        /// whichever comes first.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Data holds a file path string or another object, depending on which Report method created
    /// the arguments.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
        public object Data { get; set; }
        public bool IsServer { get; set; }
    }

    public class GoogleSheetsCompleteEventArgs : EventArgs
    {
        public string Url { get; set; }
        public string Folder { get; set; }
    }

    public class CellLimitReachedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the count passed to ReportGoogleSheetsExportCellLimitReached.
        /// </summary>
        public int RowsImported { get; set; }
    }
}
