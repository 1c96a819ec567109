/*
 * Builds HTTP message handlers for Google API clients that send requests through the proxy named
 * in the web requester configuration, adding credentials when they are set.
 */
using System.Net;
using System.Net.Http;
using Google.Apis.Http;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Http
{ 
    internal class ProxySupportedHttpClientFactory : HttpClientFactory
    {
        readonly IWebRequesterConfig _config;

        public ProxySupportedHttpClientFactory(IWebRequesterConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Reads the config again on each call, so each new handler uses the proxy settings current
        /// at that moment.
        /// </summary>
        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
        {
            // Local addresses bypass the proxy; the proxy is always used
            // otherwise.
            var proxy = new WebProxy(_config.ProxyHost, _config.ProxyPort) { BypassProxyOnLocal = true };

            // Credentials are attached only when both username and password are non-empty;
            // otherwise the proxy is used without authentication.
            if (!string.IsNullOrEmpty(_config.ProxyUsername) && !string.IsNullOrEmpty(_config.ProxyPassword))
            {
                proxy.Credentials = new NetworkCredential(_config.ProxyUsername, _config.ProxyPassword);
            }

            // With cookies off, the handler neither stores response cookies nor adds them to later
            // requests.
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = proxy,
                UseCookies = false
            };

            return handler;
        }
    }
}
