/*
 * Declares the client for account and licensing work: login, registration and newsletter signup,
 * activating and deactivating licenses, checks on viewing crawl reports, fetching subscription
 * licenses, and auditor configuration for each crawl. All members except LogOut and UpdateSettings
 * return a value.
 */
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Exceptions;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalrotix.Core.Licensing
{
    internal interface ILicenseClient
    {
        AccountLoginResponse Login(string email, string password);
        bool IsRegisteredRootDomain(RegisteredRootDomainRequest registeredRootDomainRequest);
        RegistrationResult Register(AccountCreationRequest accountCreationRequest);
        bool NewsletterSignup(EmailSignupRequest emailSignupRequest);
        void LogOut();
        bool IsValid();
        bool ActivateLicense(int subscriptionLicenseId);
        /// <summary>
        /// Takes no id, unlike ActivateLicense and DeactivateLicense, which each name a
        /// subscription license by its int id.
        /// </summary>
        bool ActivateFirstLicense();
        bool DeactivateLicense(int subscriptionLicenseId);
        ViewReportResponse CanViewReport(WebsiteAuditCrawl websiteAuditCrawl);
        /// <summary>
        /// Returns the same ViewReportResponse type as CanViewReport, for the same crawl argument.
        /// </summary>
        ViewReportResponse UpdateWebsiteAuditLog(WebsiteAuditCrawl websiteAuditCrawl);
        string MachineId();
        List<SubscriptionLicense> FetchUsersSubscriptionLicenses();
        List<ExpiredLicenseWithFailedPayment> FetchUsersRecentlyExpiredLicenses();
        SubscriptionLicense FetchTrialSubscriptionLicense();
        SubscriptionLicense GetSubscriptionLicense();      
        SubscriptionLicense SyncAndSaveSubscriptionLicense();
        string ResetPassword(string email);
        void UpdateSettings(Settings settings);
        /// <summary>
        /// tries defaults to 0, so callers may leave it out.
        /// </summary>
        IWebsiteAuditorConfiguration GetWebsiteAuditorConfiguration(WebsiteAuditCrawl websiteAuditCrawl, int tries = 0);
    }

    /// <summary>
    /// Failure is listed first, so it is value 0 and the enum's default. Register returns one of
    /// these four values.
    /// </summary>
    public enum RegistrationResult
    {
        Failure, Success, EmailInUse, ThrowawayEmail
    }
}
