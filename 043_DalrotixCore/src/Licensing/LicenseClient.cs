/*
 * Talks to a remote licensing API for the application. It covers registration, login, password
 * reset, newsletter signup, fetching, activating and deactivating subscription licenses, and
 * checks for reports and audit configuration. Almost every call serializes a request object to
 * JSON and POSTs it to an action path built by GetApiUrl, using a WebRequesterConfig created from
 * the current settings. It then either deserializes an OK body or throws the server's
 * ErrorResponse message. The shared Settings object holds the client's state: login fills the user
 * fields, SyncAndSaveSubscriptionLicense writes the chosen license, logout clears them, and each
 * persists the settings through a new SettingsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Common.Extensions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Resources;
using Dalrotix.Core.Utilities;
using Uri = System.Uri;
using String = Dalrotix.Common.Extensions.StringExtensions;

namespace Dalrotix.Core.Licensing
{
    /// <summary>
    /// Implements ILicenseClient by reading and mutating one Settings instance. Failure handling
    /// differs by method. Register, NewsletterSignup, ResetPassword, Login, LogOut, the fetch
    /// methods and SyncAndSaveSubscriptionLicense catch and log exceptions. IsValid,
    /// ActivateLicense, ActivateFirstLicense, DeactivateLicense and GetWebsiteAuditorConfiguration
    /// let them reach the caller. CanViewReport, UpdateWebsiteAuditLog and both
    /// IsRegisteredRootDomain overloads turn them into a fixed result.
    /// </summary>
    internal class LicenseClient : ILicenseClient
    {
        /// <summary>
        /// Database session passed to every SettingsManager this class creates, so each save goes
        /// through the same session.
        /// </summary>
        private readonly MainDatabaseSession _mainDatabaseSession;
        /// <summary>
        /// Gives access to the logger, the initial settings, user-event recording, the job manager
        /// and the active subscription license.
        /// </summary>
        private readonly Application _application;
        /// <summary>
        /// Copied from the application and may be null, which is why most calls use the
        /// null-conditional operator; SyncAndSaveSubscriptionLicense calls it directly.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Mutable state shared by all methods. Login, LogOut and SyncAndSaveSubscriptionLicense
        /// change it, and UpdateSettings can swap it for another instance.
        /// </summary>
        private Settings _settings;

        /// <summary>
        /// Takes the logger and settings from the application at construction time. A later change
        /// to the application's settings object is not seen here unless UpdateSettings is called.
        /// </summary>
        public LicenseClient(MainDatabaseSession mainDatabaseSession, Application application)
        {
            _mainDatabaseSession = mainDatabaseSession;
            _application = application;
            _logger = application.Logger;

            // Fails construction with ArgumentNullException when the application has no settings,
            // so the other methods can dereference _settings without checking.
            Init(_application.Settings);
        }

        private void Init(Settings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            _settings = settings;
        }

        /// <summary>
        /// Maps the server's reply to a RegistrationResult. On OK, a body of "true" gives Success,
        /// "false" gives EmailInUse, and any body bool.TryParse rejects gives ThrowawayEmail. Any
        /// other status, and any exception, is logged and ends as Failure.
        /// </summary>
        public RegistrationResult Register(AccountCreationRequest accountCreationRequest)
        {
            try
            {
                var accountCreationRequestJson = JsonConvert.SerializeObject(accountCreationRequest);

                var url = GetApiUrl("CreateAccount");

                var webRequestConfig = WebRequesterConfig.Create(_settings);


                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountCreationRequestJson);

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    // The "Registered" event is recorded for every OK reply, including the
                    // EmailInUse and ThrowawayEmail outcomes.
                    _application.AddUserEvent("Registered");

                    // The OK body is parsed as a plain boolean. A body that is not a boolean,
                    // including an empty one, falls through to ThrowawayEmail rather than Failure.
                    if (bool.TryParse(webResponse.Content, out var isValid))
                    {
                        if (isValid)
                            return RegistrationResult.Success;

                        return RegistrationResult.EmailInUse;
                    }

                    return RegistrationResult.ThrowawayEmail;
                }

                _application.AddUserEvent("Registration Failed");

                // Non-OK replies are turned into exceptions so they reach the catch below. An
                // empty body gets a generic message; otherwise the server's ErrorResponse text is
                // used.
                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst registering your account. Please contact support.");
                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                // Logs at Fatal level and swallows the exception, so callers only ever see the
                // Failure result, never the message.
                _logger?.Fatal(exception, "Error occurred in LicenseClient.Register for "+ accountCreationRequest.Email);
            }

            return RegistrationResult.Failure;
        }

        /// <summary>
        /// Returns the parsed boolean from an OK reply. A body that does not parse as a boolean
        /// also yields false, because TryParse leaves status false. Non-OK replies and exceptions
        /// are logged and return false, so false does not tell the caller which case happened.
        /// </summary>
        public bool NewsletterSignup(EmailSignupRequest emailSignupRequest)
        {
            try
            {
                var accountCreationRequestJson = JsonConvert.SerializeObject(emailSignupRequest);

                var url = GetApiUrl("NewsletterSignup");

                var webRequestConfig = WebRequesterConfig.Create(_settings);


                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountCreationRequestJson);

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    _application.AddUserEvent("Newsletter Signup");

                    // The TryParse result is ignored on purpose; status already holds false when
                    // parsing fails.
                    bool.TryParse(webResponse.Content, out var status);

                    return status;
                }

                _application.AddUserEvent("Newsletter Signup Failed");

                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst signing up to Dalrotix newsletter. Please contact support.");
                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, "Error occurred in LicenseClient.NewsletterSignup for " + emailSignupRequest.Email);
            }

            return false;
        }

        /// <summary>
        /// Signs the user out of this machine. A paid license is released on the server first, then
        /// the account and license fields are cleared and the settings saved. If DeactivateLicense
        /// throws, control jumps to the catch, so the user event, the clearing and the save are all
        /// skipped.
        /// </summary>
        public void LogOut()
        {
            try
            {
                // Only licenses that are neither Free nor Trial are deactivated remotely; Free and
                // Trial licenses stay bound to the machine.
                if (_settings.SubscriptionLicenseId.HasValue &&
                    _settings.LicenseType != LicenseType.Free &&
                    _settings.LicenseType != LicenseType.Trial)
                {
                    DeactivateLicense(_settings.SubscriptionLicenseId.Value);
                    // DeactivateLicense calls SyncAndSaveSubscriptionLicense, which may have
                    // stored another license type. This line forces Free afterwards, so the type
                    // saved below is Free.
                    _settings.LicenseType = LicenseType.Free;
                }

                _application.AddUserEvent("Logged Out");

                // Clears the identity and license fields. LicenseType and LicenseExpiryDate are
                // not reset here. UserId is set to 0, not null, so later checks that only test
                // HasValue still see a value.
                _settings.SubscriptionLicenseId = null;
                _settings.UserId = 0;
                _settings.UserAlreadyHadTrial = null;
                _settings.FirstName = null;
                _settings.LastName = null;
                _settings.Email = null;
                _settings.RootDomain = null;
                _settings.LicenseOwnerEmail = null;

                // Persists the cleared state; without this, the previous user would be restored
                // from the database on the next start.
                var settingsManager = new SettingsManager(_mainDatabaseSession);
                settingsManager.Save(_settings);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, "Error occurred in LicenseClient.LogOut");
            }
        }

        /// <summary>
        /// Asks the server to send a password reset. The result is the string "AssignedNoAccount"
        /// only when the OK body is exactly that JSON string literal, quotes included. It returns
        /// null both for any other OK reply and after a logged failure.
        /// </summary>
        public string ResetPassword(string email)
        {
            try
            {
                var passwordResetRequest = new PasswordResetRequest
                {
                    Email = email,
                };

                var passwordResetJson = JsonConvert.SerializeObject(passwordResetRequest);

                var url = GetApiUrl("AccountResetPassword");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, passwordResetJson);

                // The "Reset Password" event is recorded before the status is checked, so failed
                // resets are recorded too.
                _application.AddUserEvent("Reset Password");

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    // The raw body is compared without deserializing, so the double quotes of the
                    // JSON string must be part of the comparison.
                    if (webResponse.Content == "\"AssignedNoAccount\"")
                        return "AssignedNoAccount";

                    return null;
                }

                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst resetting your password. Please contact support.");
                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, "Error occurred in LicenseClient.ResetPassword for " + email);
            }

            return null;
        }

        /// <summary>
        /// Logs in and, on success, copies the returned user details into settings, synchronises
        /// the license for this machine and saves. It returns the server's login response with
        /// license fields filled in from the sync. Any failure is logged and returns null.
        /// </summary>
        public AccountLoginResponse Login(string email, string password)
        {
            try
            {
                // The machine id and name go with the credentials so the server can associate the
                // login with this machine.
                var accountLoginRequest = new AccountLoginRequest
                {
                    Email = email,
                    Password = password,
                    MachineId = _settings.MachineId,
                    MachineName = _settings.MachineName
                };

                var accountLoginRequestJson = JsonConvert.SerializeObject(accountLoginRequest);

                var url = GetApiUrl("AccountLogin");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountLoginRequestJson);
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    // An OK reply with an empty body is treated as a failure, since there is
                    // nothing to deserialize.
                    if (String.IsNullOrEmpty(webResponse.Content))
                    {
                        _application.AddUserEvent("Login Failed");
                        throw new Exception("An error ocurred whilst logging in. Please contact support.");
                    }

                    var accountLoginResponse = JsonConvert.DeserializeObject<AccountLoginResponse>(webResponse.Content);

                    // These settings must be written before SyncAndSaveSubscriptionLicense,
                    // because that call reads UserId to fetch the user's licenses.
                    _settings.UserId = accountLoginResponse.UserId;
                    _settings.UserAlreadyHadTrial = accountLoginResponse.UserAlreadyHadTrial;
                    _settings.Email = accountLoginResponse.Email;
                    _settings.FirstName = accountLoginResponse.FirstName;
                    _settings.LastName = accountLoginResponse.LastName;
                    _application.AddUserEvent("Logged In");
                    var licenseResponse = SyncAndSaveSubscriptionLicense();
                    // The sync returns null when it cannot fetch or save a license; the response
                    // then keeps whatever license fields the server sent.
                    if (licenseResponse != null)
                    {
                        accountLoginResponse.Activated = licenseResponse.Activated ?? false;
                        accountLoginResponse.Type = licenseResponse.Type.ToString();
                        // A missing subscription id becomes default, which is 0 for a numeric id.
                        accountLoginResponse.SubscriptionId = licenseResponse.SubscriptionId ?? default;
                        accountLoginResponse.MachineId = licenseResponse.MachineId;
                    }

                    // Saves even when the sync returned null, so the user fields written above are
                    // persisted either way.
                    var settingsManager = new SettingsManager(_mainDatabaseSession);
                    settingsManager.Save(_settings);

                    return accountLoginResponse;
                }

                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst registering your account. Please contact support.");
                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                // The log uses the email stored in settings. That is the newly returned email if
                // the failure came after the assignment above, or the earlier value otherwise.
                _logger?.Fatal(exception, "Error occurred in LicenseClient.Login for " + _settings.Email);
                return null;
            }
        }

        /// <summary>
        /// Returns every subscription license the server lists for the logged-in user and this
        /// machine. It returns null when no user id is set, and after any logged failure.
        /// </summary>
        public List<SubscriptionLicense> FetchUsersSubscriptionLicenses()
        {
            try
            {
                // A UserId of 0 passes this check, because only HasValue is tested.
                if (!_settings.UserId.HasValue)
                    return null;

                var accountMachineRequest = new AccountMachineRequest(_settings.UserId.GetValueOrDefault(), _settings.MachineId, _settings.MachineName);

                var accountMachineRequestJson = JsonConvert.SerializeObject(accountMachineRequest);

                var url = GetApiUrl("FetchSubscriptionLicenses");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountMachineRequestJson);

                // Empty content is checked before the status, so even an OK reply with no body is
                // treated as an error.
                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst fetching your licenses. Please contact support.");

                if (webResponse.StatusCode == HttpStatusCode.OK)
                    return JsonConvert.DeserializeObject<List<SubscriptionLicense>>(webResponse.Content);

                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, $"Error occurred in LicenseClient.FetchUsersSubscriptionLicenses for User {_settings.UserId}");
                return null;
            }
        }

        /// <summary>
        /// Same request shape and failure handling as FetchUsersSubscriptionLicenses, but it asks
        /// for recently expired licenses with failed payments.
        /// </summary>
        public List<ExpiredLicenseWithFailedPayment> FetchUsersRecentlyExpiredLicenses()
        {
            try
            {
                if (!_settings.UserId.HasValue)
                    return null;

                var accountMachineRequest = new AccountMachineRequest(_settings.UserId.GetValueOrDefault(), _settings.MachineId, _settings.MachineName);

                var accountMachineRequestJson = JsonConvert.SerializeObject(accountMachineRequest);

                var url = GetApiUrl("FetchRecentlyExpiredLicensesWithPaymentFailures");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountMachineRequestJson);

                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst fetching your licenses. Please contact support.");

                if (webResponse.StatusCode == HttpStatusCode.OK)
                    return JsonConvert.DeserializeObject<List<ExpiredLicenseWithFailedPayment>>(webResponse.Content);

                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, $"Error occurred in LicenseClient.FetchUsersRecentlyExpiredLicenses for User {_settings.UserId}");
                return null;
            }
        }


        /// <summary>
        /// Reports whether the stored license is usable. It returns false when the user id or
        /// license id is missing or 0. It returns true for a Free license without contacting the
        /// server. For other types it asks the server, and server or network errors propagate as
        /// exceptions because this method has no catch.
        /// </summary>
        public bool IsValid()
        {
            if (!_settings.UserId.HasValue || _settings.UserId.Value == 0)
                return false;

            if (!_settings.SubscriptionLicenseId.HasValue || _settings.SubscriptionLicenseId.Value == 0)
                return false;

            // Free licenses are accepted locally, so no request is made for them.
            if (_settings.LicenseType == LicenseType.Free)
                return true;

            var subscriptionLicenseRequest = new AccountSubscriptionLicenseRequest(_settings.UserId.Value, _settings.SubscriptionLicenseId.Value, _settings.MachineId, _settings.MachineName);

            var subscriptionLicenseRequestJson = JsonConvert.SerializeObject(subscriptionLicenseRequest);

            var url = GetApiUrl("IsSubscriptionLicenseValid");

            var webRequestConfig = WebRequesterConfig.Create(_settings);
            var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, subscriptionLicenseRequestJson);

            if (String.IsNullOrEmpty(webResponse.Content))
                throw new Exception("An error ocurred whilst your license validity. Please contact support.");

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // An OK body that is not a boolean yields false.
                bool.TryParse(webResponse.Content, out var isValid);
                return isValid;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
        }

        /// <summary>
        /// Activates the given license for this machine on the server, then re-syncs local
        /// settings. It returns false only when no user id is set. Every other failure throws to
        /// the caller.
        /// </summary>
        public bool ActivateLicense(int subscriptionLicenseId)
        {
            if (!_settings.UserId.HasValue)
                return false;

            var subscriptionLicenseRequest = new AccountSubscriptionLicenseRequest(_settings.UserId.Value, subscriptionLicenseId, _settings.MachineId, _settings.MachineName);

            var subscriptionLicenseRequestJson = JsonConvert.SerializeObject(subscriptionLicenseRequest);

            var url = GetApiUrl("ActivateSubscriptionLicense");

            var webRequestConfig = WebRequesterConfig.Create(_settings);
            var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, subscriptionLicenseRequestJson);

            if (String.IsNullOrEmpty(webResponse.Content))
                throw new Exception("An error ocurred whilst activating your license. Please contact support.");

            // The "Activated License" event is recorded before the status is checked, so it also
            // appears when activation then throws.
            _application.AddUserEvent("Activated License");
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // Re-syncs so settings reflect the newly activated license.
                // SyncAndSaveSubscriptionLicense can itself call ActivateLicense for a trial, so
                // this nesting can occur. Its null result is ignored, and true is still returned.
                SyncAndSaveSubscriptionLicense();
                return true;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
        }

        /// <summary>
        /// Activates the first license that is neither Trial nor Free and whose status is Inactive,
        /// in the order the server returned them. It returns false when there is no user id, no
        /// fetched licenses (including a failed fetch) or no such license.
        /// </summary>
        public bool ActivateFirstLicense()
        {
            if (!_settings.UserId.HasValue)
                return false;

            var licenses = FetchUsersSubscriptionLicenses();

            if (licenses == null || licenses.Count == 0)
                return false;
                
            // Despite the variable name, the filter excludes Trial and Free licenses, so only
            // paid, unused licenses are picked.
            var freeTrialLicense = licenses.FirstOrDefault(s => s.Type != LicenseType.Trial && s.Type != LicenseType.Free && s.Status == LicenseStatus.Inactive);

            if (freeTrialLicense == null)
                return false;

            var subscriptionLicenseRequest = new AccountSubscriptionLicenseRequest(_settings.UserId.Value, freeTrialLicense.Id, _settings.MachineId, _settings.MachineName);

            var subscriptionLicenseRequestJson = JsonConvert.SerializeObject(subscriptionLicenseRequest);

            var url = GetApiUrl("ActivateSubscriptionLicense");

            var webRequestConfig = WebRequesterConfig.Create(_settings);
            var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, subscriptionLicenseRequestJson);

            if (String.IsNullOrEmpty(webResponse.Content))
                throw new Exception("An error ocurred whilst activating your license. Please contact support.");

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // Unlike ActivateLicense, the event here is recorded only after an OK reply.
                _application.AddUserEvent("Activated First License");
                SyncAndSaveSubscriptionLicense();
                return true;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
        }


        /// <summary>
        /// Releases the given license from this machine on the server. It returns false only when
        /// there is no user id; every other failure throws.
        /// </summary>
        public bool DeactivateLicense(int subscriptionLicenseId)
        {
            if (!_settings.UserId.HasValue)
                return false;

            var subscriptionLicenseRequest = new AccountSubscriptionLicenseRequest(_settings.UserId.Value, subscriptionLicenseId, _settings.MachineId, _settings.MachineName);

            var subscriptionLicenseRequestJson = JsonConvert.SerializeObject(subscriptionLicenseRequest);

            var url = GetApiUrl("DeactivateSubscriptionLicense");

            var webRequestConfig = WebRequesterConfig.Create(_settings);
            var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, subscriptionLicenseRequestJson);

            if (String.IsNullOrEmpty(webResponse.Content))
                throw new Exception("An error ocurred whilst deactivating your license. Please contact support.");

            _application.AddUserEvent("Deactivated License");
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // On success the job manager is stopped before re-syncing, so running jobs do not
                // continue after the license is released.
                _application.StopJobManager();
                SyncAndSaveSubscriptionLicense();
                return true;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
        }

        /// <summary>
        /// Chooses which of the user's licenses this machine should use, stores its fields in
        /// settings and in the application, and saves. It returns a license built from settings,
        /// with Activated set to true only when this call activated a trial. Any exception,
        /// including one thrown by ActivateLicense, is logged and returns null without saving.
        /// </summary>
        public SubscriptionLicense SyncAndSaveSubscriptionLicense()
        {
            var activated = false;
            SubscriptionLicense licenseResponse;
            try
            {
                var licenses = FetchUsersSubscriptionLicenses();
                if (licenses == null)
                    return null;

                // First choice: a paid license (not Trial, not Free) that is already Active on
                // this machine.
                var license = licenses.FirstOrDefault(l => l.Type != LicenseType.Trial
                                                           && l.Type != LicenseType.Free
                                                           && l.MachineId == _settings.MachineId
                                                           && l.Status == LicenseStatus.Active);
                if (license == null)
                {
                    // Second choice: a trial already bound to this machine. It is activated only
                    // if not Active, and activated records whether that happened.
                    license = licenses.FirstOrDefault(l => l.Type == LicenseType.Trial
                                                           && l.MachineId == _settings.MachineId);
                    if (license != null && license.Status != LicenseStatus.Active && ActivateLicense(license.Id))
                        activated = true;
                }

                if (license == null)
                {
                    // Third choice: a trial not yet bound to any machine. It is bound to this
                    // machine locally and then activated on the server.
                    license = licenses.FirstOrDefault(l => l.Type == LicenseType.Trial
                                                           && l.MachineId == null);
                    if (license != null)
                    {
                        license.MachineId = _settings.MachineId;
                        license.MachineName = _settings.MachineName;
                        if (ActivateLicense(license.Id))
                            activated = true;
                    }
                }

                if (license == null)
                {
                    // Last choice: a Free license bound to this machine, used as is with no
                    // activation.
                    license = licenses.FirstOrDefault(l => l.Type == LicenseType.Free
                                                           && l.MachineId == _settings.MachineId);
                }

                // A license found above may still be one whose activation attempt returned false;
                // its fields are stored regardless.
                if (license != null)
                {
                    _settings.SubscriptionLicenseId = license.Id;
                    _settings.LicenseType = license.Type;
                    _settings.LicenseExpiryDate = license.ExpiryDate;
                    _settings.RootDomain = license.RootDomain;
                    _settings.LicenseOwnerEmail = license.OwnerEmail;
                    licenseResponse = GetSubscriptionLicense();
                }
                else
                {
                    // No suitable license: the id becomes 0, not null, so GetSubscriptionLicense
                    // still builds a Free license object. RootDomain keeps its previous value in
                    // this branch.
                    _settings.SubscriptionLicenseId = 0;
                    _settings.LicenseType = LicenseType.Free;
                    _settings.LicenseExpiryDate = null;
                    _settings.LicenseOwnerEmail = null;
                    licenseResponse = GetSubscriptionLicense();
                }

                // GetSubscriptionLicense returns non-null here, because the fetch succeeded only
                // with a UserId and SubscriptionLicenseId has just been assigned a value.
                _application.AddUserEvent($"{licenseResponse.Type} License");
                _application.SetSubscriptionLicense(licenseResponse);
                var settingsManager = new SettingsManager(_mainDatabaseSession);
                settingsManager.Save(_settings);

                // Activated is set after SetSubscriptionLicense has received the object.
                licenseResponse.Activated = activated;

                return licenseResponse;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred SyncAndSaveSubscriptionLicense");
            }

            return null;
        }

        /// <summary>
        /// Decides whether a report may be shown while reporting the crawl to the server. Audit id
        /// 1 is always viewable without a request. Only a Free license that gets an OK, non-empty
        /// reply takes the server's answer. Every other path, including missing ids and any
        /// exception, returns CanViewReport = true.
        /// </summary>
        public ViewReportResponse CanViewReport(WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
        {
            //only can't view if we get a response telling us not
            try
            {
                // An audit id of 1 is treated as the sample report: it is recorded as viewed and
                // allowed with no request or license check.
                if (websiteAuditCrawl.WebsiteAuditId == 1)
                {
                    _application.AddUserEvent("Viewed Sample Report");
                    return new ViewReportResponse
                    {
                        CanViewReport = true
                    };
                }

                // Missing ids throw here, but the catch below turns this into CanViewReport =
                // true.
                if (!_settings.UserId.HasValue || !_settings.SubscriptionLicenseId.HasValue)
                    throw new Exception("View report subscription information missing");

                // The "Viewed Report" event is recorded before the request, so it is logged even
                // when the request fails.
                _application.AddUserEvent("Viewed Report");

                var canViewReportRequest = new LicensedReportRequest
                {
                    SubscriptionLicenseId = _settings.SubscriptionLicenseId.Value,
                    UserId = _settings.UserId.Value,
                    Status = websiteAuditCrawl.Status.ToString().SplitCamelCase(),
                    Urls = websiteAuditCrawl.NumberOfAuditedUrls,
                    ImportId = websiteAuditCrawl.ImportedId,
                    WebsiteAuditLogId = websiteAuditCrawl.WebsiteAuditLogId
                };

                // Hint statistics go only for finished crawls, serialized as a JSON string nested
                // inside the outer request JSON.
                if (websiteAuditCrawl.Status == WebsiteAuditor.WebsiteAuditorStatus.Finished && websiteAuditCrawl.HintStatistics != null)
                {
                    canViewReportRequest.HintStatistics = JsonConvert.SerializeObject(websiteAuditCrawl.HintStatistics);
                }


                var jsonRequest = JsonConvert.SerializeObject(canViewReportRequest);

                var url = GetApiUrl("CanViewReport");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, jsonRequest);

                // For non-Free licenses the request is still sent, but its reply is ignored and
                // the default below applies.
                if (_settings.LicenseType == LicenseType.Free && webResponse.StatusCode == HttpStatusCode.OK && webResponse.Content.IsNotNullOrEmpty())
                {
                    return JsonConvert.DeserializeObject<ViewReportResponse>(webResponse.Content);
                }
            }
            catch
            {
            }

            return new ViewReportResponse
            {
                CanViewReport = true
            };
        }

        /// <summary>
        /// Reports a crawl's progress to the server and returns its ViewReportResponse. Audit id 1
        /// returns CanViewReport = true at once. Missing ids throw to the caller, because that
        /// check runs before the try. Every exception inside the try, network errors included,
        /// gives CanViewReport = true.
        /// </summary>
        public ViewReportResponse UpdateWebsiteAuditLog(WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
        {
            if (websiteAuditCrawl.WebsiteAuditId == 1)
            {
                return new ViewReportResponse
                {
                    CanViewReport = true
                };
            }

            // This is the only path where the method throws: the check sits outside the try,
            // unlike in CanViewReport.
            if (!_settings.UserId.HasValue || !_settings.SubscriptionLicenseId.HasValue)
                throw new Exception("View report subcription information missing");

            var canViewReportRequest = new LicensedReportRequest
            {
                SubscriptionLicenseId = _settings.SubscriptionLicenseId.Value,
                UserId = _settings.UserId.Value,
                Status = websiteAuditCrawl.Status.ToString().SplitCamelCase(),
                Urls = websiteAuditCrawl.NumberOfAuditedUrls,
                ImportId = websiteAuditCrawl.ImportedId,
                WebsiteAuditLogId = websiteAuditCrawl.WebsiteAuditLogId
            };

            var json = JsonConvert.SerializeObject(canViewReportRequest);
            try
            {
                var url = GetApiUrl("UpdateWebsiteAuditLog");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, json);
                // An empty body throws here, and the generic catch below turns it into
                // CanViewReport = true.
                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst checking your license. Please contact support.");

                if (webResponse.StatusCode == HttpStatusCode.OK)
                    return JsonConvert.DeserializeObject<ViewReportResponse>(webResponse.Content);

                // A non-OK reply is returned as a response carrying the server's error text and
                // UpgradeRequired = false, not as an exception.
                if (!string.IsNullOrEmpty(webResponse.Content))
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content);
                    return new ViewReportResponse
                    {
                        Error = error.Error,
                        UpgradeRequired = false
                    };
                }

                return new ViewReportResponse
                {
                    Error = "Failed to contact the licensing server. Do you still have an Internet connection? If you do please try again, but if the problem persists contact support@licensing.example.",
                    UpgradeRequired = false
                };
            }
            catch (WebException)
            {
                return new ViewReportResponse
                {
                    CanViewReport = true
                };
            }
            catch (Exception)
            {
                return new ViewReportResponse
                {
                    CanViewReport = true
                };
            }
        }

        /// <summary>
        /// Picks a hardware fingerprint by runtime: the Mac fingerprint when running on Mono, the
        /// Windows one otherwise.
        /// </summary>
        public string MachineId()
        {
            if (Application.IsMonoRuntime())
                return MacFingerPrint.Id();

            return WindowsFingerPrint.Id();
        }

        /// <summary>
        /// Builds a license object from settings alone, with no request. It returns null when
        /// either the user id or the license id is missing. A value of 0 counts as present, so the
        /// cleared state written by SyncAndSaveSubscriptionLicense still produces an object.
        /// </summary>
        public SubscriptionLicense GetSubscriptionLicense()
        {
            if (!_settings.UserId.HasValue || !_settings.SubscriptionLicenseId.HasValue)
                return null;

            // Expiry is compared with local time. An expiry of yesterday gives Expired = true; a
            // missing expiry date never counts as expired.
            var isExpired = _settings.LicenseExpiryDate.HasValue && _settings.LicenseExpiryDate.Value < DateTime.Now;

            return new SubscriptionLicense
            {
                AssignedUserId = _settings.UserId.GetValueOrDefault(),
                MachineId = _settings.MachineId,
                MachineName = _settings.MachineName,
                Type = _settings.LicenseType,
                Id = _settings.SubscriptionLicenseId.GetValueOrDefault(),
                ExpiryDate = _settings.LicenseExpiryDate,
                Status = LicenseStatus.Active,
                Expired = isExpired,
                RootDomain = _settings.RootDomain,
                OwnerEmail = _settings.LicenseOwnerEmail
            };
        }

        /// <summary>
        /// Fetches the audit configuration for a crawl from the server. It retries only when the
        /// reply body is empty, waiting tries seconds before each retry. With tries starting at 1,
        /// the waits are 1, 2, 3 and 4 seconds, then the fifth empty reply throws, so there are at
        /// most five requests and about ten seconds of waiting. Non-OK replies with a body throw
        /// the server's error.
        /// </summary>
        public IWebsiteAuditorConfiguration GetWebsiteAuditorConfiguration(WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, int tries = 1)
        {
            // The license is rebuilt from current settings for each attempt, including retries.
            var license = GetSubscriptionLicense();
            var settings = websiteAuditCrawl.Settings;

            // Settings and pre-audit results are serialized separately and embedded as JSON
            // strings inside the request JSON, alongside the crawl's version numbers.
            var jsonRequest = JsonConvert.SerializeObject(new LicensedConfigurationRequest(license)
            {
                Settings = JsonConvert.SerializeObject(settings),
                PreAudit = JsonConvert.SerializeObject(websiteAuditCrawl.PreAuditResults),
                VersionMajor = websiteAuditCrawl.VersionMajor,
                VersionMinor = websiteAuditCrawl.VersionMinor,
                VersionBuild = websiteAuditCrawl.VersionBuild
            });

            var url = GetApiUrl("GetAuditConfiguration");

            var webRequestConfig = WebRequesterConfig.Create(_settings);
            var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, jsonRequest);
            if (String.IsNullOrEmpty(webResponse.Content))
            {
                if (tries < 5)
                {
                    // The thread sleeps, so calling this from a UI thread blocks it for the wait.
                    System.Threading.Thread.Sleep(tries * 1000);
                    return GetWebsiteAuditorConfiguration(websiteAuditCrawl, tries + 1);
                }

                throw new Exception("GetConfiguration didn't return any data");
            }

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                var config = JsonConvert.DeserializeObject<WebsiteAuditor.WebsiteAuditorConfiguration>(webResponse.Content);
                // Init runs on the deserialized configuration before it is returned, so callers
                // get it ready to use.
                config.Init();
                return config;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
        }

        /// <summary>
        /// Every action goes to the same fixed API base address; the action name is appended under
        /// the "License2/" path segment.
        /// </summary>
        private string GetApiUrl(string action)
        {
            return string.Format("https://api-v5.licensing.example/api/{0}", "License2/" + action);
        }

        /// <summary>
        /// Checks whether a URL belongs to the root domain of the current license. Licenses other
        /// than Club pass any non-empty URL. A Club license with no root domain fails. Any
        /// exception, including a null license from GetSubscriptionLicense, returns false.
        /// </summary>
        public bool IsRegisteredRootDomain(RegisteredRootDomainRequest registeredRootDomainRequest)
        {
            try
            {
                if (String.IsNullOrEmpty(registeredRootDomainRequest.Url))
                    return false;

                // The license comes from local settings, so no license request is made.
                var lic = GetSubscriptionLicense();

                if (lic.Type != LicenseType.Club)
                    return true;

                if (String.IsNullOrEmpty(lic.RootDomain))
                    return false;

                var config = WebRequesterConfig.Create(_settings);
                var tldLookup = new TldLookup(_logger, lic, config);
                var inputUri = UriUtilities.Create(registeredRootDomainRequest.Url);
                // The suffix is looked up from the input URL only, and the same suffix is then
                // removed from both hosts.
                var suffix = tldLookup.Lookup(inputUri);
                var inputHostParts = inputUri.Host.Replace(suffix, string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var inputHost = inputHostParts.LastOrDefault();
                var licenceUri = UriUtilities.Create(lic.RootDomain);
                var licenceHostParts = licenceUri.Host.Replace(suffix, string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var licenseHost = licenceHostParts.LastOrDefault();
                // Only the last label before the suffix is compared, ignoring case. Any subdomain
                // of the licensed domain therefore matches, and so does the same label under
                // another suffix.
                return string.Equals(licenseHost, inputHost, StringComparison.CurrentCultureIgnoreCase);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Same root-domain check as the overload above, but with a license supplied by the caller
        /// instead of one built from settings.
        /// </summary>
        public bool IsRegisteredRootDomain(SubscriptionLicense license, string url)
        {
            try
            {
                if (String.IsNullOrEmpty(url))
                    return false;

                // A null license throws here, and the catch returns false.
                if (license.Type != LicenseType.Club)
                    return true;

                if (String.IsNullOrEmpty(license.RootDomain))
                    return false;

                var config = WebRequesterConfig.Create(_settings);
                var tldLookup = new TldLookup(_logger, license, config);
                var inputUri = UriUtilities.Create(url);
                // The TldLookup is given this license and the request config, so building it
                // depends on current settings.
                var suffix = tldLookup.Lookup(inputUri);
                var inputHostParts = inputUri.Host.Replace(suffix, string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var inputHost = inputHostParts.LastOrDefault();
                var licenceUri = UriUtilities.Create(license.RootDomain);
                var licenceHostParts = licenceUri.Host.Replace(suffix, string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var licenseHost = licenceHostParts.LastOrDefault();
                return string.Equals(licenseHost, inputHost, StringComparison.CurrentCultureIgnoreCase);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Fetches the trial license the server offers for this user and machine. It returns null
        /// when no user id is set, and after any logged failure.
        /// </summary>
        public SubscriptionLicense FetchTrialSubscriptionLicense()
        {
            try
            {
                if (!_settings.UserId.HasValue)
                    return null;

                var accountMachineRequest = new AccountMachineRequest(_settings.UserId.GetValueOrDefault(), _settings.MachineId, _settings.MachineName);

                var accountMachineRequestJson = JsonConvert.SerializeObject(accountMachineRequest);

                var url = GetApiUrl("FetchTrialSubscriptionLicense");

                var webRequestConfig = WebRequesterConfig.Create(_settings);
                var webResponse = HttpRequester.PostJson(UriUtilities.Create(url), webRequestConfig, accountMachineRequestJson);

                // Empty content counts as failure even with an OK status, as in the other fetch
                // methods.
                if (String.IsNullOrEmpty(webResponse.Content))
                    throw new Exception("An error ocurred whilst fetching your trial license. Please contact support.");

                if (webResponse.StatusCode == HttpStatusCode.OK)
                    return JsonConvert.DeserializeObject<SubscriptionLicense>(webResponse.Content);

                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(webResponse.Content).Error);
            }
            catch (Exception exception)
            {
                _logger?.Fatal(exception, $"Error occurred in LicenseClient.FetchTrialSubscriptionLicense for User {_settings.UserId}");
                return null;
            }
        }

        /// <summary>
        /// Replaces the settings object read and saved by all later calls; unlike Init, it does not
        /// reject null.
        /// </summary>
        public void UpdateSettings(Settings settings)
        {
            _settings = settings;
        }
    }
}
