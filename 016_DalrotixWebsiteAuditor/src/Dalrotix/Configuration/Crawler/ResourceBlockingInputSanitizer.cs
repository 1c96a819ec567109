/*
 * Normalises loosely typed blocking input into wildcard URL patterns in two ways. One path runs
 * SanitizeDomains and then DomainsToChromePatterns. The other sends mixed hosts, URLs and patterns
 * through SanitizeUrlPatterns. Every public method returns an empty array for null input, drops
 * entries that clean to empty, and keeps the first occurrence of each result in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// Main sanitizer: converts loose customer input for resource blocking into strict Chrome patterns.
    /// </summary>
    public static class ResourceBlockingInputSanitizer
    {
        public static string[] SanitizeDomains(string[] domains)
        {
            if (domains == null)
            {
                return Array.Empty<string>();
            }

            // The case-insensitive set adds nothing beyond CleanDomain, which already lowercases.
            // It matters only if that lowercasing is removed.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var clean = new List<string>(domains.Length);

            foreach (var d in domains)
            {
                var single = CleanDomain(d);
                if (single.Length > 0 && seen.Add(single))
                {
                    clean.Add(single);
                }
            }

            return clean.ToArray();
        }

        /// <summary>
        /// Expects output of SanitizeDomains. The comparison is ordinal, so hosts that differ only
        /// in case would each produce their own pair of patterns.
        /// </summary>
        public static string[] DomainsToChromePatterns(string[] sanitizedDomains)
        {
            if (sanitizedDomains == null || sanitizedDomains.Length == 0)
            {
                return Array.Empty<string>();
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var patterns = new List<string>(sanitizedDomains.Length * 2);

            foreach (var host in sanitizedDomains)
            {
                if (string.IsNullOrWhiteSpace(host))
                {
                    continue;
                }

                var exactHost = $"*://{host}/*";
                var subdomainWildcard = $"*://*.{host}/*";

                if (seen.Add(exactHost))
                {
                    patterns.Add(exactHost);
                }

                if (seen.Add(subdomainWildcard))
                {
                    patterns.Add(subdomainWildcard);
                }
            }

            return patterns.ToArray();
        }

        public static string[] SanitizeUrlPatterns(string[] patterns)
        {
            if (patterns == null)
            {
                return Array.Empty<string>();
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var clean = new List<string>(patterns.Length);

            foreach (var p in patterns)
            {
                var single = CleanUrlPattern(p);
                if (single.Length > 0 && seen.Add(single))
                {
                    clean.Add(single);
                }

                // A bare host also blocks the host itself, not only its subdomains.
                if (!p.Contains('*') && single.StartsWith("*://*.", StringComparison.Ordinal))
                {
                    var exactHost = "*://" + single.Substring("*://*.".Length);
                    if (seen.Add(exactHost))
                    {
                        clean.Add(exactHost);
                    }
                }
            }

            return clean.ToArray();
        }

        private static string CleanDomain(string raw)
        {
            var value = raw.Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            value = StripProtocol(value);

            var slash = value.IndexOf('/');
            if (slash >= 0)
            {
                value = value.Substring(0, slash);
            }

            var question = value.IndexOf('?');
            if (question >= 0)
            {
                value = value.Substring(0, question);
            }

            var hash = value.IndexOf('#');
            if (hash >= 0)
            {
                value = value.Substring(0, hash);
            }

            var colon = value.IndexOf(':');
            if (colon >= 0)
            {
                value = value.Substring(0, colon);
            }

            // Repeated wildcard prefixes are all removed, so "*.*.cdn.test" becomes "cdn.test".
            while (value.StartsWith("*.", StringComparison.Ordinal))
            {
                value = value.Substring(2, value.Length - 2);
            }

            // Only one trailing dot is removed.
            if (value.EndsWith('.'))
            {
                value = value.Substring(0, value.Length - 1);
            }

            value = value.ToLowerInvariant();

            return value;
        }

        /// <summary>
        /// Returns the trimmed input unchanged whenever it already has a '*', so hand-written
        /// patterns are never rewritten or checked.
        /// </summary>
        private static string CleanUrlPattern(string raw)
        {
            var value = raw.Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            if (value.Contains('*'))
            {
                return value;
            }

            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
                var anyScheme = "*" + value.Substring(schemeEnd);
                if (!anyScheme.EndsWith('*'))
                {
                    anyScheme += "*";
                }

                return anyScheme;
            }

            // Text without a slash is treated as a host and matches only its subdomains here.
            // SanitizeUrlPatterns adds the exact-host pattern afterwards.
            if (!value.Contains('/'))
            {
                return $"*://*.{value}/*";
            }

            // A scheme-less host with a path becomes a prefix pattern. For example, "ads.test/px"
            // becomes "*://ads.test/px*".
            var pattern = $"*://{value}";
            if (!pattern.EndsWith('*'))
            {
                pattern += "*";
            }

            return pattern;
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

            // Handles scheme-relative input such as "//cdn.test/lib.js". Other schemes are left in
            // place for the later cuts.
            if (value.StartsWith("//"))
            {
                return value.Substring(2);
            }

            return value;
        }
    }
}
