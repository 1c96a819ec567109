/*
 * Exports a crawl's data to an S3-compatible bucket as a report-type inline process. Process runs
 * a chain of checks (crawl, audit, both enable flags, complete S3 settings, interrupt flag) and
 * returns early on the first that fails. It then marks the export in progress, checks the bucket
 * through a Minio client, and runs the internal URLs export on a background task that it waits on.
 * Every status or error change is written to the WebsiteAuditCrawl and saved through
 * UpdateWebsiteCrawl. DoCommandAsync wraps the export step: it skips stages that are already
 * complete and records a stage once it finishes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.Exporting;
using Dalrotix.Minio.Client;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public class AutoS3ExportsProcess : InlineProcess
    {
        /// <summary>
        /// Passed to the base constructor as the process description.
        /// </summary>
        public const string ProcessDescription = "Building Exports";

        private readonly WebsiteAudit _websiteAudit;
        private readonly bool _isS3ExportsEnabled;
        /// <summary>
        /// Assigned only inside the exporting task, so GetProgressState and GetCrawledLog return
        /// null until that task has started.
        /// </summary>
        private CrawledLog _crawledLog;
        private WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Set by Interrupt and read at two points in Process: once before any S3 work and once at
        /// the start of the background task.
        /// </summary>
        private bool _interrupt;

        public AutoS3ExportsProcess(
            WebsiteAudit websiteAudit,
            bool isS3ExportsEnabled,
            ILogger logger
        ) : base(ProcessDescription, logger)
        {
            _websiteAudit = websiteAudit;
            _isS3ExportsEnabled = isS3ExportsEnabled;
            ProcessType = ProcessType.Report;
        }

        public override void Interrupt()
        {
            Logger.Information("Interrupting AutoS3ExportsProcess.");
            _interrupt = true;
        }

        /// <summary>
        /// Only the missing-parameters case saves an Error status; the null-crawl, null-audit,
        /// disabled and interrupted returns just set crawledLog.Log and leave the stored crawl
        /// untouched.
        /// </summary>
        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog,
            CookieInfoJar cookieInfoJar)
        {
            _websiteAuditCrawl = websiteAuditCrawl;

            // The crawl is checked first because the later messages log its Id; the audit-null
            // message uses ?. because the audit may still be null here.
            if (_websiteAuditCrawl == null)
            {
                crawledLog.Log = "Error Building S3 Exports";
                Logger.Error("Not doing auto export as the website audit crawl is null for audit {WebsiteAuditId}", _websiteAudit?.Id);
                return;
            }

            if (_websiteAudit == null)
            {
                crawledLog.Log = "Error Building S3 Exports";
                Logger.Error("Not doing auto export as the website audit is null for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                return;
            }

            // Exporting needs both the process-level switch and the audit's own S3ExportEnabled
            // flag to be true.
            if (!_isS3ExportsEnabled || !_websiteAudit.S3ExportEnabled)
            {
                crawledLog.Log = "Error Building S3 Exports";
                Logger.Warning("Not doing auto export as S3 exports are not enabled");
                return;
            }

            if (!S3Helper.S3ExportingParametersSet(_websiteAudit.S3ExportEndpoint, _websiteAudit.S3ExportBucket, _websiteAudit.S3ExportAccessKey, _websiteAudit.S3ExportSecretKey))
            {
                crawledLog.Log = "Error Building S3 Exports";
                // The access and secret keys are logged only as SET or NOT SET, while the endpoint
                // and bucket are logged as they are.
                Logger.ForContext("S3ExportEndpoint", _websiteAudit.S3ExportEndpoint)
                    .ForContext("S3ExportBucket", _websiteAudit.S3ExportBucket)
                    .ForContext("S3ExportAccessKey",
                        string.IsNullOrEmpty(_websiteAudit.S3ExportAccessKey) ? "NOT SET" : "SET")
                    .ForContext("S3ExportSecretKey",
                        string.IsNullOrEmpty(_websiteAudit.S3ExportSecretKey) ? "NOT SET" : "SET")
                    .Warning("Not doing auto export as one or more S3 export parameters are not set");
                _websiteAuditCrawl.S3ExportError = "One or more S3 export parameters are not set. Please check the S3 Export settings in the audit configuration and try again.";
                _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Error;
                UpdateWebsiteCrawl();
                return;
            }

            if (_interrupt)
            {
                crawledLog.Log = "S3 Exports Interrupted";
                Logger.Information("Not doing auto export as S3 exports have been interrupted for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                return;
            }

            // Called again after the export task finishes, so it runs both before and after the
            // export.
            ExecuteTruncateWalCheckPoints();

            // InProgress is saved before any network call, so the stored crawl shows the export as
            // started even if a later step returns early.
            _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.InProgress;

            UpdateWebsiteCrawl();

            // The endpoint string is split into a host endpoint and a secure flag, which becomes
            // the client's Https option.
            var s3EndpointInfo = S3Helper.GetS3EndpointInfo(_websiteAudit.S3ExportEndpoint);
            var minioApiOptions = new MinioApiClientOptions
            {
                Endpoint = s3EndpointInfo.Endpoint,
                Https = s3EndpointInfo.Secure,
                AccessKey = _websiteAudit.S3ExportAccessKey,
                SecretKey = _websiteAudit.S3ExportSecretKey
            };
            // The using declaration disposes the client when Process returns, which is after
            // exportingTask has been waited on, so the client outlives the upload.
            using var minioApiClient = new MinioApiClient(Logger, minioApiOptions);

            var s3Exporter = new S3Exporter(ProcessDatabaseSession, minioApiClient, _websiteAudit.S3ExportBucket, websiteAuditCrawl, Logger);
            // Runs the async check on the thread pool and blocks on it; the wait itself cannot be
            // cancelled, but the process token is passed into the check.
            var bucketExistsTask = Task.Run(() => s3Exporter.BucketExistsAsync(CancellationToken));
            bucketExistsTask.Wait(System.Threading.CancellationToken.None);

            // On cancellation the crawl keeps the InProgress status saved above, because nothing
            // here writes a new status.
            if (CancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Result is safe to read here because the task was waited on above.
            if (bucketExistsTask.Result.IsFailure)
            {
                Logger.Warning("S3 bucket existence check failed for crawl {WebsiteAuditCrawlId}: {S3ErrorDescription}",
                    _websiteAuditCrawl.Id, bucketExistsTask.Result.Error.Description);
                _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Error;
                _websiteAuditCrawl.S3ExportError = bucketExistsTask.Result.Error.Description;
                UpdateWebsiteCrawl();
                return;
            }

            crawledLog.Log = "Building S3 Exports";
            crawledLog.SyncCrawlCount();

            var sw = Stopwatch.StartNew();
            // Exceptions thrown in this body are caught at its end and stored as a generic Error
            // message, so the Wait below normally completes without throwing.
            var exportingTask = Task.Run(async () =>
            {
                try
                {
                    Log(_websiteAuditCrawl, "Building S3 Exports");

                    // Counts the first of the two scheduler steps; the finally block in
                    // DoCommandAsync counts the second.
                    IncrementAndUpdateProgressCounter();

                    _crawledLog = crawledLog;

                    // An interrupt that arrives after the bucket check is saved as status
                    // Interrupted, with the BuildingS3Exports progress set to Error.
                    if (_interrupt)
                    {
                        crawledLog.Log = "S3 Exports Interrupted";
                        Logger.Information("Not doing auto export as S3 exports have been interrupted for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                        _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Interrupted;
                        _websiteAuditCrawl.WebsiteAuditProgress.BuildingS3Exports = WebsiteAuditProgressState.Error;
                        UpdateWebsiteCrawl();
                        return;
                    }

                    _websiteAuditCrawl.WebsiteAuditProgress.BuildingS3Exports = WebsiteAuditProgressState.Running;
                    UpdateWebsiteCrawl();

                    // A return here leaves BuildingS3Exports as Running in the saved crawl.
                    if (CancellationToken.IsCancellationRequested) return;
                    var uploadFailed = false;
                    // DoCommandAsync logs and rethrows exceptions, which the catch below records
                    // as Error; uploadFailed or cancellation also stops the Complete status from
                    // being written.
                    await DoCommandAsync("S3InternalUrlsExport", "Building Internal Urls S3 Export", async () =>
                    {
                        var uploadTaskResult = await s3Exporter.DoS3ExportAsync(true, CancellationToken).ConfigureAwait(false);
                        if (uploadTaskResult.IsFailure)
                        {
                            Logger.Warning("S3 export upload failed for crawl {WebsiteAuditCrawlId}: {S3ErrorDescription}",
                                _websiteAuditCrawl.Id, uploadTaskResult.Error.Description);
                            _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Error;
                            _websiteAuditCrawl.S3ExportError = uploadTaskResult.Error.Description;
                            UpdateWebsiteCrawl();
                            uploadFailed = true;
                        }
                    }).ConfigureAwait(false);

                    // Complete is written only when the upload succeeded and the run was not
                    // cancelled; a failed upload has already saved its Error above.
                    if (CancellationToken.IsCancellationRequested || uploadFailed) return;

                    _websiteAuditCrawl.WebsiteAuditProgress.BuildingS3Exports = WebsiteAuditProgressState.Complete;
                    _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Complete;
                    // Clears any error text left from an earlier failed run.
                    _websiteAuditCrawl.S3ExportError = string.Empty;
                    UpdateWebsiteCrawl();

                    // Reached only on the success path.
                    ProcessScheduler.Finished();

                    Log(_websiteAuditCrawl, "Finished Building S3 Exports");
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, "An error occurred whilst generating S3 export files.");
                    _websiteAuditCrawl.S3ExportStatus = S3ExportStatus.Error;
                    _websiteAuditCrawl.S3ExportError = "There was a problem generating or uploading data to S3. Please check the S3 Export settings in the audit configuration and try again.";
                    UpdateWebsiteCrawl();
                }
            }, System.Threading.CancellationToken.None);

            // Blocks the calling thread until the export task ends, whatever the cancellation
            // state.
            exportingTask.Wait(System.Threading.CancellationToken.None);
            ExecuteTruncateWalCheckPoints();
            // Clears Dapper's cache of query metadata built up during the export.
            SqlMapper.PurgeQueryCache();
            sw.Stop();
        }

        /// <summary>
        /// A cancellation seen at entry returns before the try, so the progress counter is not
        /// incremented. A skipped stage or a false executeProcess still goes through finally and
        /// increments it.
        /// </summary>
        private async Task DoCommandAsync(
            string stage,
            string commandTitle,
            Func<Task> action,
            bool executeProcess = true,
            bool ignoreStageCheck = false)
        {
            if (CancellationToken.IsCancellationRequested) return;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (!executeProcess)
                {
                    return;
                }

                // For example, if "S3InternalUrlsExport" was already recorded by an earlier run,
                // the upload is skipped and the caller goes on to write status Complete.
                if (!ignoreStageCheck && _websiteAuditCrawl.WebsiteAuditProgress.HasCompletedStage(stage))
                {
                    return;
                }

                Log(_websiteAuditCrawl, commandTitle);

                await action().ConfigureAwait(false);

                // The stage is recorded whenever action returns without throwing, which includes
                // an upload that reported failure through its result.
                _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(stage);
                UpdateWebsiteCrawl();
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                Logger.Information("Website Audit: {Command} stopped because the audit was cancelled", commandTitle);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Website Audit: Error in {Command}", commandTitle);
                throw;
            }
            finally
            {
                IncrementAndUpdateProgressCounter();
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Returns the same CrawledLog as GetCrawledLog, which is null before the export task
        /// starts.
        /// </summary>
        public override object GetProgressState()
        {
            return _crawledLog;
        }

        public override void Cancel()
        {
            // Goes to the scheduler; the _interrupt flag is separate and is set only by Interrupt.
            ProcessScheduler.Cancel();
        }

        public override void Dispose()
        {
        }

        public override IProcessScheduler GetProcessScheduler()
        {
            // Two steps: the start of the run and the internal URLs export.
            return DefaultProcessScheduler(2);
        }

        /// <summary>
        /// Saves the whole in-memory crawl through MainDatabaseSession. It is called from both the
        /// calling thread and the export task, while the exporter reads data through
        /// ProcessDatabaseSession.
        /// </summary>
        public void UpdateWebsiteCrawl()
        {
            MainDatabaseSession.ExecuteCommand(
                new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl)
            );
        }

        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }
    }
}
