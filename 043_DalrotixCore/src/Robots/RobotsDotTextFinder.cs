using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Common.Uris;
using Serilog;
using Dalrotix.Robotstxt;
using System;
using System.Net;
using System.Net.Sockets;

namespace Dalrotix.Core.Robots
{
    /// <summary>
    /// Fetches `/robots.txt` for a root URI, following up to <see cref="MaxRedirects"/> redirects,
    /// and returns null when there is no robots.txt or it could not be fetched.
    /// </summary>
    public class RobotsDotTextFinder : IRobotsDotTextFinder
    {
        /// <summary>Exposed for testing.</summary>
        internal const int MaxRedirects = 5;

        /// <summary>
        /// Both Find paths log failures here and return null instead of throwing, so a robots.txt
        /// problem never stops a crawl.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Tests replace this delegate; the default makes a real HTTP request.
        /// </summary>
        internal Func<Uri, IWebRequesterConfig, HttpRequestHttpWebResponseWrapper> Fetch { get; init; }
            = (u, c) => HttpRequester.GetString(u, c);

        public RobotsDotTextFinder(ILogger logger = null) => _logger = (logger ?? Log.Logger).ForContext<RobotsDotTextFinder>();

        public IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration = null)
            => Find(rootUri, configuration, out _);

        /// <param name="timedOut">"Not checked" gets a different message from "no robots.txt".</param>
        public IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration, out bool timedOut)
        {
            timedOut = false;
            if (rootUri == null) throw new ArgumentNullException(nameof(rootUri));
            configuration ??= new global::Dalrotix.WebsiteAuditor.Licensing.WebsiteAuditorConfiguration();

            var requestUri = UriHelper.TryCreate("/robots.txt", rootUri);
            var host = rootUri.IsAbsoluteUri ? rootUri.Host : null;
            try
            {
                var config = new RedirectOverrideRequestConfig(configuration, autoRedirects: true, MaxRedirects);
                var response = Fetch(requestUri, config);

                // This is set before the exception check so a timeout is reported even though null
                // is returned.
                timedOut = IsTimeout(response.Exception);
                if (response.Exception != null)
                {
                    _logger.Warning(response.Exception, "Could not fetch robots.txt for {Host}", host);
                    return null;
                }
                // Any status other than 200 OK is "no robots.txt".
                if (response.StatusCode != HttpStatusCode.OK)
                    return null;

                // When the response has no bytes, the text content is re-encoded as UTF-8
                // so byte-level parsing still works.
                var bytes = response.Bytes ?? (response.Content == null ? Array.Empty<byte>()
                    : System.Text.Encoding.UTF8.GetBytes(response.Content));
                // The staging-site options remove root path rules, so a staging robots.txt with
                // "Disallow: /" does not block the whole crawl.
                return new RobotsDotText(
                    rootUri,
                    response.Content,
                    bytes,
                    configuration.IsStagingSite ? RobotsDotText.StagingSiteOptions : null);
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Could not fetch robots.txt for {Host}", host);
                // A thrown exception is classified in the same way as one that comes back on the
                // response.
                timedOut = IsTimeout(exception);
                return null;
            }
        }

        /// <summary>
        /// True for a timeout anywhere in the exception chain: a TimeoutException, an
        /// OperationCanceledException/TaskCanceledException, or a SocketException with TimedOut.
        /// </summary>
        internal static bool IsTimeout(Exception exception)
        {
            // The whole chain is walked because request libraries wrap the timeout in other
            // exceptions. TaskCanceledException is an OperationCanceledException, so it matches on
            // the first test.
            for (var inner = exception; inner != null; inner = inner.InnerException)
            {
                if (inner is TimeoutException || inner is OperationCanceledException) return true;
                if (inner is SocketException { SocketErrorCode: SocketError.TimedOut }) return true;
            }
            return false;
        }
    }
}
