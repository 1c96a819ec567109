/*
 * Builds the post-audit export files, and optionally a saved project file, for a website audit
 * crawl that is still Running. Process checks the crawl and prepares dated output folders. It then
 * runs every export step on a background task and blocks until that task finishes, truncating WAL
 * checkpoints before and after. Each step goes through DoCommand, which applies cancellation,
 * feature flags and the completed-stage record, logs the step and persists progress through
 * UpdateWebsiteCrawl. Exporters report through SendProcessUpdateMessage, and their output paths go
 * to SaveExportFile; both helpers read the crawl from a field that Process must set first.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Processes;

public class BuildExportsProcess : InlineProcess
{
    /// <summary>
    /// Used as the name passed to the base class, as the first log line of the background work and
    /// as the text put into the crawled log.
    /// </summary>
    public const string ProcessDescription = "Building Exports";
    
    private readonly IWebsiteAuditorConfiguration _configuration;
    private readonly IWebsiteAuditPageScheduler _pageScheduler;
    
    /// <summary>
    /// Assigned only inside the background task, so on a fresh instance GetProgressState and
    /// GetCrawledLog return null until that point.
    /// </summary>
    private CrawledLog _crawledLog;
    /// <summary>
    /// Set at the start of Process and read by DoCommand, the event handlers and
    /// UpdateWebsiteCrawl, so none of them may run before Process has assigned it.
    /// </summary>
    private WebsiteAuditCrawl _websiteAuditCrawl;
    /// <summary>
    /// Message template for copy failures; it is also passed to RepeatedEventLog.ShouldLog, and a
    /// false result there suppresses the log entry.
    /// </summary>
    private const string SaveExportFileFailedTemplate = "Building Exports - Error saving export file: {Destination}";


    public BuildExportsProcess(IWebsiteAuditorConfiguration configuration, IWebsiteAuditPageScheduler pageScheduler, ILogger logger) : base(ProcessDescription, logger)
    {
        _configuration = configuration;
        _pageScheduler = pageScheduler;
        ProcessType = ProcessType.Report;
    }

    public override void Interrupt()
    {
    }

    /// <summary>
    /// From the caller's view this runs synchronously: all export work happens on a thread-pool
    /// task that this method waits on, so it returns only after the exports finish, fail or stop on
    /// cancellation.
    /// </summary>
    public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        // A null crawl only marks the crawled log with an error text; no exports are written and
        // nothing else is touched.
        if (_websiteAuditCrawl == null)
        {
            crawledLog.Log = "Error Building Exports";
            Logger.Error("Building Exports - Not doing auto export as _websiteAuditCrawl is null");
            return;
        }
        
        // Only a crawl still in the Running state is exported; any other status is logged and left
        // alone.
        if (_websiteAuditCrawl.Status != WebsiteAuditorStatus.Running)
        {
            Logger.Information("WebsiteAuditCrawl.Status was not Running: {Status}", _websiteAuditCrawl.Status);
            return;
        }

        // WAL checkpoints are truncated here and again after the background task, so the
        // truncation surrounds all index and export work.
        ExecuteTruncateWalCheckPoints();

        // Uses the crawl's finish time, or the current local time if it has none, formatted with
        // the invariant culture, so the folder name always has the year_month_day_hour_minute
        // shape with zero-padded parts.
        var date = (websiteAuditCrawl.Finished ?? DateTime.Now).ToString("yyyy_MM_dd_HH_mm", System.Globalization.CultureInfo.InvariantCulture);

        // The export folder is a dated subfolder of the selected location. If combining or
        // creating it throws, the location becomes null, and SaveExportFile then skips every copy
        // instead of failing on each one.
        if (websiteAuditCrawl.Settings.SaveExportsPostAudit)
        {
            try
            {
                websiteAuditCrawl.Settings.PostAuditSaveExportLocation = Path.Combine(websiteAuditCrawl.Settings.SelectedPostAuditSaveExportLocation, date);
                websiteAuditCrawl.Settings.PostAuditSaveExportLocation.EnsureDirectoryExists();
            }
            catch
            {
                websiteAuditCrawl.Settings.PostAuditSaveExportLocation = null;
            }
        }

        // The project folder follows the same dated-subfolder rule; on failure it is set to null,
        // and the SaveAuditProject step later receives that null location.
        if (websiteAuditCrawl.Settings.SaveAuditProjectPostAudit)
        {
            try
            {
                websiteAuditCrawl.Settings.PostAuditSaveProjectLocation = Path.Combine(websiteAuditCrawl.Settings.SelectedPostAuditSaveProjectLocation, date);
                websiteAuditCrawl.Settings.PostAuditSaveProjectLocation.EnsureDirectoryExists();
            }
            catch
            {
                websiteAuditCrawl.Settings.PostAuditSaveProjectLocation = null;
            }
        }
        
        // Shows the process description in the crawled log and syncs its crawl count before the
        // background work starts.
        crawledLog.Log = ProcessDescription;
        crawledLog.SyncCrawlCount();
        
        // Clear the page scheduler - don't need it anymore from this point
        _pageScheduler?.Clear();
        
        var sw = System.Diagnostics.Stopwatch.StartNew();
        
        // All steps run inside this try, and DoCommand catches per-step errors, so only failures
        // outside DoCommand reach the outer catch. Waiting with CancellationToken.None makes the
        // caller block until the task body returns, whether or not the audit is cancelled.
        Task.Run(() =>
        {
            try
            {
                // The large-site decision is computed only when it is not already set, so once it
                // is true it stays true.
                if (!_websiteAuditCrawl.Settings.SkipLargeSiteChecks)
                {
                    _websiteAuditCrawl.Settings.SkipLargeSiteChecks = BuildAuditStatisticProcess.ShouldSkipLargeSiteChecks(ProcessDatabaseSession);
                }
                
                Log(_websiteAuditCrawl, ProcessDescription);
                
                // This increment comes before any step; each DoCommand call adds one more in its
                // finally block.
                IncrementAndUpdateProgressCounter();
                _crawledLog = crawledLog;


                // Marks export building as Running and persists that state before the first step,
                // so an interrupted pass leaves Running stored.
                _websiteAuditCrawl.WebsiteAuditProgress.BuildingExports = WebsiteAuditProgressState.Running;
                UpdateWebsiteCrawl();

                // Each check between steps returns from the task body, which also skips marking
                // the stage Complete and calling ProcessScheduler.Finished at the end.
                if (CancellationToken.IsCancellationRequested) return;

            // Both index steps ignore the completed-stage check, so they run again on every pass.
            // Only the first one runs ANALYZE; the report indexes rely on it having run first.
            DoCommand("create-indexes", "Indexing Audit Database", () => ProcessDatabaseSession.ExecuteCommand(new CreateAuditorIndexesCommand(_websiteAuditCrawl, analyze: true, message: SendProcessUpdateMessage, cancellationToken: CancellationToken)), executeProcess: true, ignoreStageCheck: true);
            
            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("create-report-indexes", "Indexing Audit Database", () => ProcessDatabaseSession.ExecuteCommand(new CreateAuditorReportIndexesCommand(_websiteAuditCrawl, analyze: false, message: SendProcessUpdateMessage, cancellationToken: CancellationToken)), executeProcess: true, ignoreStageCheck: true);
            
            if (CancellationToken.IsCancellationRequested) return;

            // Each HintExport is built for one named hint column, writes a file and returns its
            // path; for example, "InternalUrls" here and "ResourceUrls" in the next step.
            DoCommand("InternalUrlsExport", "Building Internal Urls Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "InternalUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;
            
            // A step whose executeProcess flag is false is skipped by DoCommand but still advances
            // the progress counter; the flag is read from the injected configuration when the call
            // is made.
            DoCommand("ResourcesExport", "Building Page Resources Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "ResourceUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.ResourceAnalysis);
            
            if (CancellationToken.IsCancellationRequested) return;

            // AuditSummaryExport, CookieExport and InternationalExport take the crawl again in
            // Generate, unlike HintExport, whose Generate takes no arguments.
            DoCommand("SummaryExport", "Building Page Summary Export", () =>
            {
                var exporter = new AuditSummaryExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate(_websiteAuditCrawl);

                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;
            
            DoCommand("HistoricalAuditDataExport", "Building Historical Audit Data Export", () =>
            {
                var exporter = new HistoricDataExport(_websiteAuditCrawl, ProcessDatabaseSession, Logger);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;
            
            DoCommand("HistoricalHintDataExport", "Building Historical Hint Data Export", () =>
            {
                var exporter = new HistoricalHintDataExport(_websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("IndexationExport", "Building Indexation Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "IndexabilityUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("DuplicateContentExport", "Building Duplicate Content Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "HasDuplicateContent");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            },executeProcess: _configuration.DoDuplicateContent);

            if (CancellationToken.IsCancellationRequested) return;

            // This step runs only when the SEO audit flag and the external URL flag are both true.
            DoCommand("ExternalExport", "Building External URL Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "ExternalUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: (_configuration.DoSeoAudit && _configuration.ExternalUrls));
            
            if (CancellationToken.IsCancellationRequested) return;
            
            DoCommand("CookieExport", "Building Cookie Export", () =>
            {
                var exporter = new CookieExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate(_websiteAuditCrawl);

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.DoFrontEndAudit);

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("OnPageExport", "Building Onpage Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "Readability");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;

            // The parameter and the field refer to the same crawl object, since Process assigned
            // the field from the parameter.
            DoCommand("RedirectChainsExport", "Building Redirect Chain Export", () =>
            {
                var exporter = new RedirectChainExport(websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();
                
                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("RedirectsExport", "Building Redirects Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "RedirectedUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();
                
                SaveExportFile(_websiteAuditCrawl, path);
            });

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("PerformanceExport", "Building Performance Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "WebVitals");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.DoFrontEndAudit);
            
            if (CancellationToken.IsCancellationRequested) return;
            
            DoCommand("SecurityExport", "Building Security Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "SecurityUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            });
            
            if (CancellationToken.IsCancellationRequested) return;

            // Chooses the hint column from the traffic sources enabled in the crawl settings.
            // Search console alone gives "UrlsWithGSCTraffic"; analytics alone gives
            // "GA4UrlsWithGaTraffic" for version 4 settings and "UrlsWithGaTraffic" otherwise;
            // both or neither keep the combined default.
            DoCommand("TrafficExport", "Building Search Traffic Export", () =>
            {
                var trafficColumn = "UrlsWithGaAndGSCTraffic";
                if (_websiteAuditCrawl.Settings.DoGoogleSearchConsole && !_websiteAuditCrawl.Settings.DoGoogleAnalytics)
                {
                    trafficColumn = "UrlsWithGSCTraffic";
                }
                else if (!_websiteAuditCrawl.Settings.DoGoogleSearchConsole && _websiteAuditCrawl.Settings.DoGoogleAnalytics)
                {
                    // The property pattern is false when GoogleAnalyticsSettings is null, so a
                    // missing settings object falls back to the non-GA4 column.
                    trafficColumn = _websiteAuditCrawl.Settings.GoogleAnalyticsSettings is { IsVersion4: true } ? "GA4UrlsWithGaTraffic" : "UrlsWithGaTraffic";
                }

                // Whether this step runs depends on the configuration's audit flags, while the
                // column above depends on the crawl's settings, so the two are checked separately.
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, trafficColumn);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: (_configuration.DoGoogleAnalyticsAudit || _configuration.DoGoogleSearchConsoleAudit));

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("MobileFriendlyExport", "Building Mobile Friendly Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "MobileFriendlyUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            },executeProcess: _configuration.DoFrontEndAudit);

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("InternationalExport", "Building International Export", () =>
            {
                var exporter = new InternationalExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate(_websiteAuditCrawl);

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.InternationalAnalysis);

            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("AmpExport", "Building AMP Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "AmpUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.CrawlAmpUrls);
            
            if (CancellationToken.IsCancellationRequested) return;

            DoCommand("AccessibilityExport", "Building Accessibility Export", () =>
            {
                var exporter = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, "AccessibilityUrls");
                exporter.UpdateMessage += SendProcessUpdateMessage;
                var path = exporter.Generate();

                SaveExportFile(_websiteAuditCrawl, path);
            }, executeProcess: _configuration.DoAccessibilityAudit);

            if (CancellationToken.IsCancellationRequested) return;

            // The bulk hint export writes several files, so instead of one returned path, each
            // saved file is passed through the FileSaved event to SaveExportFile.
            DoCommand("HintsExport", "Building Hint Exports", () =>
            {
                var exporter = new BulkHintsExport(_websiteAuditCrawl, ProcessDatabaseSession);
                exporter.UpdateMessage += SendProcessUpdateMessage;
                exporter.FileSaved += FileSaved;
                exporter.Export();
            });
            
            // No cancellation check precedes this step, but DoCommand returns at once if
            // cancellation was requested. The project goes to the dated project folder prepared
            // earlier, and progress percentages are logged as they arrive.
            DoCommand("SaveAuditProject", "Building Project File", () =>
            {
                var exporter = new WebsiteAuditExporter(Logger, _websiteAuditCrawl);
                exporter.Update += (progress) => Log(_websiteAuditCrawl, $"Building Project File - {progress}% Complete");
                exporter.ExportTo(websiteAuditCrawl.Settings.PostAuditSaveProjectLocation);
            }, executeProcess: _websiteAuditCrawl.Settings.SaveAuditProjectPostAudit);
            
            // Reached only when no cancellation check returned early; it marks export building
            // Complete, persists that state and signals the scheduler that the process is done.
            _websiteAuditCrawl.WebsiteAuditProgress.BuildingExports = WebsiteAuditProgressState.Complete;
            UpdateWebsiteCrawl();
            
            ProcessScheduler.Finished();
            
            Log(_websiteAuditCrawl, "Finished Building Exports");

            }
            catch (Exception e)
            {
                // Catches what escapes outside DoCommand, such as the large-site check or the
                // persistence calls before the first step; Process then continues to the final WAL
                // truncation.
                Logger?.Error(e, "An error occurred whilst generating export files.");
            }
        }, CancellationToken.None).Wait(CancellationToken.None);

        // Runs after the task ends for any reason, including early returns and the outer catch.
        ExecuteTruncateWalCheckPoints();

        // Clears Dapper's cached query information once all database work for this process is
        // done.
        Dapper.SqlMapper.PurgeQueryCache();

        sw.Stop();
    }

    /// <summary>Runs a single export step with uniform cancel, stage checks, logging and error handling.
    /// Returns immediately if the audit has been cancelled. OperationCanceledExceptions thrown after
    /// cancellation are logged at Information level; all other exceptions are logged at Error level.
    /// Progress counter is always updated, even when the step is skipped or fails.</summary>
    /// <param name="stage">Progress-stage key used to skip already-completed steps and mark this one done.</param>
    /// <param name="commandTitle">Message shown while the step runs.</param>
    /// <param name="action">The work to perform.</param>
    /// <param name="executeProcess">False to skip this step entirely (e.g. the corresponding audit or export is disabled).</param>
    /// <param name="ignoreStageCheck">True to always run the step, bypassing the already-completed stage check.</param>
    private void DoCommand(string stage, string commandTitle, Action action, bool executeProcess = true, bool ignoreStageCheck = false)
    {

        // This return comes before the try, so a step reached after cancellation does not advance
        // the progress counter, unlike a skipped or failed step.
        if (CancellationToken.IsCancellationRequested)
        {
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // A disabled step leaves no stage record, so it is considered again on a later pass.
            if (!executeProcess)
            {
                return;
            }
            // The stage key is recorded only after the action succeeds, so a step that threw is
            // retried on the next pass while a finished one is skipped; the two index steps bypass
            // this check.
            if (ignoreStageCheck == false && _websiteAuditCrawl.WebsiteAuditProgress.HasCompletedStage(stage))
            {
                return;
            }

            Log(_websiteAuditCrawl, commandTitle);
            
            action();

            // Recording and persisting the stage right after each success keeps the stored
            // progress current after every step.
            _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(stage);
            UpdateWebsiteCrawl();
        }
        catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
        {
            // The exception filter sends an OperationCanceledException here only when the audit
            // token is cancelled; one thrown without cancellation falls to the Error branch below.
            Logger.Information("Website Audit: {Command} stopped because the audit was cancelled", commandTitle);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Website Audit: Error in {Command}", commandTitle);
        }
        finally
        {
            // Runs for skipped, successful and failed steps alike, since all three leave through
            // this finally.
            IncrementAndUpdateProgressCounter();

            sw.Stop();
        }
    }

    /// <summary>
    /// Copies one export into the dated export folder, keeping its file name and overwriting any
    /// file of that name. It does nothing when saving is off, no location was chosen, or the dated
    /// folder could not be created and was set to null.
    /// </summary>
    private void SaveExportFile(WebsiteAuditCrawl websiteAuditCrawl, string filePath)
    {
        if (!websiteAuditCrawl.Settings.SaveExportsPostAudit || 
            string.IsNullOrEmpty(websiteAuditCrawl.Settings.SelectedPostAuditSaveExportLocation) ||
            string.IsNullOrEmpty(websiteAuditCrawl.Settings.PostAuditSaveExportLocation))
        {
            return;
        }
        var fileName = Path.GetFileName(filePath);
        var destination = Path.Combine(websiteAuditCrawl.Settings.PostAuditSaveExportLocation, fileName);
        try
        {
            File.Copy(filePath, destination, true);
        }
        catch (Exception ex)
        {
            // Failures are logged with the crawl id attached, but only when RepeatedEventLog
            // allows this template and exception; otherwise the failure is dropped without a log
            // entry.
            var log = Logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id);
            
            if (RepeatedEventLog.For(_configuration).ShouldLog(log, SaveExportFileFailedTemplate, ex, null) == false)
            {
                return;
            }
            
            // Cloud runs log the failure as an error and other runs as a warning; the copy failure
            // never propagates, so the export step still counts as completed.
            if (DalrotixConfig.IsCloud)
            {
                log.Error(ex, SaveExportFileFailedTemplate, destination);
            }
            else
            {
                log.Warning(ex, SaveExportFileFailedTemplate, destination);
            }
        }
    }

    /// <summary>
    /// Matches the exporters' update-event signature but logs only the message text, ignoring the
    /// completion, processed and total counts.
    /// </summary>
    private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
    {
        Log(_websiteAuditCrawl, message);
    }

    /// <summary>
    /// Handler for BulkHintsExport.FileSaved, so each bulk file gets the same copy rules as a
    /// single export.
    /// </summary>
    private void FileSaved(string filePath)
    {
        SaveExportFile(_websiteAuditCrawl, filePath);
    }
    
    public override object GetProgressState()
    {
        return _crawledLog;
    }

    /// <summary>
    /// Delegates cancellation to the process scheduler, while Interrupt and Dispose do nothing
    /// here.
    /// </summary>
    public override void Cancel()
    {
        ProcessScheduler.Cancel();
    }

    public override void Dispose()
    {
    }

    public override IProcessScheduler GetProcessScheduler()
    {
        return DefaultProcessScheduler(23);
    }

    /// <summary>
    /// Persists the current crawl object, including its progress state and recorded stages, through
    /// the main database session rather than the process session the exporters read from.
    /// </summary>
    public void UpdateWebsiteCrawl()
    {
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
    }

    public override CrawledLog GetCrawledLog()
    {
        return _crawledLog;
    }
}
