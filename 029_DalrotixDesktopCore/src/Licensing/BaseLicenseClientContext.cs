/*
 * Keeps the desktop client's licence state in step across three places: the settings reached
 * through the GetLicenseSettings and SaveLicenseSettings delegates, the in-memory
 * SubscriptionLicense and UserMachineLicenseData, and the global properties on the Loki logger.
 * LoadLicense handles startup. It rebuilds a licence from the saved settings and then refreshes
 * the user's licences from the ILicenseClient. Syncing fetches the user's licences, picks one for
 * this machine, activates it when needed and writes its id, type, expiry and owner email back to
 * settings. When no licence can be used, InitDefaults clears those settings and replaces both
 * in-memory objects with a default licence. Almost every member goes through LoadSettings, so the
 * settings delegate must be set before any of them runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.License.Abstractions;
using Serilog;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Desktop.Core.Licensing
{
    /// <summary>
    /// Derived classes supply the two abstract members. LoadLicense and the desktop sync call
    /// UpdateSettingsFromSubscriptionLicense, and ActivateLicense and DeactivateLicense call
    /// SyncAndSaveSubscriptionLicense after a confirmed server change.
    /// </summary>
    public abstract class BaseLicenseClientContext : ILicenseClientContext
    {
        public ILokiLogger Logger => _logger;

        private readonly ILokiLogger _logger;
        private readonly ILicenseClient _licenseClient;
        /// <summary>
        /// Day the licence was last confirmed valid, held only in memory. IsCachedLicenseValid
        /// compares it with today.
        /// </summary>
        private DateTime? _licenseCheckDate;

        /// <summary>
        /// Tagged with the runtime type of the derived class. GetFreshLogger layers the user and
        /// licence properties on top of it.
        /// </summary>
        protected ILogger Log { get; }

        public abstract void UpdateSettingsFromSubscriptionLicense();
        public abstract SubscriptionLicense SyncAndSaveSubscriptionLicense(bool activateAssignedPaid = false);
        /// <summary>
        /// Must return a non-null settings object, because LoadSettings throws otherwise.
        /// EnrichLoggers is the only member that reads settings without going through LoadSettings.
        /// </summary>
        public Func<ILicenseSettings> GetLicenseSettings { get; set; }
        /// <summary>
        /// SaveSettings skips a null delegate, but InitDefaults and
        /// SyncAndSaveDesktopSubscriptionLicense invoke it directly, so it must be set before
        /// either of them runs.
        /// </summary>
        public Action<ILicenseSettings> SaveLicenseSettings { get; set; }
        public ILicenseClient LicenseClient => _licenseClient;
        public UserMachineLicenseData UserMachineLicenseData { get; set; }
        public SubscriptionLicense SubscriptionLicense { get; set; }

        public BaseLicenseClientContext(ILokiLogger logger, ILicenseClient licenseClient)
        {
            _logger = logger;
            Log = logger.ForContext(GetType());
            // Starting at yesterday makes IsCachedLicenseValid false from construction until
            // UpdateLicenseChecked(true) is called.
            _licenseCheckDate = DateTime.Today.AddDays(-1);
            _licenseClient = licenseClient;
        }

        public ILogger GetFreshLogger()
        {
            // User and licence values come from the in-memory licence only when one exists and
            // settings hold a positive UserId; otherwise they come from settings, with null ids
            // turned into 0. For example, with no licence and settings holding UserId 42 and
            // SubscriptionLicenseId null, the logger gets UserId 42 and SubscriptionLicenseId 0.
            var userId = 0;
            var subscriptionLicenseId = 0;
            LicenseType licenseType = LicenseType.None;
            var settings = LoadSettings();
            if (SubscriptionLicense != null && settings.UserId > 0)
            {
                // The assigned user is preferred and the owner is the fallback.
                userId = SubscriptionLicense.AssignedUserId ?? SubscriptionLicense.OwnerUserId;
                subscriptionLicenseId = SubscriptionLicense.Id;
                licenseType = SubscriptionLicense.Type;
            }
            else
            {
                userId = settings.UserId ?? 0;
                subscriptionLicenseId = settings.SubscriptionLicenseId ?? 0;
                licenseType = settings.LicenseType;
            }

            // The machine id is attached under two property names, MachineId and the device id key
            // that EnrichLoggers also uses.
            return Log
                .ForContext("UserId", userId)
                .ForContext("SubscriptionLicenseId", subscriptionLicenseId)
                .ForContext("LicenseType", licenseType.ToString())
                .ForContext("MachineId", settings.MachineId)
                .ForContext("dalrotix.device.id", settings.MachineId);
        }

        public ILicenseSettings LoadSettings()
        {
            // A missing delegate and a null result both end in a plain Exception. Callers inside
            // try blocks turn it into a logged error.
            var settings = GetLicenseSettings?.Invoke();
            if (settings == null)
            {
                throw new Exception("GetLicenseSettings is null");
            }

            return settings;
        }

        public void SaveSettings(ILicenseSettings settings)
        {
            SaveLicenseSettings?.Invoke(settings);
        }

        /// <summary>
        /// Sets all default license settings to when we don't have a license and emails
        /// </summary>
        public void InitDefaults()
        {
            // Only the licence fields are cleared; UserId, MachineId and MachineName stay as they
            // were.
            var settings = LoadSettings();
            settings.SubscriptionLicenseId = 0;
            settings.LicenseType = LicenseType.None;
            settings.LicenseExpiryDate = null;
            settings.LicenseOwnerEmail = null;
            SaveLicenseSettings.Invoke(settings);
            // This runs after the save, so CreateDefaultSubscriptionLicense reads back the cleared
            // fields and builds a None-type licence with no expiry or email. That call also marks
            // the licence check as not valid.
            UserMachineLicenseData = CreateDefaultUserMachineLicenseDataAndSubscriptionLicense();
            SubscriptionLicense = UserMachineLicenseData.License;
            // The default stands for no licence, so it is not an activated one.
            SubscriptionLicense.Activated = false;
        }

        /// <summary>
        /// Resets to defaults but carries the machine status over. ProvisionalActivation and
        /// InvalidLicense are turned into None, so a status of ProvisionalActivation ends up as
        /// None while any other status is kept as it was.
        /// </summary>
        private void InitDefaultsKeepingStatus(UserMachineStatus status)
        {
            InitDefaults();
            UserMachineLicenseData.UserMachineStatus = status is UserMachineStatus.ProvisionalActivation or UserMachineStatus.InvalidLicense
                ? UserMachineStatus.None
                : status;
        }

        #region License Handling

        /// <summary>
        /// Load and initialize license at startup
        /// </summary>
        public void LoadLicense()
        {
            // Startup order: rebuild the licence from settings, enrich the loggers, drop a Server
            // licence, let the derived class update settings, then refresh from the server only
            // while a licence remains. Errors are logged and not rethrown.
            try
            {
                SubscriptionLicense license = GetSubscriptionLicense();

                EnrichLoggers();

                // Server licences are not kept on the desktop. DeactivateLicense resets the
                // defaults and resyncs when the server confirms, and clearing the local reference
                // skips the server refresh below.
                if (license.Type == LicenseType.Server)
                {
                    DeactivateLicense(license.Id);
                    license = null;
                }

                // This runs even after a Server licence was dropped, so the derived class sees the
                // reset state.
                UpdateSettingsFromSubscriptionLicense();

                if (license is null)
                {
                    return;
                }

                // The fetched data is kept in UserMachineLicenseData as a side effect, and the
                // return value is ignored.
                GetUserMachineLicenseData();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred in LoadLicense for subscription license {SubscriptionLicenseId}", SubscriptionLicense?.Id);
            }
        }

        /// <summary>
        /// Builds the current SubscriptionLicense from the saved settings
        /// </summary>
        public SubscriptionLicense GetSubscriptionLicense(bool? activated = null)
        {
            // Declared outside the try so the catch block can log the user id.
            ILicenseSettings settings = null;
            try
            {
                settings = LoadSettings();
                var log = GetFreshLogger();

                // A missing or zero user id gives the default None-type licence and nothing else.
                if (settings.UserId == null || settings.UserId == 0)
                {
                    InitDefaults();
                    log.Warning("Getting subscription license failed. No UserId found in settings");
                    return SubscriptionLicense;
                }

                if (settings.SubscriptionLicenseId == null || settings.SubscriptionLicenseId == 0)
                {
                    // Read before the reset, because InitDefaults replaces UserMachineLicenseData
                    // with one whose status is None.
                    var currentStatus = UserMachineLicenseData?.UserMachineStatus ?? UserMachineStatus.None;
                    InitDefaultsKeepingStatus(currentStatus);
                    log.Warning("Getting subscription license failed. No SubscriptionLicenseId found in settings");
                    return SubscriptionLicense;
                }

                // Compared with the local clock, so an expiry date of yesterday gives Expired
                // true, and a null expiry never counts as expired.
                bool expired = settings.LicenseExpiryDate.HasValue && settings.LicenseExpiryDate.Value < DateTime.Now;

                // The rebuilt licence always has Status Activated and takes AssignedUserId from
                // settings; OwnerUserId is not set.
                SubscriptionLicense = new SubscriptionLicense()
                {
                    AssignedUserId = settings.UserId.GetValueOrDefault(),
                    MachineId = settings.MachineId,
                    MachineName = settings.MachineName,
                    Type = settings.LicenseType,
                    Id = settings.SubscriptionLicenseId.GetValueOrDefault(),
                    ExpiryDate = settings.LicenseExpiryDate,
                    Status = LicenseStatus.Activated,
                    Expired = expired,
                    OwnerEmail = settings.LicenseOwnerEmail
                };

                // Activated is changed only when a value is passed; with null it keeps the value
                // the new object starts with.
                if (activated != null)
                {
                    SubscriptionLicense.Activated = activated.Value;
                }

                return SubscriptionLicense;
            }
            catch (Exception ex)
            {
                // Any error yields a default licence built from settings, which also marks the
                // licence check as not valid.
                Log.Error(ex, "Error occurred in GetSubscriptionLicense for user {UserId}", settings?.UserId);
                return CreateDefaultSubscriptionLicense();
            }
            finally
            {
                // Runs on every exit, including the early returns, so the log properties match
                // whatever SubscriptionLicense now holds.
                EnrichLoggers();
            }
        }

        /// <summary>
        /// Gets SubscriptionLicense from the Api and saves it in the settings
        /// </summary>
        public SubscriptionLicense SyncAndSaveDesktopSubscriptionLicense(bool activateAssignedPaid = false)
        {
            List<SubscriptionLicense> licenses;
            var settings = LoadSettings();
            var log = GetFreshLogger();

            try
            {
                // When the server cannot be reached, the fetch returns default data with an empty
                // list. The method then takes the no-licences branch and returns the default
                // licence with status None.
                UserMachineLicenseData = FetchUsersSubscriptionLicenses();
                // Captured here so that each reset below can restore it.
                var userMachineStatus = UserMachineLicenseData.UserMachineStatus;
                licenses = UserMachineLicenseData.Licenses ?? new List<SubscriptionLicense>();
                if (licenses.Count == 0)
                {
                    InitDefaultsKeepingStatus(userMachineStatus);
                    log.Warning("Syncing and saving desktop licenses. No Subscription Licenses Returned");
                    return SubscriptionLicense;
                }

                // Three passes, and in each pass the first match in server order wins. First, a
                // Pro, Friend or Lite licence, or one whose type casts to 9345866, that is already
                // bound to this machine and Activated.
                var license = licenses.FirstOrDefault(l =>
                {
                    if ((l.Type is LicenseType.Pro or LicenseType.Friend or LicenseType.Lite || (int)l.Type == 9345866) && l.MachineId == settings.MachineId)
                    {
                        return l.Status == LicenseStatus.Activated;
                    }

                    return false;
                });

                if (license == null && activateAssignedPaid)
                {
                    log.Warning("Syncing and saving desktop licenses. No Activated License Found. Matching paid license is assigned to user. Attempting to activate license");
                    // Second pass, only when asked for: one of the same types that is unbound and
                    // assigned to nobody (null or 0) or to the current user.
                    license = licenses.FirstOrDefault(l =>
                    {
                        if ((l.Type is LicenseType.Pro or LicenseType.Friend or LicenseType.Lite || (int)l.Type == 9345866) && l.MachineId == null && (l.AssignedUserId == null || l.AssignedUserId == settings.UserId || l.AssignedUserId == 0))
                        {
                            return true;
                        }
                        return false;
                    });
                }

                if (license == null)
                {
                    // Last pass: a Trial licence bound to this machine or to no machine.
                    license = licenses.FirstOrDefault(l =>
                    {
                        return l.Type == LicenseType.Trial && (l.MachineId == settings.MachineId || l.MachineId == null);
                    });
                }

                // A None-type result counts as no licence.
                if ((license == null || license.Type == LicenseType.None))
                {
                    InitDefaultsKeepingStatus(userMachineStatus);
                    log.Warning("Syncing and saving desktop licenses. No existing license found.");
                    return SubscriptionLicense;
                }

                // A pick that is not yet Activated goes through ActivateLicense, which fetches
                // again, resets to defaults and, on success, calls SyncAndSaveSubscriptionLicense.
                // When activation fails, the method returns the reset default licence.
                if (license.Status != LicenseStatus.Activated)
                {
                    if (!ActivateLicense(license.Id))
                    {
                        log.Warning("License {SubscriptionLicenseId} did not activate successfully.", license.Id);
                        InitDefaultsKeepingStatus(userMachineStatus);
                        return SubscriptionLicense;
                    }
                }

                // The picked licence's fields are saved first, so GetSubscriptionLicense rebuilds
                // from them. That rebuilt licence always has Status Activated, so the line below
                // sets Activated to true.
                settings.SubscriptionLicenseId = license.Id;
                settings.LicenseType = license.Type;
                settings.LicenseExpiryDate = license.ExpiryDate;
                settings.LicenseOwnerEmail = license.OwnerEmail;
                SaveLicenseSettings.Invoke(settings);
                SubscriptionLicense = GetSubscriptionLicense();
                UpdateSettingsFromSubscriptionLicense();
                SubscriptionLicense.Activated = SubscriptionLicense.Status == LicenseStatus.Activated;

                return SubscriptionLicense;
            }
            catch (Exception ex)
            {
                // Only an exception leads to the null return; every early return gives the default
                // licence instead.
                Log.Error(ex, "Error occurred in Application SyncAndSaveSubscriptionLicense for user {UserId}", settings.UserId);
            }

            return null;
        }

        /// <summary>
        /// Deactivates license, sets to default and saves to API
        /// </summary>
        public void DeactivateLicense(int subscriptionLicenseId = 0)
        {
            var settings = LoadSettings();
            // An id of 0 is passed to the server unchanged.
            var log = GetFreshLogger().ForContext("SubscriptionLicenseId", subscriptionLicenseId);
            log.Information("Deactivating desktop license");

            // Without a user id, nothing is sent and no local state changes.
            if (!settings.UserId.HasValue)
            {
                log.Warning("DeactivateLicense failed. No UserId found in settings");
                return;
            }

            var deactivateLicenseRequest = new LicenseValidationRequest(settings.UserId.Value, subscriptionLicenseId, settings.MachineId, settings.MachineName);
            var deactivated = _licenseClient.DeactivateLicense(deactivateLicenseRequest);
            // Defaults are reset whether or not the server confirmed; the resync happens only when
            // it did.
            InitDefaults();
            if (deactivated)
            {
                SyncAndSaveSubscriptionLicense();
            }
        }

        /// <summary>
        /// Activates license, pulls SubscriptionLicense from api and saves it to settings
        /// </summary>
        /// <returns></returns>
        public bool ActivateLicense(int subscriptionLicenseId = 0)
        {
            var settings = LoadSettings();
            var log = GetFreshLogger().ForContext("SubscriptionLicenseId", subscriptionLicenseId);
            log.Information("Activating desktop license");

            if (!settings.UserId.HasValue)
            {
                log.Warning("ActivateLicense failed. No UserId found in settings");
                return false;
            }

            // This replaces UserMachineLicenseData. A server failure gives an empty list and so a
            // false result.
            UserMachineLicenseData = FetchUsersSubscriptionLicenses();
            List<SubscriptionLicense> licenses = UserMachineLicenseData.Licenses ?? new List<SubscriptionLicense>();
            if (licenses.Count == 0)
            {
                log.Warning("ActivateLicense failed. No licenses to activate");
                return false;
            }

            SubscriptionLicense license;
            // With no id, the first Assigned (not yet activated) licence that is not Server, Trial or None is
            // chosen.
            if (subscriptionLicenseId == 0)
            {
                license = licenses.FirstOrDefault(s => s.Type != LicenseType.Server && s.Type != LicenseType.Trial && s.Type != LicenseType.None && s.Status == LicenseStatus.Assigned);
            }
            else
            {
                // With an explicit id, the lookup ignores type and status, so the Server and null
                // checks below do the filtering.
                license = UserMachineLicenseData.Licenses.FirstOrDefault(s => s.Id == subscriptionLicenseId);
            }

            if (license is null)
            {
                log.Warning("ActivateLicense failed: no license found to activate (requested {RequestedSubscriptionLicenseId})", subscriptionLicenseId);
                return false;
            }

            if (license.Type == LicenseType.Server)
            {
                log.Warning("ActivateLicense failed: user tried to activate a server license {SubscriptionLicenseId} on the desktop version", license.Id);
                return false;
            }

            var request = new LicenseValidationRequest(settings.UserId.Value, subscriptionLicenseId, settings.MachineId, settings.MachineName);
            var activated = _licenseClient.ActivateLicense(request);

            // The server's success reply is checked against a second fetch. The licence must be in
            // the returned list, have status Activated and be bound to this machine's id, or the
            // result becomes false; a licence that comes back Assigned counts as a failure. This
            // fetch also replaces UserMachineLicenseData.
            if (activated)
            {
                var verifyData = FetchUsersSubscriptionLicenses();
                var verifiedLicense = verifyData?.Licenses?.FirstOrDefault(l => l.Id == license.Id);
                if (verifiedLicense is null || verifiedLicense.Status != LicenseStatus.Activated || verifiedLicense.MachineId != settings.MachineId)
                {
                    log.Warning("Server reported activation succeeded for license {SubscriptionLicenseId} but the license is not Activated for this machine (status={ActualStatus}, machineId={ActualMachineId}). Treating as failure to avoid infinite retry.",
                        license.Id, verifiedLicense?.Status, verifiedLicense?.MachineId);
                    activated = false;
                }
            }

            // Defaults are reset either way; on success the derived class's sync rebuilds the
            // licence state.
            InitDefaults();
            if (activated)
            {
                SyncAndSaveSubscriptionLicense();
            }

            return activated;
        }

        #endregion

        #region Loki Logging Enrichment

        /// <summary>
        /// Add global enrichment items to loki logs so we have user and license information
        /// </summary>
        public void EnrichLoggers()
        {
            // Read without LoadSettings, so this does not throw when the delegate is unset. A null
            // or non-positive UserId clears the user and licence properties but still sets the
            // device id.
            ILicenseSettings settings = GetLicenseSettings?.Invoke();
            if (settings != null && settings.UserId.GetValueOrDefault() <= 0)
            {
                ClearLoggerEnrichment();
                _logger.AddGlobalEnrichProperty("dalrotix.device.id", settings.MachineId);
                return;
            }

            // User id preference is assigned user, then owner, then settings, then 0. With no
            // licence and settings UserId 7, the properties become UserId 7, SubscriptionLicenseId
            // 0 and License empty.
            var userId = SubscriptionLicense?.AssignedUserId ?? SubscriptionLicense?.OwnerUserId ?? settings?.UserId ?? 0;
            _logger.AddGlobalEnrichProperty("UserId", userId);
            _logger.AddGlobalEnrichProperty("SubscriptionLicenseId", SubscriptionLicense?.Id ?? 0);
            _logger.AddGlobalEnrichProperty("License", SubscriptionLicense?.Type.ToString() ?? string.Empty);
            _logger.AddGlobalEnrichProperty("LoggedInUserId", settings?.UserId ?? 0);
            _logger.AddGlobalEnrichProperty("dalrotix.device.id", settings?.MachineId);
            // Email and name are blanked every time, not filled from the licence.
            _logger.AddGlobalEnrichProperty("UserEmail", string.Empty);
            _logger.AddGlobalEnrichProperty("UserName", string.Empty);
        }

        /// <summary>
        /// Resets only the user and licence properties; the device id property is left as it is.
        /// </summary>
        public void ClearLoggerEnrichment()
        {
            _logger.AddGlobalEnrichProperty("UserId", 0);
            _logger.AddGlobalEnrichProperty("LoggedInUserId", 0);
            _logger.AddGlobalEnrichProperty("SubscriptionLicenseId", 0);
            _logger.AddGlobalEnrichProperty("License", string.Empty);
            _logger.AddGlobalEnrichProperty("UserEmail", string.Empty);
            _logger.AddGlobalEnrichProperty("UserName", string.Empty);
        }

        #endregion

        #region Default Settings & Values

        /// <summary>
        /// Create license object from settings if we haven't been able to load one (usually due to lack of internet)
        /// </summary>
        public UserMachineLicenseData CreateDefaultUserMachineLicenseDataAndSubscriptionLicense()
        {
            // The default data has no licences and status None, and its expiry is one year before
            // now. It also becomes the current SubscriptionLicense.
            UserMachineLicenseData = new UserMachineLicenseData()
            {
                ExpiryDate = DateTime.Now.AddYears(-1),
                License = CreateDefaultSubscriptionLicense(),
                Licenses = new List<SubscriptionLicense>(),
                UserMachineStatus = UserMachineStatus.None,
            };

            SubscriptionLicense = UserMachineLicenseData.License;

            return UserMachineLicenseData;
        }

        /// <summary>
        /// Create license object from settings if we haven't been able to load one (usually due to lack of internet)
        /// Also marks the license as not checked so we retry
        /// </summary>
        public SubscriptionLicense CreateDefaultSubscriptionLicense()
        {
            var settings = LoadSettings();
            // Built from settings with Id 0, Status Activated, Activated true and Expired false,
            // whatever the saved expiry date is. It replaces the current SubscriptionLicense.
            SubscriptionLicense = new SubscriptionLicense()
            {
                OwnerUserId = settings.UserId.GetValueOrDefault(),
                AssignedUserId = settings.UserId.GetValueOrDefault(),
                MachineId = settings.MachineId,
                MachineName = settings.MachineName,
                Type = settings.LicenseType,
                Id = 0,
                ExpiryDate = settings.LicenseExpiryDate,
                Status = LicenseStatus.Activated,
                Expired = false,
                OwnerEmail = settings.LicenseOwnerEmail,
                Activated = true
            };

            // The returned logger is discarded. EnrichLoggers then pushes the new licence into the
            // global properties.
            GetFreshLogger();
            EnrichLoggers();

            // Marks the cache stale and saves the failure flags, so the next check goes back to
            // the server.
            UpdateLicenseChecked(false);
            return SubscriptionLicense;
        }

        #endregion

        #region Settings Licese Checked

        public bool IsCachedLicenseValid()
        {
            var settings = LoadSettings();
            // Both parts must hold: the saved flag and an in-memory date of today or later. After
            // a restart the date starts at yesterday, so this returns false even if the saved flag
            // is true.
            return settings.LicenseChecked && _licenseCheckDate.HasValue && _licenseCheckDate.Value >= DateTime.Today;
        }

        /// <summary>
        /// Saves licensechecked to settings so we can check as regularly
        /// </summary>
        public void UpdateLicenseChecked(bool valid)
        {
            var settings = LoadSettings();
            // Valid sets the date to today; invalid sets it to yesterday and records the failure
            // reason. Either way the settings are saved through SaveSettings.
            _licenseCheckDate = valid ? DateTime.Today : DateTime.Today.AddDays(-1);
            settings.LicenseChecked = valid;
            if (valid)
            {
                settings.LicenseCheckFailed = false;
                settings.LicenseCheckedFailedReason = string.Empty;
            }
            else
            {
                settings.LicenseCheckFailed = true;
                settings.LicenseCheckedFailedReason = "License was not valid";
            }

            SaveSettings(settings);
        }

        /// <summary>
        /// Only the side effect on UserMachineLicenseData is used here.
        /// </summary>
        public void GetUserMachineLicenseData()
        {
            FetchUsersSubscriptionLicenses();
        }

        public UserMachineLicenseData FetchUsersSubscriptionLicenses()
        {
            // Never returns null. A missing user, a null reply or an error gives the default data,
            // which also resets SubscriptionLicense and marks the check as not valid.
            var refreshedLicense = TryRefreshUsersSubscriptionLicenses();
            return refreshedLicense ?? CreateDefaultUserMachineLicenseDataAndSubscriptionLicense(); ;
        }

        public UserMachineLicenseData TryRefreshUsersSubscriptionLicenses()
        {
            var settings = LoadSettings();
            var log = GetFreshLogger();
            try
            {
                // The status flags are cleared on the loaded settings object before each attempt,
                // so they describe only this attempt.
                settings.LicenseServerConnectionFailed = false;
                settings.LicenseChecked = false;
                settings.LicenseCheckFailed = false;
                settings.LicenseCheckedFailedReason = string.Empty;
                // Returns null without contacting the server when the user id is missing or zero.
                if (!settings.UserId.HasValue || settings.UserId.GetValueOrDefault() == 0)
                {
                    return null;
                }

                var request = new AccountMachineRequest(settings.UserId.GetValueOrDefault(), settings.MachineId, settings.MachineName, false);
                var licenseData = _licenseClient.FetchUsersSubscriptionLicenses(request);
                settings.LicenseChecked = true;
                if (licenseData != null)
                {
                    // A null list becomes an empty one, and Server licences are removed before
                    // anything else sees them.
                    licenseData.Licenses = (licenseData.Licenses ?? new List<SubscriptionLicense>()).Where(l => l.Type != LicenseType.Server).ToList(); //we don't support server licenses on desktop
                    if (licenseData.Licenses.Count == 0)
                    {
                        log.Warning("UserMachineLicenseData contains no Licenses for User");
                    }

                    // Only a non-null server reply is stored.
                    UserMachineLicenseData = licenseData;
                    return licenseData;
                }
                else
                {
                    settings.LicenseCheckFailed = true;
                    settings.LicenseCheckedFailedReason = "No Licenses Returned";
                    log.Warning("No Licenses returned for User");
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed connection, and its message is recorded as the
                // reason.
                settings.LicenseServerConnectionFailed = true;
                settings.LicenseCheckFailed = true;
                settings.LicenseCheckedFailedReason = ex.Message;
                log.Warning(ex, "Error occurred whilst FetchUsersSubscriptionLicenses for User {UserId}", settings.UserId);
            }

            return null;
        }

        /// <summary>
        /// Check with the API to see if the user has a valid license
        /// </summary>
        /// <returns>bool</returns>
        public bool IsLicenseValid()
        {
            var settings = LoadSettings();
            var log = GetFreshLogger();
            try
            {
                settings.LicenseServerConnectionFailed = false;
                settings.LicenseChecked = false;
                settings.LicenseCheckFailed = false;
                settings.LicenseCheckedFailedReason = string.Empty;
                // Any id below 1 fails at once with the reason "No UserId".
                if (!settings.UserId.HasValue || settings.UserId.GetValueOrDefault() < 1)
                {
                    settings.LicenseCheckFailed = true;
                    settings.LicenseCheckedFailedReason = "No UserId";
                    return false;
                }

                // Sends the saved licence id, or 0 when none is saved.
                var request = new LicenseValidationRequest(settings.UserId.Value, settings.SubscriptionLicenseId.GetValueOrDefault(), settings.MachineId, settings.MachineName);
                var valid = _licenseClient.IsValid(request);
                settings.LicenseChecked = true;
                // Only a true reply from the server returns true; every other path ends in false
                // with a reason set on the settings object.
                if (valid)
                {
                    return true;
                }

                log.Warning("Invalid license.");
                settings.LicenseCheckFailed = true;
                settings.LicenseCheckedFailedReason = "License was not valid";
            }
            catch (Exception ex)
            {
                settings.LicenseServerConnectionFailed = true;
                settings.LicenseCheckFailed = true;
                settings.LicenseCheckedFailedReason = ex.Message;
                log.Warning(ex, "Error occurred whilst checking if User {UserId} has a valid license", settings.UserId);
            }

            return false;
        }

        #endregion
    }
}
