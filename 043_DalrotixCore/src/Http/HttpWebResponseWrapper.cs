using System;
using System.Collections.Specialized;
using System.Net;
using Dalrotix.Common.Extensions;
#pragma warning disable CS0618

namespace Dalrotix.Core.Http
{
    /// <summary>
    /// Exposes a fetched response through the crawler's base wrapper type. Every constructor leaves
    /// the compression and security-header fields in a consistent state for the headers it was
    /// given.
    /// </summary>
    public class HttpWebResponseWrapper : Crawler.BaseHttpWebResponseWrapper
    {
        /// <summary>
        ///     Initialise an HTTP Web Response Wrapper from a fetched HTTP Web Response
        /// </summary>
        /// <param name="response">The fetched HTTP Web Response</param>
        public HttpWebResponseWrapper(HttpWebResponse response)
        {
            // A null response yields a wrapper with every property at its default and Headers left
            // unset, so callers must be ready for null Headers.
            if (response == null)
            {
                return;
            }

            this.StatusCode = response.StatusCode;
            this.StatusDescription = response.StatusDescription;
            this.ContentType = response.ContentType;
            this.ContentLength = response.ContentLength;
            this.Headers = response.Headers;
            this.CharacterSet = response.CharacterSet;
            this.ContentEncoding = response.ContentEncoding;
            this.Cookies = response.Cookies;
            // Read through a helper because some servers make LastModified throw;
            // DateTime.MinValue then stands for "unknown".
            this.LastModified = GetLastModified(response);
            this.Method = response.Method;
            this.ProtocolVersion = response.ProtocolVersion;
            this.ResponseUri = response.ResponseUri;
            this.Server = response.Server;
            this.StatusDescription = response.StatusDescription;
            this.ETag = this.GetResponseHeader("Etag");
            this.Expires = this.GetResponseHeader("Expires");
            this.CacheControl = this.GetResponseHeader("Cache-Control");
            this.Vary = this.GetResponseHeader("Vary");
            // True only when Vary names Accept-Encoding, in any case. A missing Vary header gives
            // null > -1, which is false.
            this.AcceptEncoding = this.Vary?.IndexOf("Accept-Encoding", StringComparison.OrdinalIgnoreCase) > -1;
            this.Connection = this.GetResponseHeader("Connection");
            // Keep-alive is true when Connection equals "Keep-Alive" exactly, ignoring case, or
            // when a separate Keep-Alive header is present with a value.
            this.KeepAlive =
                string.Compare(this.Connection, "Keep-Alive", StringComparison.OrdinalIgnoreCase) == 0;                
            if (!this.KeepAlive)
            {
                this.KeepAlive = this.GetResponseHeader("Keep-Alive").IsNotNullOrEmpty();
            }
            this.ContentLanguage = this.GetResponseHeader("Content-Language");
            // Must run after ContentEncoding and Headers are set, because both feed the
            // compression check.
            this.GetCompression();
            this.CheckForSecurityHeaders();
        }

        /// <summary>
        ///     Initalise a new HTTP Web Response Wrapper from scratch with a request and content buffer
        /// </summary>
        /// <param name="statusCode">The Status Code for the request</param>
        /// <param name="contentType">The Content Type for the response</param>
        /// <param name="content">The content of the response</param>
        /// <param name="headers">The response headers</param>
        public HttpWebResponseWrapper(HttpStatusCode statusCode, string contentType, byte[] content, NameValueCollection headers)        
        {
            this.StatusCode = statusCode;
            this.Headers = headers;
            this.ContentType = contentType;
            // A null buffer counts as zero length rather than throwing.
            this.ContentLength = content != null ? content.Length : 0;
            this.GetCompression();            
            this.CheckForSecurityHeaders();
        }

        /// <summary>
        ///     Default parameterless constructor
        /// </summary>
        public HttpWebResponseWrapper()
        {
            // Headers is non-null here so header lookups on an otherwise empty wrapper have a
            // collection to read.
            this.Headers = new NameValueCollection();
        }

        /// <summary>
        /// the  try/catch is here because this can throw an exception on webservers that lack support for determining the last-modified date
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static DateTime GetLastModified(HttpWebResponse response)
        {
            try
            {
                return response.LastModified;
            }
            catch (ProtocolViolationException)
            {
                // DateTime.MinValue is the "not available" value callers see instead of the
                // exception.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        ///     Populates the GZip, Deflate subclass properties based on the Content-Encoding response header
        /// </summary>
        private void GetCompression()
        {
            // Checks three sources in order: the ContentEncoding property, then the
            // Content-Encoding header, then X-Content-Encoding-Over-Network. The first non-empty
            // one wins.
            var encoding = this.ContentEncoding;

            // Only null falls through here. An empty ContentEncoding is caught by the empty check
            // that follows.
            if (encoding == null)
            {
                encoding = this.GetResponseHeader("Content-Encoding");
            }

            if (string.IsNullOrEmpty(encoding))
            {
                encoding = this.GetResponseHeader("X-Content-Encoding-Over-Network");
            }

            if (string.IsNullOrEmpty(encoding))
            {
                return;
            }

            // A substring match, so a value such as "gzip, deflate" sets both flags. Neither flag
            // is ever reset to false.
            if (encoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) > -1)
            {
                this.GZip = true;
            }
            if (encoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) > -1)
            {
                this.Deflate = true;
            }
        }
    }
}
