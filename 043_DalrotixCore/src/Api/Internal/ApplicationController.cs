/*
 * Serves the local application's HTTP endpoints. They cover a liveness probe, license and
 * crawl-limit queries, server/client mode and locale settings, update checks, a system compliance
 * check, closing the application, and copying an exported file to a path the user chose. Actions
 * that change settings read them through GetCurrentSettings, modify them and persist them with
 * SaveSettingsToDatabase. Services such as the compliance service, the compatibility logger and
 * the shutdown controller are resolved from StaticServiceProvider on each call.
 * CheckSystemCompliance passes its result to LogComplianceResult before answering, and Close
 * starts shutdown on a background task so the response returns first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog.Context;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Api.Internal.Models;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Compliance;
using Dalrotix.Core.Computer;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.HttpServer.Models;
using Dalrotix.Core.IO;
using Dalrotix.Core.Update;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class ApplicationController : BaseController
    {
        public ApplicationController()
        {
            // Replaces the inherited logger with one tagged with the concrete controller type, so
            // entries written by these actions carry it as their source context.
            Logger = Logger.ForContext(GetType());
        }

        [HttpGet]
        public bool Init()
        {
            // Always returns true with no side effects. It lacks the AllowAnonymous attribute that
            // GetChromeInfo has, so whatever authorization applies to the controller also applies
            // here.
            return true;
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult GetChromeInfo()
        {


            var chromeBuildVersion = new ChromeBuildVersion();

            try
            {
                // Both flags are set unconditionally, without inspecting any browser install. The
                // catch path returns the same object, holding whatever had been set before the
                // failure.
                chromeBuildVersion.Installed = true;
                chromeBuildVersion.Correct = true;

                return Json(chromeBuildVersion);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in GetChromeInfo endpoint for UserId {UserId}", Settings.UserId);
                return Json(chromeBuildVersion);
            }
        }

        /// <summary>
        /// Get whether this Machine is registered on this User account
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IActionResult GetUserMachineLicenseStatus()
        {
            try
            {
                var settings = GetCurrentSettings();
                // A UserId of 0 is reported as ExternalUser without reading license data. A null
                // UserId does not equal 0 under nullable comparison, so it falls through to the
                // license context.
                if (settings.UserId == 0)
                {
                    return Json(UserMachineStatus.ExternalUser.ToString());
                }

                return Json(LicenseClientContext.UserMachineLicenseData.UserMachineStatus.ToString());
            }
            catch
            {
                // Any exception while reading settings or license data yields Unknown. Every
                // branch sends the enum's name as a string rather than its number.
                return Json(UserMachineStatus.Unknown.ToString());
            }
        }

        /// <summary>
        /// Gets the best guess at availability of threads.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IActionResult GetAvailableThreads()
        {
            ICrawlerLimitsClient client = StaticServiceProvider.Common.CrawlerLimitsClient;
            try
            {
                // Limits come from the crawler limits client for the stored license type. The
                // running-thread count is then read from the main database and subtracted from
                // each maximum. Example: MaximumChromeInstances 4, MaximumHtmlThreads 10 and 3
                // running gives 1 Chrome instance and 7 HTML threads available. The subtraction is
                // not clamped, so more running threads than a maximum gives a negative value.
                CrawlerConfiguration configuration = client.GetLimits(Settings.LicenseType);
                configuration.CurrentThreadsRunning = GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(MainDatabaseSession);
                configuration.AvailableChromeInstances = configuration.MaximumChromeInstances - configuration.CurrentThreadsRunning;
                configuration.AvailableHtmlThreads = configuration.MaximumHtmlThreads - configuration.CurrentThreadsRunning;
                configuration.MaximumUrlsPerCrawl = configuration.MaximumUrlsPerCrawl;
                return Json(configuration);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in GetAvailableThreads endpoint for UserId {UserId}", Settings.UserId);
                // Failures return 400 with no body, unlike most actions here, which answer with a
                // JSON default.
                return BadRequest();
            }
        }

        [HttpGet]
        public IActionResult ConnectedToLicenseService()
        {
            var settings = GetCurrentSettings();
            // Reads the stored failure flag only and does not contact the license server itself.
            return Json(!settings.LicenseServerConnectionFailed);
        }

        [HttpGet]
        public IActionResult UpdateApplicationMode()
        {
            // The mode is compared after lowercasing, so "Server" and "SERVER" both select server
            // mode. Any other value selects client mode.
            string mode = Request.GetQueryString("mode");

            // VALIDATION: Block desktop-cloud connections after sunset date
            var sunsetDate = new DateTime(2025, 11, 14, 0, 0, 0, DateTimeKind.Utc);
            // Once the cutoff has passed, a request for server mode is rejected with 400 before
            // anything is written, so its host and port are not saved either. Client mode is still
            // accepted.
            if (mode.ToLowerInvariant().Equals("server") && DateTime.UtcNow >= sunsetDate)
            {
                Logger.Warning("Desktop-Cloud connection feature has been sunset");
                return BadRequest("The desktop-cloud connection feature has been retired. Please use Dalrotix Cloud in the browser.");
            }

            string host = Request.GetQueryString("host");
            // An absent, non-numeric or non-positive port leaves port at 0 or below, which the
            // check below ignores, keeping the stored port.
            int.TryParse(Request.GetQueryString("port"), System.Globalization.CultureInfo.InvariantCulture, out int port);

            var settings = GetCurrentSettings();
            // Host and port are only overwritten when supplied, so a request can switch mode
            // alone.
            if (host.IsNotNullOrEmpty())
            {
                settings.ServerHost = host;
            }

            if (port > 0)
            {
                settings.ServerPort = port;
            }

            if (mode.ToLowerInvariant() == "server")
            {
                settings.Mode = Mode.Server;
            }
            else
            {
                settings.Mode = Mode.Client;
            }

            // Mode, host and port are persisted together in one save.
            SaveSettingsToDatabase(settings);

            return Json(true);
        }

        [HttpGet]
        public IActionResult UpdateLocale()
        {
            var settings = GetCurrentSettings();
            // The locale is set at most once: if a default language is already stored, the request
            // is acknowledged without change. If an empty value gets stored, the next call can
            // still set it.
            if (settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                return Ok();
            }
            settings.DefaultAcceptLanguage = Request.GetQueryString("locale");

            SaveSettingsToDatabase(settings);
            return Ok();
        }

        [HttpGet]
        public IActionResult IsUpdateAvailable()
        {
            // Delegates to UpdateAvailableChecker, whereas UpdateAvailable below asks the license
            // client directly.
            return Json(UpdateAvailableChecker.IsUpdateAvailable());
        }

        [HttpGet]
        public IActionResult GetMachineId()
        {
            // The id is produced by the license client on every request rather than read from
            // settings.
            var machineId = LicenseClient.GenerateMachineId();
            return Json(machineId);
        }

        [HttpGet]
        public IActionResult UpdateAvailable()
        {
            var settings = GetCurrentSettings();
            // Internal-usage licenses always report no update and skip the license service call.
            if (settings.LicenseType == LicenseType.InternalUsage)
            {
                return Json(false);
            }

            try
            {
                // Null user and subscription ids are sent as 0, alongside the running
                // application's version.
                var request = new UpdateAvailableRequest
                {
                    UserId = settings.UserId.GetValueOrDefault(),
                    Version = ApplicationVersionExtensions.CurrentVersion.ToString(),
                    SubscriptionLicenseId = settings.SubscriptionLicenseId.GetValueOrDefault()
                };
                var response = LicenseClient.IsUpdateAvailable(request);
                return Json(response.UpdateAvailable);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred whilst checking if there was an update available for UserId {UserId}", settings.UserId);
                // Any failure reaching the license service is logged and treated as no update
                // available.
                return Json(false);
            }
        }

        /// <summary>
        /// Checks if host machine is using compliant VM (Azure or AWS) for data privacy
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public async Task<IActionResult> CheckSystemCompliance()
        {
            try
            {
                // On non-Windows systems no detection runs, and the machine is reported compliant
                // with high confidence.
                if (!OperatingSystem.IsWindows())
                {
                    // Platform doesn't support WMI - assume desktop environment
                    return Json(new SystemComplianceResponse
                    {
                        IsCompliant = true,  // Desktop environment (assumed compliant)
                        MachineType = "Physical",
                        DetectedPlatform = "Non-Windows Platform",
                        Confidence = "High",  // We know this is a desktop OS
                        DetectionMethod = "Platform Check"
                    });
                }

                // The ?. operator yields null when the provider itself is absent, which takes the
                // same fallback path as an unregistered service.
                var complianceService = StaticServiceProvider.ServiceCollection.Provider?.GetService(typeof(ISystemComplianceService)) as ISystemComplianceService;
                if (complianceService == null)
                {
                    // Service not available - assume compliant for backwards compatibility
                    return Json(new SystemComplianceResponse
                    {
                        IsCompliant = true,  // Desktop fallback - assume compliant
                        MachineType = "Unknown",
                        DetectedPlatform = "Service Not Registered",
                        Confidence = "Low",
                        DetectionMethod = "Fallback"
                    });
                }

                // useCache: false forces a fresh detection on every call instead of reusing an
                // earlier result.
                var result = await complianceService.IsCompliantAsync(useCache: false);

                // Log compliance result to central logger for all Dalrotix Proper clients
                LogComplianceResult(result);

                // MachineType and Confidence are sent as enum names, so the client receives
                // strings.
                return Json(new SystemComplianceResponse
                {
                    IsCompliant = result.IsCompliant,
                    MachineType = result.MachineType.ToString(),
                    DetectedPlatform = result.DetectedPlatform,
                    NonCompliantReason = result.NonCompliantReason,
                    ErrorMessage = result.ErrorMessage,
                    Confidence = result.Confidence.ToString(),
                    DetectionMethod = result.DetectionMethod
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during system compliance check for UserId {UserId}", Settings.UserId);
                // IsCompliant is null here, not false, so a client can tell a failed check apart
                // from a non-compliant machine.
                return Json(new SystemComplianceResponse
                {
                    IsCompliant = null,  // Detection failure - compliance unknown
                    MachineType = "Unknown",
                    ErrorMessage = $"Compliance check failed: {ex.Message}",
                    Confidence = "Low"
                });
            }
        }

        /// <summary>
        /// Logs compliance check result to central logger for all Dalrotix Proper client machines
        /// </summary>
        private void LogComplianceResult(ComplianceResult result)
        {
            try
            {
                // Without a registered compatibility logger, nothing is recorded and the method
                // returns at once.
                var logger = StaticServiceProvider.ServiceCollection.Provider?.GetService(typeof(Dalrotix.Monitoring.Logging.ICompatibilityLokiLogger)) as Dalrotix.Monitoring.Logging.ICompatibilityLokiLogger;
                if (logger == null)
                {
                    return;
                }

                // Get machine metadata for filtering in Grafana - wrap in try/catch to prevent logging failures
                var settings = GetCurrentSettings();
                var osInfo = OSProvider.GetOSInformation();
                var cpuName = ProcessorProvider.GetCpuName();
                var totalMemory = MemoryProvider.GetTotalMemory();
                // Treats Total as bytes and divides by 1024³ to give gigabytes; for example,
                // 17179869184 gives 16.0. When memory is unknown, 0 is logged.
                var totalMemoryGb = totalMemory.HasValue ? totalMemory.Value.Total / (1024.0 * 1024.0 * 1024.0) : 0;
                // Enrich logs with machine/user metadata for filtering in Grafana
                using (LogContext.PushProperty("MachineId", settings.MachineId))
                using (LogContext.PushProperty("UserId", settings.UserId))
                using (LogContext.PushProperty("SubscriptionLicenseId", settings.SubscriptionLicenseId))
                using (LogContext.PushProperty("HasCustomerData", settings.UserId is > 0))
                using (LogContext.PushProperty("IsCompliant", result.IsCompliant))
                using (LogContext.PushProperty("MachineType", result.MachineType.ToString()))
                using (LogContext.PushProperty("DetectedPlatform", result.DetectedPlatform))
                using (LogContext.PushProperty("DetectionMethod", result.DetectionMethod))
                using (LogContext.PushProperty("Confidence", result.Confidence.ToString()))
                {
                    // Only an IsCompliant of exactly true takes the information branch. Any other
                    // value is logged as a warning with the platform, method and reason included.
                    if (result.IsCompliant == true)
                    {
                        // Info-level log for compliant machines (clean and simple)
                        logger.Information(
                            "Compliance check: COMPLIANT. OS={OsVersion}, Arch={Architecture}, CPU={ProcessorName}, RAM={TotalMemoryGb:F1}GB, {DiagnosticData}",
                            osInfo,
                            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
                            cpuName,
                            totalMemoryGb,
                            result.DiagnosticData);
                    }
                    else
                    {
                        // Warning-level log for non-compliant machines (with details)
                        logger.Warning(
                            "Compliance check: NON-COMPLIANT. Platform={DetectedPlatform}, Type={MachineType}, Method={DetectionMethod}, Confidence={Confidence}, Reason={NonCompliantReason}, OS={OsVersion}, Arch={Architecture}, CPU={ProcessorName}, RAM={TotalMemoryGb:F1}GB, {DiagnosticData}",
                            result.DetectedPlatform,
                            result.MachineType,
                            result.DetectionMethod,
                            result.Confidence,
                            result.NonCompliantReason,
                            osInfo,
                            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
                            cpuName,
                            totalMemoryGb,
                            result.DiagnosticData);
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore logging failures - don't let logging break the compliance check endpoint
                // Compliance check result is still returned to client even if logging fails
            }
        }

        /// <summary>
        /// Force close endpoint - called by desktop client when SignalR hub can't be invoked; logs the request
        /// Uses GET (not POST) to avoid requiring request body serialization when client is closing
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public async Task<IActionResult> ForceClose(System.Threading.CancellationToken token = default)
        {
            // SECURITY: Only allow requests from browser extension (external client)
            if (!HttpContext.IsExternal())
            {
                // Requests that IsExternal does not mark as external get a plain 200, and nothing
                // is logged.
                return Ok();
            }

            // The action only logs a warning and returns 200; unlike Close, it does not stop the
            // application.
            Logger.Warning("Application Force Close Endpoint Called");


            return Ok();
        }

        /// <summary>
        /// Closes the application - called by desktop client only, not web clients
        /// </summary>
        [HttpGet]
        public IActionResult Close()
        {
            // Prevent web users from closing shared instance - returns after data is sent
            if (IsCloud)
            {
                // In cloud mode the caller still receives 200, but nothing is shut down.
                return Ok();
            }

            Logger.Warning("Application Close Endpoint Called");

            // Fire-and-forget: Graceful shutdown sequence kicks off in background
            // Frontend gets response immediately and closes, server cleanup completes silently
            // Task.Run completely detaches from HTTP request context to allow proper cancellation
            _ = Task.Run(async () =>
            {
                try
                {
                    // Nothing awaits this task, so its exceptions are caught and logged here;
                    // otherwise a failed shutdown would leave no trace.
                    await CloseApplication();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error during background application shutdown for UserId {UserId}", Settings.UserId);
                }
            }, CancellationToken.None);

            return Ok();  // Response sent immediately to frontend
        }

        [HttpPost]
        public IActionResult SaveFile([FromForm] SaveFileRequest saveFileRequest)
        {

            SaveFileResponse saveFileResponse = new SaveFileResponse();

            try
            {
                // The destination path is taken from the form as given and echoed in the response,
                // even when the copy fails.
                string filePath = saveFileRequest.SaveFilePath; // Retrieve from the body

                saveFileResponse.SaveFilePath = filePath;

                // The file saved is one the program made (an export in its data, audit data or temp
                // folder); the user picks where it goes.
                if (!PathSecurity.TryResolveWithinRoots(saveFileRequest.OriginalFilePath, DownloadRoots.For(DataDirectories), out var originalFilePath))
                {
                    // The source must resolve inside one of the download roots derived from
                    // DataDirectories. Otherwise the response reports Access denied and no file is
                    // opened.
                    saveFileResponse.IsError = true;
                    saveFileResponse.ErrorMessage = "Access denied";
                    return Json(saveFileResponse);
                }

                // The source is opened with FileShare.ReadWrite so a file still held open for
                // writing elsewhere can be read. FileMode.Create truncates an existing
                // destination.
                using (FileStream sourceStream = new FileStream(originalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream destinationStream = new FileStream(filePath, FileMode.Create))
                {
                    // Copies in 65536-byte chunks. Each pass writes only bytesRead bytes, so a
                    // final partial chunk is not padded, and Read returning 0 ends the loop at end
                    // of file.
                    byte[] buffer = new byte[64 * 1024];
                    int bytesRead;
                    while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destinationStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a missing source or a locked destination come back in
                // ErrorMessage inside a normal JSON response rather than as an HTTP error status.
                saveFileResponse.IsError = true;
                saveFileResponse.ErrorMessage = ex.Message;
            }
            return Json(saveFileResponse);
        }

        private static async Task CloseApplication()
        {
            // GetRequiredService throws if the controller service is not registered. Close's
            // background task catches and logs that exception.
            await StaticServiceProvider.ServiceCollection.GetRequiredService<IApplicationController>().StopAsync();
        }
    }
}
