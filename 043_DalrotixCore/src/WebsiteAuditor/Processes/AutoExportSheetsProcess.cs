/*
 * Pushes a finished crawl's selected reports into Google Sheets, using the Google account named in
 * the crawl's settings. Process checks the crawl's status, its AutoExport flag and its account id.
 * It then loads the account, fetches credentials and refreshes the access token, and runs each
 * enabled export on a background task that it waits on. Every export goes through DoCommand, which
 * skips stages already recorded, records the finished stage, saves the crawl and advances the
 * progress counter. CSV-based exports set the shared _csvExporter before UploadToGoogleSheets
 * reads it, while Audit Summary and All Hints drive dedicated sheet exporters directly.
 */
using Dapper;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Analysers;
using System.Diagnostics;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSheets;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Processing;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public class AutoExportSheetsProcess : InlineProcess
    {
        /// <summary>
        /// Filled by InitGoogleCredentialsClient and read only when the shared authentication
        /// client is first built.
        /// </summary>
        protected GoogleCredentials _googleCredentials;

        protected GoogleCredentials _googleSheetsCredentials;

        /// <summary>
        /// Static, so one client is shared by every instance of this process. It is built from the
        /// credential fields of whichever instance first reads the property, and later instances
        /// reuse it as it is.
        /// </summary>
        private static GoogleAuthenticationClient _googleAuthenticationClient;

        protected GoogleAuthenticationClient GoogleAuthenticationClient
        {
            get
            {
                // Built lazily on first read. The credentials therefore have to be loaded before
                // the first call to UpdateAccessToken in the process's lifetime.
                if (_googleAuthenticationClient == null)
                    _googleAuthenticationClient = new GoogleAuthenticationClient(_googleCredentials, _googleSheetsCredentials);

                return _googleAuthenticationClient;
            }
        }

        /// <summary>
        /// Set on each run and held per instance of this process.
        /// </summary>
        private GoogleAccount _googleAccount;

        public const string ProcessDescription = "Exporting Data to Google Sheets";

        private const string CommandFailedTemplate = "Error in {Command}";

        /// <summary>
        /// Used by DoCommand to decide whether a repeated failure is written to the log. The
        /// suppressed counts are flushed once the export run ends.
        /// </summary>
        private readonly RepeatedEventLog _repeatedEvents = new RepeatedEventLog();

        private readonly IWebsiteAuditPageScheduler _pageScheduler;

        /// <summary>
        /// Assigned inside the background task, so GetProgressState and GetCrawledLog return null
        /// until that task starts.
        /// </summary>
        private CrawledLog _crawledLog;

        private WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Set by the redirect-chain and historical exports just before they upload.
        /// UploadToGoogleSheets uses it only when it has to regenerate the CSV.
        /// </summary>
        private CsvExportBase _csvExporter;

        private readonly ExporterTask _task;

        /// <summary>
        /// A writable session created per instance. The historical exports use it to load the
        /// website audit, and all other database work goes through the inherited
        /// MainDatabaseSession.
        /// </summary>
        private readonly MainDatabaseSession _mainDatabaseSession;

        public AutoExportSheetsProcess(
            IWebsiteAuditPageScheduler pageScheduler,
            Serilog.ILogger logger) 
            : base(ProcessDescription, logger)
        {
            _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();

            _pageScheduler = pageScheduler;

            ProcessType = ProcessType.Report;
        }

        /// <summary>
        /// Loads the account whose id is stored in the crawl's sheet settings. If the account is
        /// missing, the method returns with the credential fields untouched and _googleAccount
        /// null, which Process checks next. Otherwise both credential sets come from one server
        /// call.
        /// </summary>
        private void InitGoogleCredentialsClient()
        {
            var getGoogleAccountByIdQuery = new GetGoogleAccountByIdQuery(_websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

            _googleAccount = MainDatabaseSession.Query(getGoogleAccountByIdQuery);

            if (_googleAccount == null)
            {
                Logger.Warning("Auto Export to Sheets Google Account was null for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

                return;
            }

            var googleCredentialsClient = new GoogleCredentialsClient(Logger);

            var response = googleCredentialsClient.GetGoogleCredentialsFromServer(_googleAccount);

            _googleCredentials = response.GoogleCredentials;
            _googleSheetsCredentials = response.GoogleSheetsCredentials;
        }

        /// <summary>
        /// Cancels the local task if one exists, then resolves the exporter task manager from the
        /// static service provider and cancels that too.
        /// </summary>
        public override void Interrupt()
        {
            _task?.Cancel();

            var taskManager = StaticServiceProvider.ServiceCollection.GetRequiredService<ExporterTaskManager>();

            taskManager?.Cancel();
        }

        /// <summary>
        /// Returns the result of the new access to see whether an auto export can occur
        /// </summary>
        private bool UpdateAccessToken()
        {
            if (_googleAccount == null)
            {
                return false;
            }

            try
            {
                GoogleAuthenticationClient.RefreshAccessToken(_googleAccount);

                if (_googleAccount.IsAuthenticated)
                {
                    _googleAccount.LastUsed = DateTime.Now;
                }

                MainDatabaseSession.ExecuteCommand(new UpdateGoogleAccountCommand(_googleAccount));

                return _googleAccount.IsAuthenticated;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Access token error in Auto Export to Sheets for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl?.Id);
            }

            return false;
        }

        /// <summary>
        /// Runs the guards in order: null crawl, crawl not running, AutoExport off, account id 0,
        /// account not found, token refresh failed. Any guard that trips returns before the export
        /// task starts.
        /// </summary>
        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            _websiteAuditCrawl = websiteAuditCrawl;

            if (_websiteAuditCrawl == null)
            {
                crawledLog.Log = ProcessDescription;

                Logger.Error("Auto Export to Sheets - Not doing auto export as _websiteAuditCrawl is null");

                return;
            }

            // Unlike the other guards, this one leaves crawledLog.Log unchanged.
            if (_websiteAuditCrawl.Status != WebsiteAuditorStatus.Running)
            {
                Logger.Information("WebsiteAuditCrawl.Status was not Running: {Status}", _websiteAuditCrawl.Status);

                return;
            }

            if (!_websiteAuditCrawl.Settings.GoogleSheetsSettings.AutoExport)
            {
                crawledLog.Log = ProcessDescription;

                Logger.Error("Auto Export to Sheets - Not doing auto export as AutoExport is false for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

                return;
            }

            // An id of 0 is treated as no account set, and no database lookup is made.
            if (_websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId == 0)
            {
                crawledLog.Log = ProcessDescription;

                Logger.Error("Auto Export to Sheets - Not doing auto export as GoogleAccountId is 0 for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

                return;
            }

            InitGoogleCredentialsClient();

            if (_googleAccount == null)
            {
                Logger.ForContext("GoogleAccountId", _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId).Warning("Auto Export to Sheets - Google Account is null");

                return;
            }

            // Also run once more after the export run.
            ExecuteTruncateWalCheckPoints();

            var accessTokenResult = UpdateAccessToken();

            if (!accessTokenResult)
            {
                Logger.Information("Auto Export to Sheets - Not doing auto export as UpdateAccessToken failed for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

                return;
            }

            //how many google sheets does it need to crawl
            ProcessScheduler.TotalUrls = _websiteAuditCrawl.Settings.GoogleSheetsSettings.Exports.Count(e => e.Export) + 1;

            // TotalUrls, set just above, counts enabled exports plus one. For example, three
            // enabled exports give 4: one step for the increment at the start of the task and one
            // for each DoCommand call.
            crawledLog.Log = ProcessDescription;

            crawledLog.SyncCrawlCount();

            _pageScheduler?.Clear();

            var sw = Stopwatch.StartNew();
            // The work runs on a thread-pool thread, but Process blocks on Wait until it ends.
            // CancellationToken.None is passed, so cancellation is only seen through the checks on
            // CancellationToken inside the task and in DoCommand.
            Task.Run(() =>
              {

                  try
                  {
                      Log(_websiteAuditCrawl, "Exporting Google Sheets");

                      // Consumes the extra step that was added to TotalUrls.
                      IncrementAndUpdateProgressCounter(null);

                      _crawledLog = crawledLog;

                      _websiteAuditCrawl.WebsiteAuditProgress.ExportingToSheets = WebsiteAuditProgressState.Running;

                      UpdateWebsiteCrawl();

                      // A cancellation seen here leaves ExportingToSheets at Running and skips
                      // ProcessScheduler.Finished.
                      if (CancellationToken.IsCancellationRequested)
                      {
                          return;
                      }

                      // Names are matched ordinally, so case and spelling must match exactly. An
                      // enabled export whose name matches no branch does nothing.
                      foreach (var export in _websiteAuditCrawl.Settings.GoogleSheetsSettings.Exports)
                      {
                          if (!export.Export)
                          {
                              continue;
                          }

                          Log(_websiteAuditCrawl, $"Exporting {export.Name} to Google Sheets");

                          // These three names are handled before the switch, and each continues
                          // straight to the next export.
                          if (string.Equals(export.Name, "All Hints", StringComparison.Ordinal))
                          {
                              // The Export flag passed here is always true, because disabled
                              // entries were skipped above.
                              DoCommand(export.Name, $"Exporting {export.Name}", () => { ExportAllHints(); }, export.Export);

                              continue;

                          }

                          if (string.Equals(export.Name, "Historical Audit Data", StringComparison.Ordinal))
                          {
                              DoCommand(export.Name, $"Exporting {export.Name}", () => { ExportHistoricalAuditData(); }, export.Export);

                              continue;
                          }

                          if (string.Equals(export.Name, "Historical Hint Data", StringComparison.Ordinal))
                          {
                              DoCommand(export.Name, $"Exporting {export.Name}", () => { ExportHistoricalHintData(); }, export.Export);

                              continue;
                          }

                          // Maps a display name to a hint id and a sheet title. For example,
                          // "Redirect URLs" exports hint "RedirectedUrls" to a sheet titled
                          // "Redirected URLs".
                          switch (export.Name)
                          {
                              case "Audit Summary":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { ExportAuditSummery(); }, export.Export);

                                  break;
                              case "Internal URLs":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("InternalUrls", "Internal URLs"); }, export.Export);

                                  break;
                              case "External URLs":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("ExternalUrls", "External URLs"); }, export.Export);
                                
                                  break;
                              // Both spellings lead to the same export and sheet.
                              case "Resource URLs":
                              case "Resources URLs":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("ResourceUrls", "Resource URLs"); }, export.Export);
                               
                                  break;
                              case "Redirect Chains":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { ExportRedirectChains(); }, export.Export);

                                  break;
                              case "Redirect URLs":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("RedirectedUrls", "Redirected URLs"); }, export.Export);
                                
                                  break;
                              case "On Page":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("Readability", "On Page"); }, export.Export);
                                 break;
                              
                              case "Indexability":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("IndexabilityUrls", "Indexability"); }, export.Export);
                               
                                  break;
                              case "Security Issues":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("SecurityUrls", "Security Issues"); }, export.Export);
                              
                                  break;
                              case "Duplicate Content":
                                  DoCommand(export.Name, $"Exporting {export.Name}", () => { HintExport("HasDuplicateContent", "Has Duplicate Content"); }, export.Export);

                                  break;
                          }
                      }

                      // Reached even if individual exports failed, because DoCommand catches their
                      // exceptions. Only an exception outside DoCommand, such as one from Log or
                      // UpdateWebsiteCrawl, skips this line.
                      _websiteAuditCrawl.WebsiteAuditProgress.ExportingToSheets = WebsiteAuditProgressState.Complete;

                      UpdateWebsiteCrawl();

                      ProcessScheduler.Finished();

                      Log(_websiteAuditCrawl, "Finished Building Exports");
                  }
                  catch (Exception error)
                  {
                      // The error is logged and not rethrown, so Process goes on with its cleanup.
                      Logger?.Error(error, "An error occurred whilst generating export files.");
                  }
              }, CancellationToken.None).Wait(CancellationToken.None);

            _repeatedEvents.LogSuppressedCounts();

            ExecuteTruncateWalCheckPoints();

            // Clears Dapper's cache of parsed queries and mappings after the run.
            SqlMapper.PurgeQueryCache();

            sw.Stop();
        }

        /// <summary>
        /// Picks a source stream in this order. It regenerates the CSV from _csvExporter when the
        /// path is empty, the file is missing or a rebuild is requested. Otherwise it opens the
        /// existing file. The stream is handed to a sheets exporter configured from the arguments,
        /// and the method returns null when no stream and no file are available.
        /// </summary>
        private GoogleSheetsUploadResult UploadToGoogleSheets(string filePath, string sheetName, bool rebuildExport = false,
            GoogleSheetsExportType? exportType = null, bool addTitleDomainName = false, bool resetToDefaultRowCount = false)
        {

            StreamReader sr = null;

            GoogleSheetsUploadResult googleSheetUploadResult = null;

            try
            {
                if (filePath.IsNullOrEmpty() || !File.Exists(filePath) || rebuildExport)
                {
                    _csvExporter.Update += delegate (int progress)
                    {
                    };

                    sr = _csvExporter.ExportToStream();

                }

                // sr is still null here when no regeneration was needed, or when the exporter
                // returned no stream.
                if (sr == null)
                {
                    // File.Exists returns false for a null or empty path, so such a path also ends
                    // in a null result.
                    if (!File.Exists(filePath))
                    {
                        return null;
                    }

                    // The second argument turns on encoding detection from the file's byte-order
                    // mark.
                    sr = new StreamReader(filePath, true);
                }
                Thread.Sleep(1000);
                if (sr != null)
                {

                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, _websiteAuditCrawl, _googleAccount);

                    googleSheetsExporter.CellLimitReached += delegate (int rowsImported)
                    {
                    };

                    googleSheetsExporter.Progress += delegate (int progress)
                    {
                        // Maps the exporter's progress into the 50–100 range. Progress 40 gives 50
                        // + 20 = 70, and progress 100 gives 100, which the next line caps at 99.
                        var pr = 50 + (progress / 2);
                        var p = pr == 100 ? 99 : pr;
                        Log(_websiteAuditCrawl, $"Exporting {sheetName} to Google Sheets {p}% Completed");
                    };

                    googleSheetsExporter.CombinedProgress += delegate (int progress)
                    {
                        var p = progress == 100 ? 99 : progress;
                        Log(_websiteAuditCrawl, $"Exporting {sheetName} to Google Sheets {p}% Completed");
                    };

                    var googleSheetsExportSettings = new GoogleSheetsExportSettings();

                    googleSheetsExportSettings.SheetName = sheetName;

                    if (exportType != null)
                    {
                        googleSheetsExportSettings.ExportType = exportType.Value;
                    }

                    // A rebuild also tells the exporter to overwrite the existing sheet content.
                    if (rebuildExport)
                    {
                        googleSheetsExportSettings.OverwriteExistingFile = true;
                    }

                    if (resetToDefaultRowCount)
                    {
                        googleSheetsExportSettings.ResetToDefaultRowCount = true;
                    }

                    googleSheetsExportSettings.AddTitleDomainName = addTitleDomainName;

                    googleSheetUploadResult = googleSheetsExporter.ExportData(sr, googleSheetsExportSettings);

                }
            }
            finally
            {
                // Runs on every exit path, including the early null return, when sr is still null.
                sr?.Close();

                sr?.Dispose();
            }

            return googleSheetUploadResult;
        }

        /// <summary>
        /// Generates the hint's CSV file, forwarding its progress messages to the crawl log, and
        /// uploads that file. Because no rebuild is requested, the generated file is read directly
        /// and _csvExporter is consulted only if the file is missing.
        /// </summary>
        private void HintExport(string hintId, string sheetName)
        {
            var hintExport = new HintExport(_websiteAuditCrawl, ProcessDatabaseSession, hintId, true);

            hintExport.UpdateMessage += SendProcessUpdateMessage;

            var filePath = hintExport.Generate();

            UploadToGoogleSheets(filePath, sheetName);
        }

        /// <summary>
        /// Sets _csvExporter and builds the report's file path. An existing file is uploaded as it
        /// is, and a missing one is regenerated from the exporter.
        /// </summary>
        private void ExportRedirectChains()
        {

            _csvExporter = new RedirectChainExport(_websiteAuditCrawl, ProcessDatabaseSession);

            var filePath = CsvExportBase.GenerateReportExportFilePath(_websiteAuditCrawl, RedirectChainExport.ReportName);

            var sheetName = "Redirect Chains";

            UploadToGoogleSheets(filePath, sheetName);
        }

        /// <summary>
        /// Writes the summary through a dedicated exporter with no CSV step. Both progress events
        /// are capped at 99 so the log never shows 100% before the stage is recorded.
        /// </summary>
        private void ExportAuditSummery()
        {
            var googleSheetsExporter = new GoogleSheetsAuditSummaryExporter(ProcessDatabaseSession, _websiteAuditCrawl, _googleAccount);

            googleSheetsExporter.CellLimitReached += delegate (int rowsImported)
            {
            };

            googleSheetsExporter.Progress += delegate (int progress)
            {
                var p = progress == 100 ? 99 : progress;
                Log(_websiteAuditCrawl, $"Exporting Audit Summary to Google Sheets {p}% Completed");
            };

            googleSheetsExporter.CombinedProgress += delegate (int progress)
            {
                var p = progress == 100 ? 99 : progress;
                Log(_websiteAuditCrawl, $"Exporting Audit Summary to Google Sheets {p}% Completed");
            };

            googleSheetsExporter.ExportAuditSummary("Audit Summary");
        }

        /// <summary>
        /// Loads and deserializes the website audit to build a project-level file path. Rebuild is
        /// passed as true, so the CSV is always regenerated. The sheet is overwritten with
        /// MoveContentDown, a domain-name title and the default row count.
        /// </summary>
        private void ExportHistoricalAuditData()
        {
            _csvExporter = new HistoricDataExport(_websiteAuditCrawl, ProcessDatabaseSession, Logger);

            var websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));

            websiteAudit.DeserializeAll();

            var filePath = CsvExportBase.GenerateProjectFilePath(websiteAudit, HistoricDataExport.ReportFileName);

            UploadToGoogleSheets(filePath, HistoricDataExport.SheetName, true, GoogleSheetsExportType.MoveContentDown, true, true);
        }

        /// <summary>
        /// Same flow as the historical audit export, using the hint-data exporter, report file name
        /// and sheet name.
        /// </summary>
        private void ExportHistoricalHintData()
        {
            _csvExporter = new HistoricalHintDataExport(_websiteAuditCrawl, ProcessDatabaseSession);

            var websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));

            websiteAudit.DeserializeAll();

            var filePath = CsvExportBase.GenerateProjectFilePath(websiteAudit, HistoricalHintDataExport.ReportFileName);

            UploadToGoogleSheets(filePath, HistoricalHintDataExport.SheetName, true, GoogleSheetsExportType.MoveContentDown, true, true);
        }

        /// <summary>
        /// Loads the hint cache for this crawl under LicenseType.Network3, then fetches every hint
        /// except ignored ones. All sections are exported in one evolving-type call that also adds
        /// a summary sheet.
        /// </summary>
        private void ExportAllHints()
        {
            var hintsClient = new HintsClient(_websiteAuditCrawl);

            HintsClient.LoadCache(_websiteAuditCrawl, ProcessDatabaseSession, LicenseType.Network3);

            var hintData = hintsClient.FetchAllExcludingIgnored();

            var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, _websiteAuditCrawl, _googleAccount);

            googleSheetsExporter.CellLimitReached += delegate (int rowsImported)
            {
            };

            googleSheetsExporter.CombinedProgress += delegate (int progress)
            {
                var p = progress == 100 ? 99 : progress;
                Log(_websiteAuditCrawl, $"Exporting All Hints to Google Sheets {p}% Completed");
            };

            var sheetName = "All Hints";

            var googleSheetsExportSettings = new GoogleSheetsExportSettings
            {
                ExportType = GoogleSheetsExportType.Evolving,
                SheetName = sheetName,
                AddSummarySheet = true
            };

            googleSheetsExporter.ExportAllHintSections(_websiteAuditCrawl, hintData, googleSheetsExportSettings);
        }

        /// <summary>
        /// Runs one export stage and always advances the progress counter in finally, unless
        /// cancellation was seen at the very top. That early return happens before the try, so no
        /// step is counted. A stage is recorded only after its action succeeds, so a failed stage
        /// is tried again on a later run, while a recorded one is skipped unless ignoreStageCheck
        /// is set.
        /// </summary>
        private void DoCommand(string stage, string commandTitle, Action action, bool executeProcess = true, bool ignoreStageCheck = false)
        {
            if (CancellationToken.IsCancellationRequested)
                return;

            var sw = Stopwatch.StartNew();
            try
            {
                if (!executeProcess)
                {
                    return;
                }

                if (!ignoreStageCheck && _websiteAuditCrawl.WebsiteAuditProgress.HasCompletedStage(stage))
                {
                    return;
                }

                Log(_websiteAuditCrawl, commandTitle);

                action();

                _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(stage);

                UpdateWebsiteCrawl();
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                Logger.Information("{Command} stopped because the audit was cancelled", commandTitle);
            }
            catch (Exception ex)
            {
                // Repeated failures are rate-limited by _repeatedEvents. Google token-response
                // errors are logged as warnings and all other errors as errors.
                if (_repeatedEvents.ShouldLog(Logger, CommandFailedTemplate, ex))
                {
                    if (ex is TokenResponseException)
                    {
                        Logger.Warning(ex, CommandFailedTemplate, commandTitle);
                    }
                    else
                    {
                        Logger.Error(ex, CommandFailedTemplate, commandTitle);
                    }
                }
            }
            finally
            {
                IncrementAndUpdateProgressCounter(null);

                sw.Stop();
            }
        }

        /// <summary>
        /// Adapts the hint export's update event to the crawl log. The completion and count
        /// arguments are dropped.
        /// </summary>
        private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
        {
            Log(_websiteAuditCrawl, message);
        }

        public override object GetProgressState()
        {
            return _crawledLog;
        }

        /// <summary>
        /// Cancels only the scheduler. Interrupt is what cancels the exporter tasks.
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
            return DefaultProcessScheduler(1);
        }

        /// <summary>
        /// Serializes the crawl's in-memory state, including progress stages and the sheet export
        /// state, before writing it through the main session. It is called after each progress
        /// change.
        /// </summary>
        public void UpdateWebsiteCrawl()
        {
            _websiteAuditCrawl.Serialize();

            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
        }

        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }
    }
}
