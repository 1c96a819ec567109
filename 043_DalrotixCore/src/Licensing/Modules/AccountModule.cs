/*
 * Exposes account and subscription license operations as Nancy routes and delegates almost all
 * work to ILicenseClient. Application holds the local state: newsletter preferences and a "license
 * checked" flag, which the check routes, Deactivate and the newsletter routes update. Many
 * handlers catch every exception and turn it into a fixed reply, such as false, 400 or 503, so
 * callers see a status code and never an error body. CanViewReport is the only route that opens a
 * crawl's database session.
 */
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Licensing;
using Dalrotix.Common.Licensing.Models.Request;
using Dalrotix.Common.Licensing.Models.Response;
using Dalrotix.Core.Data;
using Dalrotix.Core.Licensing.Models.Request;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Licensing.Modules
{
    internal class AccountModule : BaseModule
    {
        readonly Application _application;
        readonly ILicenseClient _licenseClient;

        public AccountModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger, ILicenseClient licenseClient)
            : base(mainDatabaseSession, logger, "Account")
        {
            _application = application;
            _licenseClient = licenseClient;

            // The startup and regular check routes share one pattern: read the cached license, try
            // to sync it, and fall back to the cached value on failure.
            Get["/StartupCheckAndGetCurrentSubscriptionLicense"] = StartupCheckAndGetCurrentSubscriptionLicense;
            Get["/CheckAndGetCurrentSubscriptionLicense"] = CheckAndGetCurrentSubscriptionLicense;
            Get["/FetchTrialSubscriptionLicense"] = FetchTrialSubscriptionLicense;
            Get["/CurrentSubscriptionLicense"] = CurrentSubscriptionLicense;
            Post["/Login"] = Login;
            Get["/LogOut"] = LogOut;
            Get["/FetchAvailableSubscriptionLicenses"] = FetchAvailableSubscriptionLicenses;
            Get["/FetchSubscriptionLicenses"] = FetchSubscriptionLicenses;
            Get["/ActivateFirstLicense"] = ActivateFirstLicense;
            Get["/Activate"] = Activate;
            Get["/Deactivate"] = Deactivate;
            Get["/CanViewReport"] = CanViewReport;
            Post["/ResetPassword"] = ResetPassword;
            Post["/Register"] = Register;
            Post["/NewsletterSignup"] = NewsletterSignup;
            Post["/DisableNewsletterSignup"] = DisableNewsletterSignup;
            Post["/IsRegisteredRootDomain"] = IsRegisteredRootDomain;
            Get["/FetchRecentlyExpiredLicenses"] = FetchRecentlyExpiredLicenses;
        }

        Response IsRegisteredRootDomain(dynamic o)
        {
            var request = this.Bind<RegisteredRootDomainRequest>();

            try
            {
                // Any exception gives JSON false, so a failed lookup looks the same as an
                // unregistered domain.
                var isRegistered = _licenseClient.IsRegisteredRootDomain(request);

                return Response.AsJson(isRegistered);                
            }
            catch
            {
                return Response.AsJson(false);
            }
        }

        Response CanViewReport(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            // The crawl's own database session is handed to the license client, which makes the
            // decision; exceptions are not caught here.
            var websiteAuditDatabaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var viewReportResponse = _licenseClient.CanViewReport(websiteAuditDatabaseSession);

            return Response.AsJson(viewReportResponse);
        }

        Response Register(dynamic o)
        {
            var request = this.Bind<AccountCreationRequest>();

            // Register credentials 
            try
            {
                var registrationResult = _licenseClient.Register(request);
                // The result is sent as its ToString form inside JSON, and any exception becomes
                // an empty 400.
                return Response.AsJson(registrationResult.ToString());                
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }            
        }

        Response NewsletterSignup(dynamic o)
        {
            var request = this.Bind<EmailSignupRequest>();

            // Signup for the newsletter and save the setting flag in the app settings
            try
            {
                // Settings change only after the remote signup returns. If it throws, neither flag
                // is touched. ReceiveUpdatesSet records that the user has made a choice, and
                // UpdateSettings persists both flags.
                _licenseClient.NewsletterSignup(request);
                _application.Settings.ReceiveUpdates = true;
                _application.Settings.ReceiveUpdatesSet = true;
                _application.UpdateSettings();

                return Response.AsJson(true);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }
        }

        Response DisableNewsletterSignup(dynamic o)
        {
            // Save the setting flag in the app settings
            try
            {
                // Only local settings change, with no remote call. ReceiveUpdatesSet is still set
                // to true so the choice counts as made.
                _application.Settings.ReceiveUpdates = false;
                _application.Settings.ReceiveUpdatesSet = true;
                _application.UpdateSettings();

                return Response.AsJson(true);
            }
            catch
            {                
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }
        }

        Response StartupCheckAndGetCurrentSubscriptionLicense(dynamic o)
        {
            // This cached license is read before the try, so there is still a value to return if
            // syncing fails.
            var subscriptionLicense = _licenseClient.GetSubscriptionLicense();

            try
            {
                // The flag is cleared before syncing and set to true only after a successful sync
                // and re-read. If any step throws, the flag stays false and the pre-sync license
                // is returned.
                _application.UpdateLicenseChecked(false);

                _licenseClient.SyncAndSaveSubscriptionLicense();

                subscriptionLicense = _licenseClient.GetSubscriptionLicense();

                _application.UpdateLicenseChecked(true);
            }
            catch
            {
                // Do nothing - this is simply a check
            }

            return Response.AsJson(subscriptionLicense);
        }

        Response CheckAndGetCurrentSubscriptionLicense(dynamic o)
        {
            var subscriptionLicense = _licenseClient.GetSubscriptionLicense();

            // Check the cached settings first, if the license was recently validated, don't bother hitting the API
            if (!_application.IsCachedLicenseValid())
            {
                try
                {
                    if (!_licenseClient.IsValid())
                    {
                        // An invalid license is marked unchecked and re-synced, and the flag is
                        // not set back to true afterwards. Only a license that is already valid
                        // marks it checked.
                        _application.UpdateLicenseChecked(false);

                        _licenseClient.SyncAndSaveSubscriptionLicense();

                        subscriptionLicense = _licenseClient.GetSubscriptionLicense();
                    }
                    else
                    {
                        _application.UpdateLicenseChecked(true);
                    }
                }
                catch
                {
                    // Do nothing - this is simply a check
                }
            }

            return Response.AsJson(subscriptionLicense);
        }

        Response CurrentSubscriptionLicense(dynamic o)
        {
            // Returns the stored license with no sync and no exception handling.
            return Response.AsJson(_licenseClient.GetSubscriptionLicense());
        }

        Response ResetPassword(dynamic o)
        {
            var request = this.Bind<PasswordResetRequest>();
            var result = _licenseClient.ResetPassword(request.Email);

            // A non-blank string from the client is returned as text, while null or whitespace
            // gives an empty 200.
            if (!string.IsNullOrWhiteSpace(result))
            {
                return Response.AsText(result);
            }

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        Response Activate(dynamic o)
        {
            var request = this.Bind<SubscriptionLicenseRequest>();
            // Exceptions from activation propagate, and unlike Deactivate this does not touch the
            // license-checked flag.
            _licenseClient.ActivateLicense(request.SubscriptionLicenseId);

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        Response ActivateFirstLicense(dynamic o)
        {
            _licenseClient.ActivateFirstLicense();

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        Response Deactivate(dynamic o)
        {
            var request = this.Bind<SubscriptionLicenseRequest>();
            // The flag is reset only after deactivation returns, so a throw here leaves it
            // unchanged.
            _licenseClient.DeactivateLicense(request.SubscriptionLicenseId);
            
            // Reset the license checked status
            _application.UpdateLicenseChecked(false);

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        Response LogOut(dynamic o)
        {
            _licenseClient.LogOut();

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        Response Login(dynamic o)
        {
            var request = this.Bind<LoginRequest>();

            try
            {
                // Any failure, including wrong credentials if the client throws for them, becomes
                // a 503.
                var result = _licenseClient.Login(request.Email, request.Password);
            
                return Response.AsJson(result);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
            }
        }

        Response FetchAvailableSubscriptionLicenses(dynamic o)
        {
            try
            {
                var subscriptions = _licenseClient.FetchUsersSubscriptionLicenses();

                // Null or empty lists give 503, as a thrown exception does.
                if (subscriptions == null || subscriptions.Count == 0)
                {
                    return new Response {StatusCode = HttpStatusCode.ServiceUnavailable};
                }

                var currentSubscriptionLicense = _licenseClient.GetSubscriptionLicense();

                // Keeps licenses that have a type, are Available, and are not the current one.
                // With no current license, the comparison is against 0. Example: ids 5 and 7 both
                // Available, with 5 current, returns only 7.
                var availableSubscriptions = subscriptions.Where(s =>
                    s.Type != LicenseType.None &&
                    s.Status == LicenseStatus.Available &&
                    s.Id != (currentSubscriptionLicense?.Id ?? 0)
                );

                return Response.AsJson(availableSubscriptions);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
            }
        }

        Response FetchTrialSubscriptionLicense(dynamic o)
        {
            try
            {
                var result = _licenseClient.FetchTrialSubscriptionLicense();
                if (result == null)
                {
                    return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
                }

                return Response.AsJson(result);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
            }
        }

        Response FetchSubscriptionLicenses(dynamic o)
        {
            try
            {                
                var subscriptions = _licenseClient.FetchUsersSubscriptionLicenses();

                // A null list throws on Count and is caught, giving the same 503 as an empty list.
                if (subscriptions.Count == 0)
                {
                    return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
                }

                var currentSubscriptionLicense = _licenseClient.GetSubscriptionLicense();

                // Same as the available list but without the status filter, so assigned or expired
                // licenses are included.
                var licenses = subscriptions.Where(s => 
                    s.Type != LicenseType.None &&
                    s.Id != (currentSubscriptionLicense?.Id ?? 0)
                );

                return Response.AsJson(licenses);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
            }
        }

        Response FetchRecentlyExpiredLicenses(dynamic o)
        {
            try
            {
                var result = _licenseClient.FetchUsersRecentlyExpiredLicenses();

                // No recent expiries gives an empty 200 and not an empty JSON array.
                if (result.Count == 0)
                {
                    return new Response { StatusCode = HttpStatusCode.OK };
                }

                return Response.AsJson(result);
            }
            catch
            {
                return new Response { StatusCode = HttpStatusCode.ServiceUnavailable };
            }
        }
    }
}
