using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// Filters and normalizes user-supplied resource blocking patterns.
    /// </summary>
    public static class ResourceBlockingInputSanitizer
    {
        /// <summary>
        /// Sanitize blocked domains received from user without requiring a connection for validation.
        /// </summary>
        /// <param name="domains">Raw domain inputs.</param>
        /// <returns>Valid sanitized domain set.</returns>
        public static string[] SanitizeDomains(string[] domains)
        {
            if (domains == null)
            {
                return Array.Empty<string>();
            }

            var distinctDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sanitized = new List<string>(domains.Length);
            foreach (var rawDomain in domains)
            {
                var cleanDomain = CleanDomain(rawDomain);
                if (cleanDomain.Length == 0)
                {
                    continue;
                }

                if (distinctDomains.Add(cleanDomain))
                {
                    sanitized.Add(cleanDomain);
                }
            }

            return sanitized.ToArray();
        }

        /// <summary>
        /// Converts sanitized domains to Chrome block URL patterns.
        /// </summary>
        /// <param name="sanitizedDomains">Valid domains.</param>
        /// <returns>Unique wildcard URL patterns.</returns>
        public static string[] DomainsToChromePatterns(string[] sanitizedDomains)
        {
            if (sanitizedDomains == null || sanitizedDomains.Length == 0)
            {
                return Array.Empty<string>();
            }

            var patterns = new HashSet<string>(StringComparer.Ordinal);
            // Each domain yields at most two patterns, so twice the input length is the capacity.
            var result = new List<string>(sanitizedDomains.Length * 2);
            foreach (var domain in sanitizedDomains)
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    continue;
                }

                var pattern = $"*://{domain}/*";
                var wildcardSubdomainPattern = $"*://*.{domain}/*";

                if (patterns.Add(pattern))
                {
                    result.Add(pattern);
                }

                if (patterns.Add(wildcardSubdomainPattern))
                {
                    result.Add(wildcardSubdomainPattern);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Sanitizes user-supplied wildcard URL patterns.
        /// </summary>
        /// <param name="patterns">Raw patterns supplied by user.</param>
        /// <returns>Valid normalized pattern set.</returns>
        public static string[] SanitizeUrlPatterns(string[] patterns)
        {
            if (patterns == null)
            {
                return Array.Empty<string>();
            }

            // Comparison is ordinal and case-sensitive, so patterns differing only in case are
            // both kept.
            var distinctPatterns = new HashSet<string>(StringComparer.Ordinal);
            var sanitized = new List<string>(patterns.Length);
            foreach (var rawPattern in patterns)
            {
                var cleanPattern = CleanUrlPattern(rawPattern);
                if (cleanPattern.Length == 0)
                {
                    continue;
                }

                if (distinctPatterns.Add(cleanPattern))
                {
                    sanitized.Add(cleanPattern);
                }

                // A bare host also blocks the host itself, not only its subdomains.
                if (!rawPattern.Contains('*') && cleanPattern.StartsWith("*://*.", StringComparison.Ordinal))
                {
                    var hostPattern = "*://" + cleanPattern.Substring("*://*.".Length);
                    if (distinctPatterns.Add(hostPattern))
                    {
                        sanitized.Add(hostPattern);
                    }
                }
            }

            return sanitized.ToArray();
        }

        private static string CleanDomain(string raw)
        {
            var value = raw.Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            value = StripProtocol(value);

            // Cuts run in the order path, query, fragment. For "a.com?x=/y" the slash cut leaves
            // "a.com?x=", and the query cut then leaves "a.com".
            var slashIndex = value.IndexOf('/');
            if (slashIndex >= 0)
            {
                value = value.Substring(0, slashIndex);
            }

            var queryIndex = value.IndexOf('?');
            if (queryIndex >= 0)
            {
                value = value.Substring(0, queryIndex);
            }

            var fragmentIndex = value.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                value = value.Substring(0, fragmentIndex);
            }

            // Drops a port, so "a.com:8080" becomes "a.com".
            var colonIndex = value.IndexOf(':');
            if (colonIndex >= 0)
            {
                value = value.Substring(0, colonIndex);
            }

            // The loop removes repeated leading wildcard labels, turning "*.*.a.com" into "a.com".
            // The subdomain wildcard is added back later by DomainsToChromePatterns.
            while (value.StartsWith("*.", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2);
            }

            // Only one trailing dot is removed, so "a.com." becomes "a.com".
            if (value.EndsWith('.'))
            {
                value = value.Substring(0, value.Length - 1);
            }

            value = value.ToLowerInvariant();

            return value;
        }

        private static string CleanUrlPattern(string raw)
        {
            var value = raw.Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            // Any input containing '*' is taken as already a pattern and returned only trimmed.
            if (value.Contains('*'))
            {
                return value;
            }

            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                var schemeSeparator = value.IndexOf("://", StringComparison.Ordinal);
                var suffix = value.Substring(schemeSeparator);
                var wildcardPattern = "*" + suffix;
                return wildcardPattern.EndsWith('*') ? wildcardPattern : wildcardPattern + "*";
            }

            // A bare host yields its subdomain pattern here; SanitizeUrlPatterns adds the
            // bare-host pattern alongside it.
            if (!value.Contains('/'))
            {
                return $"*://*.{value}/*";
            }

            // A host with a path, such as "a.com/ads", becomes "*://a.com/ads*". A trailing '*' is
            // appended unless one is already present.
            var pattern = "*://" + value;
            return pattern.EndsWith('*') ? pattern : pattern + "*";
        }

        private static string StripProtocol(string value)
        {
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring("https://".Length);
            }

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring("http://".Length);
            }

            // A protocol-relative "//cdn.a.com" becomes "cdn.a.com". Other text is returned
            // unchanged.
            if (value.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(2);
            }

            return value;
        }
    }
}
