/*
 * Wraps a license HTTP API in blocking and async calls for accounts, license validation and
 * activation, report permissions and relay installation credentials. Most blocking calls go
 * through PostJsonToUrl or Get, which run the request on the thread pool under a 15-second token,
 * wait, and rethrow any failure carried in a LicenseResultOrException. Callers then either let
 * that exception out or log it and return null, false or a fallback. The async relay methods use
 * the shared _httpClient directly and map status codes to result values. That client is built from
 * Options and rebuilt by UpdateOptions when proxy details change; subclasses supply the abstract
 * members.
 */
using Microsoft.Extensions.Http;
using Polly;
using Polly.Extensions.Http;
using Serilog;
using Dalrotix.Core.Utilities;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.Licensing.Abstractions.Desktop;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Server;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.Monitoring.CorrelationId;
using Dalrotix.Proxy;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Licensing
{
    /// <summary>
    /// Both interfaces share one HttpClient, so license calls and relay credential calls get the
    /// same proxy, retry and TLS setup. The one exception is the issue request, which gets no
    /// retries.
    /// </summary>
    public abstract class BaseLicenseClient : ILicenseClient, IRelayInstallationEnrollmentClient
    {
        private const string UserIdHeaderName = "UserId";
        private const string SubscriptionLicenseIdHeaderName = "SubscriptionLicenseId";
        private const string MachineIdHeaderName = "MachineId";
        /// <summary>
        /// Carries the relay credential on issue and revoke requests. IssueAsync sends it only when
        /// a current credential is given, and RevokeAsync sends it whenever it makes a request.
        /// </summary>
        private const string RelayInstallationCredentialHeaderName = "X-Dalrotix-Relay-Installation-Credential";
        /// <summary>
        /// Relative to BaseUri. IsRelayInstallationIssueRequest resolves it the same way to spot
        /// issue requests and give them no retry policy.
        /// </summary>
        private const string RelayInstallationIssuePath = "api/v1/license3/relay-installation-credential/issue";
	    /// <summary>
	    /// Shared by every call. UpdateOptions replaces it with a new instance, and the old one is
	    /// disposed after its pending requests are cancelled.
	    /// </summary>
	    private HttpClient _httpClient;

	    /// <summary>
	    /// A null handler makes the other constructor build the full pipeline with proxy, retries
	    /// and TLS options.
	    /// </summary>
	    public BaseLicenseClient(LicenseCheckerOptions options)
	        : this(options, null)
	    {
	    }

	    /// <summary>
	    /// A supplied handler is used as is, with only BaseAddress set, so no proxy, retry policy
	    /// or context handler is added. A later UpdateOptions with changed proxy details replaces
	    /// it with the full pipeline.
	    /// </summary>
	    protected BaseLicenseClient(LicenseCheckerOptions options, HttpMessageHandler handler)
	    {
	        // The caller's object is kept, not copied, so UpdateOptions writes the new proxy
	        // values into that same instance.
	        Options = options;
	        // Taken from the options once, at construction; UpdateOptions does not refresh it.
	        Logger = options.Logger;

	        _httpClient = handler == null
	            ? CreateHttpClient()
	            : new HttpClient(handler) { BaseAddress = options.BaseUri };
	    }

        public abstract AccountLoginResponse ServerLogin(ServerLoginRequestModel accountLoginRequest);

        public abstract ServerSetupConfig GetCloudConfiguration(ServerMachineRequest serverMachineRequest);

        public abstract bool SendServerKey(SendServerKeyRequest request);

        public abstract bool SendServerInvite(SendServerKeyRequest request);

        public abstract AddServerUserResult AddServerUser(AddServerUserRequest request);

        public abstract string GenerateMachineId();

        public abstract SubscriptionLicense GetSubscriptionLicense();

        public abstract List<ServerUser> DeleteServerUser(DeleteServerUserRequest request);

        public abstract List<ServerUser> FetchServerUsers(ServerUsersRequest request);

        /// <summary>
        /// Only the five proxy fields are compared and copied; other differences, such as a new
        /// BaseUri or logger, are ignored. Any single change, for example ProxyPort going from 8080
        /// to 8081, rebuilds the HttpClient.
        /// </summary>
        public void UpdateOptions(LicenseCheckerOptions options)
        {
            if (Options.LocalProxyPort == options.LocalProxyPort &&
                Options.ProxyHost == options.ProxyHost &&
                Options.ProxyPort == options.ProxyPort &&
                Options.ProxyPassword == options.ProxyPassword &&
                Options.ProxyUsername == options.ProxyUsername)
            {
                Logger.Information("LicenseClient UpdateOptions - Proxy details have not changed");
                return;
            }

            // Logged before the copy below, so the entry shows the previous settings.
            Logger.ForContext("Options", Options).Information("LicenseClient UpdateOptions - Proxy details changed");

            Options.LocalProxyPort = options.LocalProxyPort;
            Options.ProxyHost = options.ProxyHost;
            Options.ProxyPort = options.ProxyPort;
            Options.ProxyUsername = options.ProxyUsername;
            Options.ProxyPassword = options.ProxyPassword;

            // The client has to be rebuilt because the proxy is fixed into the handler when the
            // client is created.
            CreateHttpClientArgs();
        }

        protected ILogger Logger { get; }

        public LicenseCheckerOptions Options { get; private set; }

        /// <summary>
        /// PostJsonToUrl throws on any non-success status or transport error, so a null here covers
        /// both server-reported errors and outages.
        /// </summary>
        public AccountLoginResponse Login(AccountLoginRequest accountLoginRequest)
        {
            try
            {
                return PostJsonToUrl<AccountLoginResponse>("api/v1/license3/account-login", accountLoginRequest);
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client login failed for {Email}", accountLoginRequest.Email);
            }

            return null;
        }

        /// <summary>
        /// Sends nothing unless the flag is set, a license id above zero is recorded and the
        /// license type is neither None nor Free. For example, an id of 0 or a Free license makes
        /// no request. A failed deactivation throws out of this method.
        /// </summary>
        public void LogOut(LicenseValidationRequest licenseValidationRequest, LicenseType licenseType, bool deactivateLicenses = false)
        {
	        // if `deactivate licenses` is enabled, we need to call the API to deactivate the license for logged in users
	        if (deactivateLicenses && licenseValidationRequest.SubscriptionLicenseId > 0 && (licenseType != LicenseType.None && licenseType != LicenseType.Free))
	        {
		        DeactivateLicense(licenseValidationRequest);
	        }
        }

        /// <summary>
        /// Unlike Login, failures are not swallowed here. 400, 401, 403 and 404 give null, any
        /// other error status throws HttpRequestException, and transport errors or cancellation
        /// pass to the caller. It also skips the 15-second limit of PostJsonToUrl, relying on the
        /// caller's token and the client's own timeout.
        /// </summary>
        public async Task<AccountLoginResponse> LoginAsync(
            AccountLoginRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);

            using var response = await _httpClient
                .PostAsJsonAsync("api/v1/license3/account-login", request, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                return null;

            response.EnsureSuccessStatusCode();

            return await response.Content
                .ReadFromJsonAsync<AccountLoginResponse>(
                    DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the identity as headers, not as a JSON body. It always returns a result value,
        /// except when the caller cancels or machineId is blank. The issue path is exempt from
        /// retries, so each call makes a single attempt.
        /// </summary>
        public async Task<RelayInstallationIssueResult> IssueAsync(
            int userId,
            int subscriptionLicenseId,
            string machineId,
            string currentCredential,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(machineId);

            // Declared outside the try so that, once send errors are handled, the using block
            // below can dispose it.
            HttpResponseMessage response;
            try
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, RelayInstallationIssuePath);
                message.Headers.TryAddWithoutValidation(UserIdHeaderName, userId.ToString(CultureInfo.InvariantCulture));
                message.Headers.TryAddWithoutValidation(
                    SubscriptionLicenseIdHeaderName,
                    subscriptionLicenseId.ToString(CultureInfo.InvariantCulture));
                message.Headers.TryAddWithoutValidation(MachineIdHeaderName, machineId);
                // A null or blank credential is simply not sent.
                if (!string.IsNullOrWhiteSpace(currentCredential))
                {
                    message.Headers.TryAddWithoutValidation(
                        RelayInstallationCredentialHeaderName,
                        currentCredential);
                }

                // ResponseHeadersRead returns as soon as the headers arrive. The body is read
                // later, inside the using block, before the response is disposed.
                response = await _httpClient.SendAsync(
                    message,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached on timeouts and other cancellations the caller did not request; if the
                // caller's own token is cancelled, the exception propagates instead.
                return RelayInstallationIssueResult.TransientFailure();
            }
            catch (HttpRequestException)
            {
                return RelayInstallationIssueResult.TransientFailure();
            }

            using (response)
            {
                // For example, a 401 carrying the rejection marker gives CredentialRejected, a
                // plain 401 or a 403 gives Denied, and a 404 or 500 counts as transient.
                if (!response.IsSuccessStatusCode)
                    return response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized
                            when RelayInstallationCredentialRejection.IsRejection(response) =>
                                RelayInstallationIssueResult.CredentialRejected(),
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => RelayInstallationIssueResult.Denied(),
                        _ => RelayInstallationIssueResult.TransientFailure()
                    };

                RelayInstallationCredentialResponse envelope;
                // Unreadable or malformed bodies count as transient. An OperationCanceledException
                // during the read is not in the filter, so it propagates.
                try
                {
                    envelope = await response.Content
                        .ReadFromJsonAsync<RelayInstallationCredentialResponse>(
                            DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    exception is JsonException or NotSupportedException or HttpRequestException or IOException)
                {
                    return RelayInstallationIssueResult.TransientFailure();
                }

                // A body of JSON null deserializes to null and is also treated as transient, so
                // Issued always carries an envelope.
                return envelope is null
                    ? RelayInstallationIssueResult.TransientFailure()
                    : RelayInstallationIssueResult.Issued(envelope);
            }
        }

        /// <summary>
        /// Revokes the given credential at the revoke endpoint and shares all its handling with
        /// RevokeIssuedGenerationAsync through RevokeAsync.
        /// </summary>
        public Task<RelayInstallationRevocationResult> RetireAsync(
            string credential,
            CancellationToken cancellationToken = default)
        {
            return RevokeAsync(
                "api/v1/license3/relay-installation-credential/revoke",
                credential,
                cancellationToken);
        }

        /// <summary>
        /// Same handling as RetireAsync, but sent to the issued-generation endpoint.
        /// </summary>
        public Task<RelayInstallationRevocationResult> RevokeIssuedGenerationAsync(
            string issuedCredential,
            CancellationToken cancellationToken = default)
        {
            return RevokeAsync(
                "api/v1/license3/relay-installation-credential/revoke-issued-generation",
                issuedCredential,
                cancellationToken);
        }

        /// <summary>
        /// Throws on any non-success status. Unlike the blocking DeactivateLicense, it has no
        /// 15-second cap and does not treat an empty body as true.
        /// </summary>
        public async Task<bool> DeactivateLicenseAsync(
            LicenseValidationRequest request,
            CancellationToken cancellationToken = default)
        {
            using var response = await _httpClient
                .PostAsJsonAsync("api/v1/license3/deactivate-subscription-license", request, cancellationToken)
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            return await response.Content
                .ReadFromJsonAsync<bool>(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// These requests are not exempt from the retry policy, so a 5xx or 408 is retried up to
        /// ten times before its final status is mapped here.
        /// </summary>
        private async Task<RelayInstallationRevocationResult> RevokeAsync(
            string path,
            string credential,
            CancellationToken cancellationToken)
        {
            // With nothing to revoke, no request is made and the outcome matches a 404.
            if (string.IsNullOrWhiteSpace(credential))
                return RelayInstallationRevocationResult.AlreadyAbsent;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, path);
                request.Headers.TryAddWithoutValidation(RelayInstallationCredentialHeaderName, credential);

                using var response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);

                // Any other status, such as a 400 or a 500 that is still failing after retries,
                // becomes Failed.
                return response.StatusCode switch
                {
                    HttpStatusCode.OK or HttpStatusCode.NoContent
                        => RelayInstallationRevocationResult.Revoked,
                    HttpStatusCode.NotFound
                        => RelayInstallationRevocationResult.AlreadyAbsent,
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        => RelayInstallationRevocationResult.Unauthorized,
                    _ => RelayInstallationRevocationResult.Failed
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeouts count as Failed, while cancellation by the caller propagates.
                return RelayInstallationRevocationResult.Failed;
            }
            catch (HttpRequestException)
            {
                return RelayInstallationRevocationResult.Failed;
            }
        }

        /// <summary>
        /// Returns the text only for the exact string AssignedNoAccount. A true or JSON null reply
        /// returns null, and so do unexpected values and any exception, which are logged.
        /// </summary>
        public string ResetPassword(PasswordResetRequest passwordResetRequest)
        {
            try
            {
                var resetResponse = PostJsonToUrl<JsonElement>("api/v1/license3/account-reset-password", passwordResetRequest);

                if (resetResponse.ValueKind == JsonValueKind.String)
                {
                    var resetText = resetResponse.GetString();
                    if (resetText == "AssignedNoAccount")
                    {
                        return resetText;
                    }

                    Logger?.Error(
                        "Unexpected string response from api/v1/license3/account-reset-password for {Email}. ValueKind: {ValueKind}, Value: {Value}",
                        passwordResetRequest.Email,
                        resetResponse.ValueKind,
                        resetText);
                    return null;
                }

                // Treated as success, yet it gets no return value of its own, so callers see the
                // same null as on failure.
                if (resetResponse.ValueKind == JsonValueKind.True || resetResponse.ValueKind == JsonValueKind.Null)
                {
                    return null;
                }

                Logger?.Error(
                    "Unexpected response kind from api/v1/license3/account-reset-password for {Email}. ValueKind: {ValueKind}, RawText: {RawText}",
                    passwordResetRequest.Email,
                    resetResponse.ValueKind,
                    resetResponse.GetRawText());
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client password reset failed for {Email}", passwordResetRequest.Email);
            }

            return null;
        }

        /// <summary>
        /// Exceptions from PostJsonToUrl are not caught here. For example, UserId 5 with
        /// SubscriptionLicenseId 0 returns false without a request.
        /// </summary>
        public bool IsValid(LicenseValidationRequest licenseValidationRequest)
        {
            // don't attempt to validate, if no recorded license as this will return `true` !!!
            if (licenseValidationRequest.UserId < 1 || licenseValidationRequest.SubscriptionLicenseId < 1)
                return false;

            return PostJsonToUrl<bool>("api/v1/license3/is-subscription-license-valid", licenseValidationRequest);
        }

        /// <summary>
        /// Errors throw to the caller, and a successful empty body counts as true through
        /// PostJsonToUrl.
        /// </summary>
        public bool ActivateLicense(LicenseValidationRequest licenseValidationRequest)
        {
            return PostJsonToUrl<bool>("api/v1/license3/activate-subscription-license", licenseValidationRequest);

        }

        /// <summary>
        /// Also called by LogOut; errors throw to the caller.
        /// </summary>
        public bool DeactivateLicense(LicenseValidationRequest licenseValidationRequest)
        {
            return PostJsonToUrl<bool>("api/v1/license3/deactivate-subscription-license", licenseValidationRequest);
        }

        /// <summary>
        /// Any failure, including timeouts and server errors, yields CanViewReport = true, so
        /// viewing is allowed whenever the check cannot be made.
        /// </summary>
        public ViewReportResponse CanViewReport(LicensedReportRequest licensedReportRequest)
        {
            try
            {
                return PostJsonToUrl<ViewReportResponse>("api/v1/license3/can-view-report", licensedReportRequest);
            }
            catch
            {
                return new ViewReportResponse { CanViewReport = true };
            }
        }

        /// <summary>
        /// Falls back the same way as CanViewReport on any failure.
        /// </summary>
        public ViewReportResponse UpdateWebsiteAuditLog(LicensedReportRequest licensedReportRequest)
        {
            try
            {
                return PostJsonToUrl<ViewReportResponse>("api/v1/license3/update-website-audit-log", licensedReportRequest);
            }
            catch
            {
                return new ViewReportResponse { CanViewReport = true };
            }
        }

        /// <summary>
        /// Nothing is caught here, so server and network errors reach the caller.
        /// </summary>
        public UserMachineLicenseData FetchUsersSubscriptionLicenses(AccountMachineRequest accountMachineRequest)
        {
            return PostJsonToUrl<UserMachineLicenseData>("api/v1/license3/fetch-subscription-licenses", accountMachineRequest);
        }

        /// <summary>
        /// Failures are logged and give null instead of throwing.
        /// </summary>
        public List<ExpiredLicenseWithFailedPayment> FetchUsersRecentlyExpiredLicenses(AccountMachineRequest accountMachineRequest)
        {
            try
            {
                return PostJsonToUrl<List<ExpiredLicenseWithFailedPayment>>("api/v1/license3/fetch-recently-expired-licenses", accountMachineRequest);
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client failed to fetch recently expired licenses for {UserId}", accountMachineRequest.UserId);
            }

            return null;
        }

        /// <summary>
        /// Uses the same logging and null fallback as the recently expired license fetch.
        /// </summary>
        public SubscriptionLicense FetchTrialSubscriptionLicense(AccountMachineRequest accountMachineRequest)
        {
            try
            {
                return PostJsonToUrl<SubscriptionLicense>("api/v1/license3/fetch-trial-subscription-license", accountMachineRequest);
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client failed to fetch the trial subscription license for {UserId}", accountMachineRequest.UserId);
            }

            return null;
        }

        /// <summary>
        /// true maps to Success and false to EmailInUse. An empty successful body counts as true,
        /// and any exception gives Failure.
        /// </summary>
        public RegistrationResult Register(AccountCreationRequest accountCreationRequest)
        {
            try
            {
                if (PostJsonToUrl<bool>("api/v1/license3/create-account", accountCreationRequest))
                {
                    return RegistrationResult.Success;
                }

                return RegistrationResult.EmailInUse;
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client registration failed for {Email}", accountCreationRequest.Email);
            }

            return RegistrationResult.Failure;
        }

        public bool NewsletterSignup(EmailSignupRequest emailSignupRequest)
        {
            try
            {
                return PostJsonToUrl<bool>("api/v1/license3/newsletter-signup", emailSignupRequest);
            }
            catch (Exception e)
            {
                Logger?.Error(e, "License client newsletter signup failed for {Email}", emailSignupRequest.Email);
            }

            return false;
        }

        /// <summary>
        /// Answered from the local TldLookup with no request; the token is not used.
        /// </summary>
        public List<string> GetTldList(CancellationToken token = default)
        {
            return TldLookup.List();
        }

        /// <summary>
        /// Never returns false: any failure in Get, including an empty body or a timeout, throws
        /// instead. The response text is discarded.
        /// </summary>
        public bool HasInternetConnection(CancellationToken token = default)
        {
            Get<string>("api/v1/license3/has-connection");
            return true;
        }

        /// <summary>
        /// The reply is discarded, but errors still throw.
        /// </summary>
        public void SendAuditFinishedAlert(AuditFinishedRequest request)
        {
            PostJsonToUrl<bool>("api/v1/audit/send-audit-finished-alert", request);
        }

        public UpdateAvailableResponse IsUpdateAvailable(UpdateAvailableRequest request)
        {
            return PostJsonToUrl<UpdateAvailableResponse>("api/v1/updates/is-update-available", request);
        }

        /// <summary>
        /// The caller chooses T. The body is deserialized with camel case because the path starts
        /// with api/v1/.
        /// </summary>
        public T GetWebsiteAuditorConfiguration<T>(LicensedConfigurationRequest licensedConfigurationRequest)
        {
            return PostJsonToUrl<T>("api/v1/license3/get-audit-configuration", licensedConfigurationRequest);
        }

        /// <summary>
        /// Runs the request on the thread pool and blocks on Result. If the awaits ran on a
        /// caller's UI synchronization context, blocking on them could deadlock. Every exception
        /// inside the lambda is wrapped, so Result returns normally and the original exception is
        /// rethrown below.
        /// </summary>
        public T Get<T>(string url)
        {
            using var cts = new CancellationTokenSource();
            // The token is passed into the request and bounds the whole exchange, including
            // retries in the handler pipeline. The call therefore gives up after 15 seconds, even
            // though the handler allows 60 for connecting.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var token = cts.Token;

            var task = Task.Run(async () =>
            {
                try
                {
                    using (var response = await _httpClient.GetAsync(url, token))
                    {
                        var result = await response.Content.ReadAsStringAsync(token);
                        // Checked before the status code, so an error status with an empty body is
                        // reported as an empty response, not as the server's error.
                        if (string.IsNullOrEmpty(result))
                        {
                            var response_exception = new Exception("License API response body was null or empty");
                            Logger.Error(response_exception, "{Url} failed to return a response", url);
                            return new LicenseResultOrException<T>(response_exception);
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            // The error body is read as an ErrorResponse, and its Error text
                            // becomes the exception message.
                            return new LicenseResultOrException<T>(
                                new Exception(JsonHelper.Deserialize<ErrorResponse>(result.AsMemory(), DefaultJsonSerializerOptions.PascalJsonSerializerOptions).Error));
                        }

                        // Get always deserializes with Pascal case options, whatever the URL.
                        return new LicenseResultOrException<T>(JsonHelper.Deserialize<T>(result.AsMemory(), DefaultJsonSerializerOptions.PascalJsonSerializerOptions));
                    }
                }
                catch (Exception e)
                {
                    Logger.Warning(e, "Error connecting to license server for {Url}", url);
                    return new LicenseResultOrException<T>(e);
                }
            });

            var ret = task.Result;

            if (ret.IsException)
            {
                throw ret.Exception;
            }

            // The implicit conversion to T returns the wrapped value.
            return ret;
        }

        /// <summary>
        /// Unlike Get, the lambda catches nothing. A transport error or the 15-second timeout
        /// surfaces from Result as an AggregateException wrapping it.
        /// </summary>
        public T PostJsonToUrl<T>(string url, object data)
        {
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var token = cts.Token;

            var task = Task.Run(async () =>
            {
                using (var response = await _httpClient.PostAsJsonAsync(url, data, token))
                {
                    var result = await response.Content.ReadAsStringAsync(token);

                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is parsed with default options, not the camel or Pascal
                        // sets used for results.
                        return new LicenseResultOrException<T>(new Exception(JsonHelper.Deserialize<ErrorResponse>(result.AsMemory()).Error));
                    }

                    // A successful empty body counts as true only for bool results. For example, a
                    // 204 from activate-subscription-license returns true.
                    if (string.IsNullOrEmpty(result) && typeof(T) == typeof(bool))
                    {
                        return new LicenseResultOrException<T>(JsonHelper.Deserialize<T>("true".AsMemory(), DefaultJsonSerializerOptions.PascalJsonSerializerOptions));
                    }

                    // Every URL this class passes starts with api/v1/, so its results use camel
                    // case; other URLs get Pascal case.
                    var jsonSerializerOptions = url.StartsWith("api/v1/", StringComparison.Ordinal)
                        ? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions
                        : DefaultJsonSerializerOptions.PascalJsonSerializerOptions;

                    return new LicenseResultOrException<T>(JsonHelper.Deserialize<T>(result.AsMemory(), jsonSerializerOptions));
                }
            });

            var ret = task.Result;

            if (ret.IsException)
            {
                throw ret.Exception;
            }

            return ret;
        }

        private void DisposeHttpClient()
        {
            try
            {
                if (_httpClient != null)
                {
                    // Requests still in flight on the old client are cancelled before disposal.
                    // Any error here is logged, not thrown.
                    _httpClient.CancelPendingRequests();

                    _httpClient.Dispose();
                }
            }
            catch (Exception e)
            {
                Logger?.Error(e, "Error disposing LicenseClient HttpClient");
            }
        }

        private void CreateHttpClientArgs()
        {
            // Disposing first cancels requests still running on the old client before the new one
            // replaces it.
            DisposeHttpClient();
            _httpClient = CreateHttpClient();
        }

        private HttpClient CreateHttpClient()
        {
            // A null result turns UseProxy off below, so requests then go direct rather than
            // through any system proxy.
            var proxyArgs = ProxyFactory.Create(
                Options.LocalProxyPort,
                Options.ProxyHost,
                Options.ProxyPort,
                Options.ProxyUsername,
                Options.ProxyPassword);

            // Policy to apply based on the http response
            var retryPolicy = HttpPolicyExtensions.HandleTransientHttpError()
                .WaitAndRetryAsync(
                    retryCount: 10,
                    sleepDurationProvider: retryAttempt => TimeSpan.FromMilliseconds(500));

            // Given to issue requests so they get exactly one attempt. Every other request gets
            // the policy above, which retries 5xx, 408 and HttpRequestException up to ten times at
            // a fixed 500 ms, for at most eleven attempts.
            var noRetryPolicy = Policy.NoOpAsync<HttpResponseMessage>();

            // Connections are recycled every five minutes, and redirects are returned as is, so a
            // 3xx counts as an error in PostJsonToUrl. macOS is limited to TLS 1.2, while other
            // systems also allow 1.3.
            var httpHandler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                Proxy = proxyArgs,
                UseProxy = proxyArgs != null,
                ConnectTimeout = TimeSpan.FromSeconds(60),
                AllowAutoRedirect = false,
                SslOptions = new SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = OperatingSystem.IsMacOS()
                        ? SslProtocols.Tls12
                        : SslProtocols.Tls12 | SslProtocols.Tls13,
                    AllowRenegotiation = false,
                    ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http2, SslApplicationProtocol.Http11 },
                    EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                    CipherSuitesPolicy = null
                }
            };

            // The policy is chosen per request. This outer handler applies retries around
            // DalrotixHttpContextHandler, which wraps the sockets handler and is given the base
            // URI.
            var retryHandler = new PolicyHttpMessageHandler(request =>
                IsRelayInstallationIssueRequest(request)
                    ? noRetryPolicy
                    : retryPolicy)
            {
                InnerHandler = new DalrotixHttpContextHandler(httpHandler, [Options.BaseUri])
            };

            // BaseAddress lets all the relative api/v1 paths above resolve against BaseUri.
            return new HttpClient(retryHandler)
            {
                BaseAddress = Options.BaseUri
            };
        }

        /// <summary>
        /// Resolves the issue path against BaseUri with the same Uri rules HttpClient uses for
        /// relative requests, so both sides match even when BaseUri lacks a trailing slash.
        /// AbsolutePath ignores any query string. Returns false when either URI is null, which
        /// selects the retry policy.
        /// </summary>
        private bool IsRelayInstallationIssueRequest(HttpRequestMessage request)
        {
            return request.RequestUri is not null
                   && Options.BaseUri is not null
                   && string.Equals(
                       request.RequestUri.AbsolutePath,
                       new Uri(Options.BaseUri, RelayInstallationIssuePath).AbsolutePath,
                       StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Declares no members.
    /// </summary>
    public sealed class BaseLicenseClientContext
    {
    }
}
