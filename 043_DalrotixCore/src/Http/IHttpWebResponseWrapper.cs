/*
 * Describes an HTTP response as settable properties: status, content metadata, cookies, caching
 * and compression flags, and security headers. The Strict-Transport-Security header is also split
 * into its expiry, subdomain and preload parts. GetResponseHeader reads a single header by name.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Dalrotix.Core.Http
{
    public interface IHttpWebResponseWrapper
    {
        HttpStatusCode StatusCode { get; set; }
        string ContentType { get; set; }
        string Connection { get; set; }
        string Location { get; set; }
        long ContentLength { get; set; }
        NameValueCollection Headers { get; set; }
        string CharacterSet { get; set; }
        string ContentEncoding { get; set; }
        string ContentLanguage { get; set; }
        CookieCollection Cookies { get; set; }
        bool IsFromCache { get; set; }
        bool IsMutuallyAuthenticated { get; set; }
        DateTime LastModified { get; set; }
        string Method { get; set; }
        /// <summary>
        /// Marked obsolete, so every access to it produces compiler warning CS0618.
        /// </summary>
        [Obsolete]
        Version ProtocolVersion { get; set; }
        Uri ResponseUri { get; set; }
        string Server { get; set; }
        string StatusDescription { get; set; }
        bool GZip { get; set; }
        bool Deflate { get; set; }
        bool KeepAlive { get; set; }
        bool AcceptEncoding { get; set; }
        string CacheControl { get; set; }
        string ETag { get; set; }
        string Expires { get; set; }
        string Vary { get; set; }

        string ContentSecurityPolicy { get; set; }
        string XFrameOptions { get; set; }
        string XContentTypeOptions { get; set; }
        string XXSSProtection { get; set; }
        string ReferrerPolicy { get; set; }

        bool HasStrictTransportSecurity { get; set; }
        string StrictTransportSecurity { get; set; }
        /// <summary>
        /// Nullable, so a missing expiry can be told apart from 0.
        /// </summary>
        int? StrictTransportSecurityExpires { get; set; }
        bool StrictTransportSecurityIncludeSubdomains { get; set; }
        bool StrictTransportSecurityPreload { get; set; }
        string GetResponseHeader(string header);
        int GetExpiresInSeconds();
        void CheckForSecurityHeaders();

        /// <summary>
        /// Default interface implementation that forwards to the parameterless GetExpiresInSeconds,
        /// so an implementer only has to supply that one.
        /// </summary>
        public int GetExpiresInSeconds(bool rfc7234)
        {
            return GetExpiresInSeconds();
        }
    }
}
