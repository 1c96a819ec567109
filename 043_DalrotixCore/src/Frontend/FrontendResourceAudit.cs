/*
 * Derives per-page figures from a page and its fetched resources. The constructor records the page
 * URL and passes every resource to InitResources, which parses each URL, fills in a missing
 * status, keeps the first resource per URL hash, counts later repeats as CSS or JavaScript
 * duplicates and collects hashed host names. The private helpers then compute figures over lists
 * of resources: repeats by body hash and size, summed byte size, files at or above a size, and a
 * cache lifetime in seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.RegularExpressions;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Frontend
{
    public class FrontendResourceAudit
    {
        readonly UrlResource _htmlUrlResource;
        private readonly Uri _uri;

        const int MaxJavascriptFilesBeforePenalizing = 3;
        const int JavascriptPenalizingPoints = 4;
        const int SheetSheetPenalizingPoints = 4;
        const int MaxSheetSheetsBeforePenalizing = 2;

        const int MinCompressionExceptionFileSize = 2000;

        /// <summary>
        /// Cache times are in seconds, the unit GetExpiresInSeconds returns; 3600 is one hour.
        /// </summary>
        const int MinCacheTime = 3600;
        const int LongCacheTime = 2592000; // 30 Days
        /// <summary>
        /// Both counters are filled only by InitResources and count repeats of a URL hash, never
        /// the first occurrence.
        /// </summary>
        protected int _duplicateCssResources;
        protected int _duplicateJsResources;

        private const int MaxFaviconSize = 2000;

        // Sizes
        private const int MaxDesktopPageSize = 2000000;
        private const int MaxCssTransferSize = 400000;
        private const int MaxStyleSheetSize = 14500;
        private const int MaxJavaScriptTransferSize = 500000;
        private const int MaxImageTransferSize = 700000;
        const decimal MaxCookieSize = 1000;
        const int MaxRequestsPerDomain = 30;

        /// <summary>
        /// Host names are stored as hashes, so each distinct host is kept once however many
        /// resources it serves.
        /// </summary>
        protected readonly HashSet<long> _hosts = new();

        /// <summary>
        /// Keyed by UrlHash and holding the first resource seen for each hash, while _allResources
        /// keeps the full sequence with repeats.
        /// </summary>
        protected IDictionary<long, UrlResource> _uniqueResources;
        protected IEnumerable<UrlResource> _allResources;
        private FrontendResourceAuditResults _results;

        public FrontendResourceAudit(UrlResource htmlUrlResource, IEnumerable<UrlResource> resources)
        {
            _htmlUrlResource = htmlUrlResource;
            _uri = UriHelper.TryCreate(htmlUrlResource.Url);

            _results = new FrontendResourceAuditResults();
            
            InitResources(resources);
        }
        
        private void InitResources(IEnumerable<UrlResource> resources)
        {
            _allResources = resources;
            _uniqueResources = new Dictionary<long, UrlResource>();
            var dict = new Dictionary<string, int>();

            foreach (var resource in resources)
            {
                // Uri and HttpStatus are written onto the caller's resource objects, so the
                // changes show wherever those objects are used.
                resource.Uri = UriHelper.TryCreate(resource.Url);
                // A null or zero status becomes 400, so later code sees a status code rather than
                // none.
                if (resource.HttpStatus is null or 0) resource.HttpStatus = 400;

                // A repeat is tested for CSS first, so one matching both tests counts only as CSS,
                // and one matching neither is not counted. The same script URL listed three times
                // adds 2 to _duplicateJsResources.
                if (!_uniqueResources.ContainsKey(resource.UrlHash))
                {
                    _uniqueResources.Add(resource.UrlHash, resource);
                }
                else if (resource.ContentType == ContentType.CSS || resource.UrlSource == UriSource.StyleSheet)
                {
                    _duplicateCssResources++;
                }
                else if (resource.ContentType == ContentType.Javascript || resource.UrlSource == UriSource.Javascript)
                {
                    _duplicateJsResources++;
                }

                _hosts.Add(Dalrotix.Common.Hashing.StringHasher.HashText(resource.Uri.Host));
            }
        }

        /// <summary>
        /// Counts each resource after the first that shares both body hash and byte size with an
        /// earlier one: three matching resources give 2, an empty list gives 0. A resource with
        /// neither value gets the key "-" and matches any other such resource.
        /// </summary>
        private int IdenticalResourcs(List<UrlResource> resources)
        {
            var dict = new Dictionary<string, byte>();
            var count = 0;

            for (var i = 0; i < resources.Count; i++)
            {
                var resource = resources[i];
                var id = $"{resource.ResponseBodyHash}-{resource.FileByteSize}";
                if (dict.ContainsKey(id))
                {
                    count++;
                }
                else
                {
                    dict.Add(id, 0);
                }
            }

            dict.Clear();
            dict = null;
            return count;
        }

        private decimal TotalSize(List<UrlResource> resources)
        {
            decimal total = default;
            for (var i = 0; i < resources.Count; i++)
            {
                var resource = resources[i];
                total += resource.FileByteSize ?? 0;
            }

            return total;
        }

        private int OverweightedWebfonts(List<UrlResource> resources)
        {
            var total = 0;
            for (var i = 0; i < resources.Count; i++)
            {
                var resource = resources[i];
                // A null size compares false, so resources with no size are never counted.
                if (resource.FileByteSize >= 50)
                {
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// A non-empty Cache-Control decides the result alone; the expires value is used only when
        /// Cache-Control is null or empty, and 0 is returned when both are missing.
        /// </summary>
        private int GetExpiresInSeconds(string cacheControl, int? expires)
        {
            var expiresString = expires?.ToString();

            if (cacheControl.IsNotNullOrEmpty())
            {
                // no-cache or no-store, in any letter case anywhere in the header, gives a
                // lifetime of 0.
                if (cacheControl?.IndexOf("no-cache", StringComparison.OrdinalIgnoreCase) != -1 || cacheControl.IndexOf("no-store", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // Do nothing
                }
                else
                {
                    MatchCollection matches = RegexPatterns.MaxAge.Matches(cacheControl);

                    // Only the first match is used: if its text is max-age=600, removing the
                    // prefix leaves 600, which is returned; text that fails to parse leaves
                    // seconds at 0.
                    if (matches.Count > 0 && matches[0].Value.IsNotNullOrEmpty())
                    {
                        int.TryParse(matches[0].Value.Replace("max-age=", string.Empty), out int seconds);
                        return seconds;
                    }
                }

                return 0;
            }

            if (expiresString.IsNotNullOrEmpty())
            {
                // parse date
                DateTime? date = null;

                if (expiresString.IsNotNullOrEmpty() &&
                    DateTime.TryParseExact(expiresString, "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AdjustToUniversal, out DateTime dt))
                {
                    date = dt;
                }

                if (date.HasValue)
                {
                    var seconds = (int)(DateTime.Now - date.Value).TotalSeconds;

                    return seconds;
                }

                // The expires value (UrlResource.Expires) already holds the lifetime in seconds,
                // so its integer text, which the date pattern never matches, is returned as it is.
                return expires.Value;
            }

            return 0;
        }
    }
}
