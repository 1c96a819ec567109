/*
 * Holds the details of one fetched HTTP response as plain settable properties, such as status,
 * content metadata, headers, cookies and caching fields. It has no behaviour, so whichever code
 * fills it decides which properties are set, and any left unset keep their type defaults.
 */
using System.Net;
using System.Net.Http;
using Dalrotix.Core.WebsiteAuditor;
using System.Collections.Specialized;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Crawler
{
    class CrawledResource
    {
        
        public string Url { get; set; }

        public string RedirectUrl { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ContentType { get; set; }

        public long ContentLength { get; set; }

        public NameValueCollection Headers { get; set; }

        public string CharacterSet { get; set; }

        public string ContentEncoding { get; set; }

        public string ContentLanguage { get; set; }

        public CookieCollection Cookies { get; set; }

        public bool IsFromCache { get; set; }

        public bool IsMutuallyAuthenticated { get; set; }

        public System.DateTime LastModified { get; set; }

        public string Method { get; set; }

        public System.Version ProtocolVersion { get; set; }

        public System.Uri ResponseUri { get; set; }

        public string Server { get; set; }

        public string StatusDescription { get; set; }

        /// <summary>
        /// GZip and Deflate are two independent flags, so both or neither can be true, and nothing
        /// here ties them to the ContentEncoding string.
        /// </summary>
        public bool GZip { get; set; }

        public bool Deflate { get; set; }
        
        public string CacheControl { get; set; }

        public string ETag { get; set; }

        public string Expires { get; set; }

        public string Vary { get; set; }
    }
}
