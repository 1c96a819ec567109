/*
 * Serves the settings API: MVC actions that read and change the settings record, manage the proxy,
 * data location, server users and their keys, and build the catalogue of audit hints. The
 * constructor loads the current Settings once, and GetSettings, ReloadSettings and
 * GetServerSettings all return that same object. Several actions therefore change it in place and
 * then persist it with SaveSettingsToDatabase. SaveSettings instead copies the stored values,
 * validates and merges the request body, and saves the incoming object. Server-user actions go
 * through LicenseClient and the ServerKeys held in settings. AllHints feeds a fully enabled crawl
 * into HintsClient and groups the resulting hints by report section.
 */
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Api.Internal;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.Core.Mappers;
using Dalrotix.Core.Networking.ProxyCheck;
using Dalrotix.Core.Proxy;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.Machine;
using Dalrotix.Core.Social;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Server;
using Dalrotix.Licensing.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration.Validation;
using Dalrotix.Core.Hints;
using Dalrotix.Core.HttpServer.Jwt;
using Dalrotix.Core.HttpServer.Models;
using Dalrotix.Core.Networking;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// Every action reads from or writes to the Settings instance captured at construction, so the
    /// changes one action makes to that object are visible to any later call on the same instance.
    /// </summary>
    public class SettingsController : BaseController
    {
        /// <summary>
        /// Guards the read-modify-write of ScreenTime in UpdateTimeInReports so that two additions
        /// on this instance cannot interleave between the read and the save.
        /// </summary>
        private readonly Lock _locker = new();
        /// <summary>
        /// Loaded once in the constructor; the read endpoints hand out this reference rather than a
        /// fresh database read.
        /// </summary>
        private readonly Settings _settings;

        public SettingsController()
        {
            // ForContext(Type) tags every event from this controller with its runtime type as the
            // Serilog source context.
            Logger = Logger.ForContext(GetType());
            _settings = GetCurrentSettings();
        }

        [HttpGet]
        public IActionResult UserAgents()
        {
            // A missing or non-boolean "mobile" value is passed through ToBool, and the result
            // selects the mobile or desktop user-agent list.
            var mobile = Request.GetQueryString("mobile").ToBool();

            return Json(UserAgentFixer.GetUserAgents(mobile));
        }

        /// <summary>
        /// AllowAnonymous lets callers read the version before any login or token exists.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public string Version() => _settings.CustomerVersion;

        [HttpGet, AllowAnonymous]
        public string TruncatedVersion() => _settings.TruncatedVersion;

        [HttpGet]
        public bool UpdateDataLocation()
        {
            // force: true asks for the application location to be synced even when it would
            // otherwise be skipped; the action then reports true whatever the sync did.
            ProjectArchive.SyncApplicationLocation(MainDatabaseSession, force: true);
            return true;
        }

        [HttpGet]
        public bool UpdateTimeInReports()
        {
            // The "time" query value is converted with ToInt and added to the stored screen time,
            // so a negative value lowers the total.
            var timeToAdd = Request.GetQueryString("time").ToInt();
            // If this thread already holds the lock, the call is a re-entry and returns true
            // without adding the time a second time.
            if (_locker.IsHeldByCurrentThread)
                return true;

            // EnterScope returns a Lock.Scope whose disposal at the end of the using block
            // releases the lock, even if the save throws.
            using (var lockscope = _locker.EnterScope())
            {
                var settings = GetSettings();

                // By performing the below we make sure we are only making a change to a fresh record in the DB
                // This resolves issues with lots of screentime being reset
                settings.SyncScreenTimeDate();

                // Worked example: a stored ScreenTime of 120 and time=30 gives 150, which is then
                // saved inside the same lock scope.
                settings.ScreenTime += timeToAdd;

                SaveSettingsToDatabase(settings);
            }

            SendToServerTimeInReports();

            return true;
        }

        [HttpGet]
        public void SendToServerTimeInReports()
        {
            
        }

        [HttpGet]
        public bool HasInternetConnection(CancellationToken token = default)
        {
            // In cloud mode the check is skipped and the connection is reported as available.
            if (IsCloud)
                return true;

            try
            {
                // If we can connect to license server = we have internet connection
                LicenseClient.HasInternetConnection(token);
                return true;
            }
            catch (Exception)
            {
                // Either we had an error, or the cancellation token was set
                return false;
            }
        }

        [HttpGet]
        public List<Configuration.BrowserLanguages.BrowserLanguage> GetLanguages()
        {
            return Configuration.BrowserLanguages.Fetch();
        }

        [HttpGet]
        public ProxySettingsResponse GetProxySettings()
        {
            // Projects only the proxy fields of the cached settings into the response type.
            return ProxySettingsResponse.From(_settings);
        }

        [HttpGet]
        public Settings GetSettings()
        {
            return _settings;
        }

        [HttpGet]
        public Settings GetServerSettings()
        {
            return _settings;
        }

        [HttpGet]
        public bool EnableLoadOnStartup()
        {
            try
            {
                // The flag is changed on the shared settings object before the save, and any
                // failure in the save is turned into a false result.
                _settings.LoadOnStartup = true;
                SaveSettingsToDatabase(_settings);
                return true;
            }
            catch
            {
                // ignored
            }

            return false;
        }

        [HttpGet]
        public bool DisableLoadOnStartup()
        {
            try
            {
                // Mirrors EnableLoadOnStartup with the flag cleared, with the same catch-all that
                // returns false on failure.
                _settings.LoadOnStartup = false;
                SaveSettingsToDatabase(_settings);
                return true;
            }
            catch
            {
                // ignored
            }

            return false;
        }

        [HttpGet]
        public Settings ReloadSettings()
        {
            // Returns the cached instance from construction, so it reflects in-memory changes made
            // through this controller rather than a new database read.
            return GetSettings();
        }

        [HttpPost]
        public SaveSettingsResponse SaveSettings([FromBody] SettingsRequest settingsRequest)
        {
            // A body that binds without a Settings object is rejected before any comparison, so
            // none of the later steps see a null.
            if (settingsRequest.Settings == null)
            {
                Logger.Error("Save settings request object was null for UserId {UserId}", _settings.UserId);
                return new SaveSettingsResponse { Saved = false };
            }

            var doArchiveDeletion = false;

            // Logged only on the true-to-false transition of PauseAllAudits, which is the user
            // resuming audits.
            if (_settings.PauseAllAudits && !settingsRequest.Settings.PauseAllAudits)
            {
                Logger.Information("User Action: Resume Suspended Audits");
            }

            var settingsMapper = new SettingsMapper();
            // The copy keeps the values as they were before this request, because the merging
            // steps below write into newSettings and compare it against this snapshot.
            var originalSettings = settingsMapper.CopySettings(_settings);
            var newSettings = settingsRequest.Settings;
        
            // Runs before validation so that fields the server owns come from the stored copy
            // rather than from the request body.
            SettingsSaveValidation.PreserveServerOwnedFields(newSettings, originalSettings);

            // Any rate-limit recovery error aborts the whole save and returns the messages to the
            // caller; nothing is written to the database.
            var rateLimitRecoveryErrors = RateLimitRecoverySettingsValidator.Validate(newSettings);
            if (rateLimitRecoveryErrors.Count > 0)
            {
                Logger.Warning("Rejected settings save: {ValidationErrors}", string.Join("; ", rateLimitRecoveryErrors.Select(e => e.Message)));
                return new SaveSettingsResponse
                {
                    Saved = false,
                    ValidationErrors = rateLimitRecoveryErrors.ToList()
                };
            }

            // The archive intervals are merged only for cloud installs whose stored settings
            // already have a positive ServerId.
            if (IsCloud)
            {
                if (originalSettings.ServerId > 0)
                {
                    // Each interval follows the same rule: a positive value in the request is
                    // taken, and zero or negative falls back to the stored value. Example: stored
                    // daily 30, request 0 gives 30 and leaves the flag unchanged; request 60 keeps
                    // 60 and sets doArchiveDeletion.
                    if (newSettings.ArchiveDaysIntervalDays > 0)
                        doArchiveDeletion = originalSettings.ArchiveDaysIntervalDays != newSettings.ArchiveDaysIntervalDays;
                    else
                        newSettings.ArchiveDaysIntervalDays = originalSettings.ArchiveDaysIntervalDays;

                    // The flag is OR-ed, so once an earlier interval has changed it stays true for
                    // the rest of the checks.
                    if (newSettings.ArchiveDaysIntervalWeekly > 0)
                        doArchiveDeletion = doArchiveDeletion || originalSettings.ArchiveDaysIntervalWeekly != newSettings.ArchiveDaysIntervalWeekly;
                    else
                        newSettings.ArchiveDaysIntervalWeekly = originalSettings.ArchiveDaysIntervalWeekly;

                    if (newSettings.ArchiveDaysIntervalMonthly > 0)
                        doArchiveDeletion = doArchiveDeletion || originalSettings.ArchiveDaysIntervalMonthly != newSettings.ArchiveDaysIntervalMonthly;
                    else
                        newSettings.ArchiveDaysIntervalMonthly = originalSettings.ArchiveDaysIntervalMonthly;

                    if (newSettings.ArchiveDaysIntervalQuarterly > 0)
                        doArchiveDeletion = doArchiveDeletion || originalSettings.ArchiveDaysIntervalQuarterly != newSettings.ArchiveDaysIntervalQuarterly;
                    else
                        newSettings.ArchiveDaysIntervalQuarterly = originalSettings.ArchiveDaysIntervalQuarterly;

                    if (newSettings.ArchiveDaysIntervalFortnightly > 0)
                        doArchiveDeletion = doArchiveDeletion || originalSettings.ArchiveDaysIntervalFortnightly != newSettings.ArchiveDaysIntervalFortnightly;
                    else
                        newSettings.ArchiveDaysIntervalFortnightly = originalSettings.ArchiveDaysIntervalFortnightly;
                }
            }
            else
            {
                // If servers have been added on a standard licence, ensure the start-up page is set to Desktop
                if (settingsRequest.Settings.Servers.HasItems() &&
                    LicenseClientContext.SubscriptionLicense is not null &&
                    LicenseClientContext.SubscriptionLicense.Type == LicenseType.Standard)
                {
                    // Applies only when the request lists servers and a subscription licence of
                    // type Standard is present; a null licence leaves the start page untouched.
                    newSettings.StartUpPage = StartPage.Desktop;
                }
            }

            // Notifications fire only when PauseAllAudits changes between the stored and the new
            // settings; saving with the flag unchanged sends nothing.
            if (originalSettings.PauseAllAudits && !newSettings.PauseAllAudits)
            {
                WebHookSender.AuditsUnsuspended();
                SlackWebhookService.AuditsSuspended();
            }
            else if (!originalSettings.PauseAllAudits && newSettings.PauseAllAudits)
            {
                WebHookSender.AuditsSuspended();
                SlackWebhookService.AuditsSuspended();
            }

            // Validate and normalise the Data Location. We do not abort the whole save if
            // the chosen directory is invalid — the rest of the user's settings should still
            // be persisted — but we must not let an unwritable path replace a working one,
            // which would otherwise leave the app unable to read or write anything.
            var dataLocationValidation = SettingsSaveValidation.ValidateAuditDataDirectory(
                newSettings.AuditDataDirectory, originalSettings.AuditDataDirectory);
            // On a rejected path the validator's AcceptedPath is written back, and the error
            // message travels in the response while Saved is still true.
            if (dataLocationValidation.ErrorMessage != null)
            {
                Logger.Warning(
                    "Rejected audit data directory {RejectedAuditDataDirectory} because it is not writable; keeping {AuditDataDirectory}",
                    newSettings.AuditDataDirectory,
                    dataLocationValidation.AcceptedPath);
                newSettings.AuditDataDirectory = dataLocationValidation.AcceptedPath;
            }

            // This persists the incoming object, so any field the steps above did not merge or
            // restore comes straight from the request body.
            SaveSettingsToDatabase(newSettings);

            return new SaveSettingsResponse
            {
                Saved = true,
                AuditDataDirectoryError = dataLocationValidation.ErrorMessage
            };
        }

        [HttpPost]
        public async Task<bool> SaveProxySettings([FromBody] ProxyRequest proxyRequest)
        {
            // Save settings
            var settings = GetSettings();
            // The new proxy values go onto the shared settings object first, but the database
            // write waits until ReconfigureAsync has accepted them.
            settings.ProxyHost = proxyRequest.ProxyHost;
            settings.ProxyPort = proxyRequest.ProxyPort;
            settings.ProxyUsername = proxyRequest.ProxyUsername;
            settings.ProxyPassword = proxyRequest.ProxyPassword;

            // Resolved from the static service provider at call time rather than injected, so the
            // action fails if no IProxyServerManager is registered.
            var proxyManager = StaticServiceProvider.ServiceCollection.GetRequiredService<IProxyServerManager>();

            // Validate and apply proxy configuration
            var validationResult = await proxyManager.ReconfigureAsync(
                settings.ProxyHost,
                settings.ProxyPort,
                settings.ProxyUsername,
                settings.ProxyPassword,
                CancellationToken.None);

            if (!validationResult.IsValid)
            {
                Logger.Warning("Proxy validation failed: {ErrorMessage}", validationResult.ErrorMessage);
                // A failed validation surfaces as an exception carrying the manager's message, and
                // nothing reaches the database.
                throw new Exception(validationResult.ErrorMessage);
            }

            // Proxy validated and started, store the local proxy port
            settings.LocalProxyPort = proxyManager.LocalProxyPort;
            SaveSettingsToDatabase(settings);

            // Re-launch Chrome with the new local proxy port if Chrome is already running
            var chromeManager = StaticServiceProvider.ServiceCollection.GetRequiredService<ChromeProcessManager>();
            // Chrome and the licence client are updated after the save so that both pick up the
            // same local port that was just stored.
            chromeManager.SetLocalProxyPort(proxyManager.LocalProxyPort);

            // Update license client options
            LicenseClient.UpdateOptions(new LicenseCheckerOptions
            {
                LocalProxyPort = settings.LocalProxyPort,
                ProxyHost = settings.ProxyHost,
                ProxyPort = settings.ProxyPort,
                ProxyUsername = settings.ProxyUsername,
                ProxyPassword = settings.ProxyPassword
            });

            return true;
        }

        [HttpGet]
        public bool UpdateApiAccess()
        {
            // The flag is saved in both directions, but the server-wide command below runs only
            // when access is being enabled.
            var enable = Request.GetQueryString("enable").ToBool();

            var settings = GetSettings();
            settings.EnableServerWideApiAccess = enable;
            SaveSettingsToDatabase(settings);

            if (enable)
            {
                MainDatabaseSession.ExecuteCommand(new UpdateServerWideApiAccessCommand());
            }

            return true;
        }

        [HttpGet]
        public string DefaultExcludedHosts()
        {
            // A freshly constructed Settings carries the built-in defaults, so this returns them
            // regardless of what the user has saved.
            var settings = new Settings();
            return settings.ExcludedHosts;
        }

        [HttpGet]
        public string DefaultExcludedPaths()
        {
            var settings = new Settings();
            return settings.ExcludedPaths;
        }

        [HttpGet]
        public async Task<IntercomMachineInformation> MachineInformation()
        {
            var machineInformation = new IntercomMachineInformation();

            try
            {
                // Any exception while gathering these three values marks the result as Errored and
                // skips the proxy and VPN enrichment below.
                machineInformation.SendUpdate = MachineInformationBuilder.IsStale;
                machineInformation.UserId = JwtToken.GetUserId(HttpContext, 0);
                machineInformation.MachineInformation = MachineInformationBuilder.GetMachineInformation(DalrotixConfig, Logger);
            }
            catch (Exception ex)
            {
                machineInformation.Errored = true;
                Logger.Error(ex, "Error getting latest machine information for UserId {UserId}", machineInformation.UserId);
            }

            // Enrichment runs only for non-cloud installs that produced machine information, and
            // its own failures are logged without marking the result as errored.
            if (!machineInformation.Errored && machineInformation.MachineInformation is not null && !IsCloud)
            {
                try
                {
                    // Get proxy and VPN information
                    var proxyChecker = StaticServiceProvider.ServiceCollection.GetRequiredService<ProxyChecker>();
                    var proxyResult = await proxyChecker.EnrichLogsWithProxyAndVpnInfo();
                    // Both flags come from the same proxy check result, so they describe one
                    // lookup.
                    machineInformation.MachineInformation.IsProxyConnection = proxyResult.IsProxy();

                    machineInformation.MachineInformation.IsVpnConnection = proxyResult.IsVpn();

                    // Fall back to the public IP address if no IP address is set
                    if (string.IsNullOrEmpty(machineInformation.MachineInformation.IpAddress) &&
                        !string.IsNullOrEmpty(DalrotixConfig.PublicIpAddress))
                    {
                        machineInformation.MachineInformation.IpAddress = DalrotixConfig.PublicIpAddress;
                    }

                    // Fill machine name if not set
                    if (string.IsNullOrEmpty(machineInformation.MachineInformation.MachineName))
                    {
                        machineInformation.MachineInformation.MachineName = Environment.MachineName;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error getting proxy and VPN information for UserId {UserId}", machineInformation.UserId);
                }
            }

            return machineInformation;
        }

        [HttpPost]
        public bool SendServerKey([FromBody] SendServerKeyRequest request)
        {
            try
            {
                var settings = GetSettings();
                // Identity comes from the stored settings and overrides whatever the body sent,
                // with a missing UserId sent as 0.
                request.UserId = settings.UserId ?? 0;
                request.MachineId = settings.MachineId;

                return LicenseClient.SendServerKey(request);
            }
            catch (Exception ex)
            {
                // The host is attached to the exception's Data before the bare throw, which
                // rethrows while keeping the original stack trace.
                ex.Data["Host"] = request.Host;
                throw;
            }
        }

        [HttpPost]
        public bool SendServerUserInvite([FromBody] SendServerKeyRequest request)
        {
            try
            {
                // The scheme is stripped first so that the URL below never ends up with a doubled
                // scheme.
                request.Host = request.Host.Replace("https://", "").Replace("http://", "");

                var publicUrl = request.Port.Equals("443", StringComparison.Ordinal)
                    ? $"https://{request.Host}/"
                    : request.Port.Equals("80", StringComparison.Ordinal)
                        ? $"http://{request.Host}/"
                        : $"http://{request.Host}:{request.Port}/";

                request.PublicUrl = publicUrl;

                var settings = GetSettings();
                request.UserId = settings.UserId ?? 0;
                request.MachineId = settings.MachineId;

                return LicenseClient.SendServerInvite(request);
            }
            catch (Exception ex)
            {
                // At this point Host already has its scheme removed if the failure happened after
                // the replace above.
                ex.Data["Host"] = request.Host;
                throw;
            }
        }

        [HttpGet]
        public List<ServerUser> FetchServerUsers()
        {
            try
            {
                var request = new ServerUsersRequest();
                var users = LicenseClient.FetchServerUsers(request);

                var currentLoggedInUser = GetUserId();
                // Only the first user whose UserId matches the caller is flagged, and null entries
                // in the list are skipped.
                foreach (var user in users)
                {
                    if (user is null || user.UserId != currentLoggedInUser) continue;

                    user.IsCurrentUser = true;
                    break;
                }

                return users;
            }
            catch (Exception ex)
            {
                // Any failure from the licence client becomes an empty list, so callers receive a
                // list rather than an exception.
                Logger.Warning(ex, "Could not fetch the server users for UserId {UserId}; returning an empty list", GetUserId());
                return new List<ServerUser>();
            }
        }

        [HttpPost]
        public AddServerUserResult AddServerUser([FromBody] AddServerUserRequest request)
        {
            var users = FetchServerUsers();
            var settings = GetSettings();

            // Example: with MaximumUsers 5 and five users already listed, the request is refused
            // before the licence client is called.
            if (users.Count >= settings.MaximumUsers)
            {
                return AddServerUserResult.Refused("Max users reached.");
            }

            // The machine, licence and caller identity are filled from server-side state,
            // overriding any values in the body.
            request.MachineId = settings.MachineId;
            request.SubscriptionLicenseId = LicenseClientContext.SubscriptionLicense!.Id;
            request.UserId = GetUserId();

            try
            {
                return LicenseClient.AddServerUser(request);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred whilst adding server user for UserId {UserId}", request.UserId);
                return AddServerUserResult.Refused("Dalrotix could not add the user. Try again later.");
            }
        }

        [HttpPost]
        public List<ServerUser> DeleteServerUser([FromBody] DeleteServerUserRequest request)
        {
            var settings = GetSettings();
            try
            {
                var users = LicenseClient.FetchServerUsers(new ServerUsersRequest());
                // The email has to be looked up before deleting, because the deleted user no
                // longer appears in the list that comes back. A Uuid with no match leaves
                // userEmail null.
                var userEmail = users.FirstOrDefault(u => u.Uuid.Equals(request.Uuid, StringComparison.OrdinalIgnoreCase))?.Email;

                users = LicenseClient.DeleteServerUser(request);

                // With no email found there is nothing to match against ServerKeys, so the list
                // from the deletion is returned unchanged.
                if (string.IsNullOrEmpty(userEmail))
                {
                    return users;
                }

                // ToArray takes a snapshot of the matching keys so that removing them from
                // ServerKeys does not change the collection while it is being enumerated.
                var keysToRemove = settings.ServerKeys
                    .Where(sk => sk.Id.Equals(userEmail, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                foreach (var key in keysToRemove)
                {
                    settings.ServerKeys.Remove(key);
                }

                // The settings are written only when at least one key was removed.
                if (keysToRemove.Length > 0)
                {
                    SaveSettingsToDatabase(settings);
                }

                return users;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred whilst deleting server user for UserId {UserId}", GetUserId());
                return new List<ServerUser>();
            }
        }

        [HttpGet]
        public async Task<SectionHintsResponse> AllHints(CancellationToken cancellationToken)
        {
            var settings = GetSettings();
            // The social report flag is evaluated per request from the licence type and the cloud
            // licence UUID, and it decides whether social hints are enabled.
            var socialReport = await SocialReportFeature.IsEnabledAsync(
                    new FeatureEvaluationContext
                    {
                        LicenseType = settings.LicenseType.ToString(),
                        CloudLicenseUuid = DalrotixConfig.CloudLicenseUuid
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // The subscription licence type is passed on for the hint cache, while the crawl is
            // built with a Standard client inside BuildAllHints.
            return BuildAllHints(
                settings,
                socialReport,
                ProcessDatabaseSession,
                LicenseClientContext.SubscriptionLicense.Type,
                99999999999L);
        }

        /// <summary>
        /// Core implementation of the hint-catalogue build.
        /// </summary>
        internal static SectionHintsResponse BuildAllHints(
            Settings settings,
            bool socialReport,
            IProcessDatabaseSession processDatabaseSession,
            LicenseType licenseType,
            long crawlId = 99999999999L)
        {
            // We are setting this on the basis that we need the maximum amount of hints
            // The Crawl settings on the hint surfaces things like TitleTooLong which may not be important
            // To all clients rendering the hints, so let's be extra-careful here.
            var crawl = new WebsiteAuditCrawl
            {
                Id = crawlId
            };
            // The length thresholds come from the user's settings, while every analysis switch
            // below is forced on so that the filter rejects as few hints as possible.
            crawl.Settings.TitleTooShort = settings.TitleTooShort;
            crawl.Settings.TitleTooLong = settings.TitleTooLong;
            crawl.Settings.MetaDescriptionTooShort = settings.MetaDescriptionTooShort;
            crawl.Settings.MetaDescriptionTooLong = settings.MetaDescriptionTooLong;
            crawl.Settings.Header1TooShort = settings.Header1TooShort;
            crawl.Settings.Header1TooLong = settings.Header1TooLong;
            crawl.Settings.DoLinkAnalysis = true;
            crawl.Settings.DoDuplicateContent = true;
            // Social is the one analysis that follows a runtime flag, so social hints appear only
            // when the feature is enabled.
            crawl.Settings.DoSocial = socialReport;
            crawl.Settings.DoKeywordsAnalysis = true;
            crawl.Settings.DoNearDuplicateContent = true;
            crawl.Settings.DoExternalUrls = true;
            crawl.Settings.DoGoogleSearchConsole = true;
            crawl.Settings.DoAccessibility = true;
            crawl.Settings.DoAmpAnalysis = true;
            crawl.Settings.DoInternationalAnalysis = true;
            crawl.Settings.DoGoogleAnalytics = true;
            crawl.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings
            {
                AccountId = 9999 // This is required for Referral Detection to not be excluded
            };
            crawl.Settings.DoFrontend = true;
            crawl.Settings.DoResourceAnalysis = true;
            crawl.Settings.DoSecurity = true;
            crawl.Settings.DoSitemapAnalysis = true;
            crawl.Settings.DoGoogleAnalytics = true;
            crawl.Settings.DoGoogleSearchConsole = true;
            crawl.Settings.CrawlSitemaps = true;
            // The crawl's version is taken from the HtmlParser assembly, and its major number
            // later chooses which speed and front-end sections exist.
            var versionInfo = typeof(HtmlParser.IAssemblyMarker).Assembly.GetName().Version!;
            crawl.VersionMajor = versionInfo.Major;
            crawl.VersionMinor = versionInfo.Minor;
            crawl.VersionBuild = versionInfo.Build;

            // Hints should always be from *current* hints, not archive hints
            // For all hints, we also don't care about the license type or cloud status (as we want the maximum number of hints)
            var hintsClient = new HintsClient(crawl, LicenseType.Standard);
            // The cache is loaded with the caller's licence type, whereas the client instance
            // itself is created with Standard.
            HintsClient.LoadCache(crawl, processDatabaseSession, licenseType);
            var hints = hintsClient.FetchAllHints(processDatabaseSession);

            // Only entries of type Hint reach the sections; any other type from FetchAllHints is
            // dropped here.
            var hintEnums = hints.Where(x => x.Type == HintType.Hint);

            // Define a default collection of Sections so we can see any empty sections
            // Ordinal sections: hint.Section/SubSection map onto HintsClient section labels, which
            // are culture-invariant and not culture-equivalent to a default-culture Dictionary.
            var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal)
            {
                { "Crawl Report", [] },
                { "Crawl", [] },
                { "Internal URLs", [] },
                { "Redirects", [] },
                { "Resources", [] },
                { "Indexability", [] },
                { "Links", [] },
                { "On Page", [] },
                { "Duplicate Content", [] },
                { "Social", [] },
                { "Rendered", [] },
                { "Security", [] }
            };

            // Example: a major version of 4 adds "Page Speed", "Mobile Friendly" and "Front-end",
            // and 5 or higher adds "Performance" and "Mobile Friendly". Add throws on a duplicate
            // key, so these names must not repeat those in the initializer.
            if (crawl.VersionMajor < 5)
            {
                sections.Add("Page Speed", []);
                sections.Add("Mobile Friendly", []);
                sections.Add("Front-end", []);
            }
            else
            {
                sections.Add("Performance", []);
                sections.Add("Mobile Friendly", []);
            }

            sections.Add("Accessibility", []);
            sections.Add("XML Sitemaps", []);
            sections.Add("International", []);
            sections.Add("Organic Search Traffic", []);
            sections.Add("AMP", []);
            sections.Add("External URLs", []);

            // Run each hint through the same crawl filter the live client applies, without a
            // hit-count (failedHints) check: this builds the static hint catalogue, not a
            // per-crawl result, so every hint whose settings pass the predicate is included.
            foreach (var hint in hintEnums)
            {
                List<Hint>? section = null;
                // A hint is placed by its Section first and by its SubSection only when the
                // Section is not a known key; a hint matching neither is skipped.
                if (sections.TryGetValue(hint.Section, out var enteredSection))
                    section = enteredSection;
                else if (hint.SubSection.IsNotNullOrEmpty() && sections.TryGetValue(hint.SubSection, out var enteredSubSection))
                    section = enteredSubSection;

                if (section is null)
                    continue;
                // The same inclusion predicate the live client uses is applied against the fully
                // enabled settings built above.
                if (!HintsClient.CanIncludeHint(crawl.Settings, crawl.HintStatistics, hint))
                    continue;
                // A missing title gets a placeholder built from the hint id, so the ordinal sort
                // below always has a value to compare.
                if (hint.Title.IsNullOrEmpty())
                    hint.Title = "NO TITLE FOR " + hint.Id;

                // When Section and SubSection both match keys, the hint goes only to the Section
                // list, so each hint is added at most once.
                section.Add(hint);
            }

            // Special hack, so we get data for both types of page structure
            sections["Crawl"] = sections["Crawl Report"];
            // After the swap the "Crawl" key holds the "Crawl Report" list, and hints that were
            // placed directly under "Crawl" are dropped.
            sections.Remove("Crawl Report");

            // Sort hints within each section group into alphabetical order
            // Sort by title within each hint
            // Ordinal: hint titles/sections are culture-invariant labels.
            var response = new SectionHintsResponse();
            foreach (var sec in sections)
            {
                // Sections left empty are omitted, and the first hint's SectionUrl stands for the
                // whole section.
                if (!sec.Value.Any()) continue;

                var secHint = new SectionHint
                {
                    Name = sec.Key,
                    Url = sec.Value[0].SectionUrl,
                    Hints = sec.Value.OrderBy(h => h.Title, StringComparer.Ordinal).ToList()
                };

                // Each section's hints are ordered by title before it is added, so only the
                // sections themselves still need sorting.
                response.SectionHints.Add(secHint);
            }

            // Sort sections by name
            response.SectionHints = response.SectionHints.OrderBy(s => s.Name, StringComparer.Ordinal).ToList();

            // The order of the dictionary does not carry into the response, because of the ordinal
            // sort by name; for example "AMP" comes before "Accessibility" since 'M' sorts before
            // 'c'.
            return response;
        }
    }
}
