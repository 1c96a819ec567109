/*
 * Decides whether a URI is excluded from crawling, using host and path rules loaded from a
 * Settings object. Load splits the ExcludedHosts and ExcludedPaths text into lines. It strips
 * schemes and trailing slashes from hosts, puts entries that start with an asterisk into a
 * suffix-match set and the rest into a substring-match set, and puts paths into a third set.
 * IsExcluded then checks plain hosts, then wildcard suffixes, then the URI's absolute path, and
 * returns true at the first match. The dictionaries are used only as key sets, and repeated Load
 * calls add to the rules already held.
 */
using Dalrotix.Configuration;
using System;
using System.Collections.Generic;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.Crawler
{
    class ExternalUrlExclusionHandler
    {
        private readonly Uri _rootUri;
        /// <summary>
        /// Host fragments matched anywhere inside the URI's host, ignoring case.
        /// </summary>
        private readonly IDictionary<string, byte> _excludedResourceHosts;
        /// <summary>
        /// Host suffixes taken from entries that began with an asterisk, matched against the end of
        /// the URI's host.
        /// </summary>
        private readonly IDictionary<string, byte> _excludedResourceWildCardHosts;
        /// <summary>
        /// Path fragments matched anywhere inside the URI's absolute path, ignoring case.
        /// </summary>
        private readonly IDictionary<string, byte> _excludedResourcePaths;

        public ExternalUrlExclusionHandler(Uri rootUri = null)
        {
            _rootUri = rootUri;
            _excludedResourceHosts = new Dictionary<string, byte>();
            _excludedResourceWildCardHosts = new Dictionary<string, byte>();
            _excludedResourcePaths = new Dictionary<string, byte>();
        }

        /// <summary>
        /// Adds to any rules already loaded. A null settings object, or empty host and path text,
        /// leaves all three sets unchanged.
        /// </summary>
        public void Load(Settings settings)
        {
            if (settings == null)
            {
                return;
            }

            if (settings.ExcludedHosts.IsNotNullOrEmpty())
            {
                // Each line-ending form becomes '#' before splitting, and empty segments are
                // dropped. For example, "a.com\r\n*.b.com" gives "a.com" and "*.b.com".
                var excludedResourceHosts = settings.ExcludedHosts
                    .Replace("\r\n", "#")
                    .Replace("\r", "#")
                    .Replace("\n", "#").Split(new[] {"#"}, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var excludedResourceHost in excludedResourceHosts)
                {
                    if (excludedResourceHost.IsNullOrEmpty())
                    {
                        continue;
                    }
                    var cleanHost = excludedResourceHost
                        .Replace("http://", string.Empty)
                        .Replace("https://", string.Empty)
                        .Trim().TrimEnd('/');

                    // Skips entries that held nothing but a scheme, spaces or slashes.
                    if (cleanHost.IsNullOrEmpty())
                    {
                        continue;
                    }

                    // Every asterisk is removed, not only a leading one: "*.b.com" and "*b.com"
                    // both store "b.com", which then matches any host ending in that text, such as
                    // "x.b.com".
                    if (cleanHost.StartsWith("*.") || cleanHost.StartsWith("*"))
                    {
                        // wildcard
                        var wildcardHost = cleanHost.Replace("*.", string.Empty).Replace("*", string.Empty);
                        if (!_excludedResourceWildCardHosts.ContainsKey(wildcardHost))
                        {
                            _excludedResourceWildCardHosts.Add(wildcardHost, 0); // 0 is just a place holder, looking for key
                        }
                    }
                    else
                    {
                        // The duplicate check keeps Add from throwing when the same host is listed
                        // twice.
                        if (!_excludedResourceHosts.ContainsKey(cleanHost))
                        {
                            _excludedResourceHosts.Add(cleanHost, 0); // 0 is just a place holder, looking for key
                        }
                    }
                }
            }

            if (settings.ExcludedPaths.IsNotNullOrEmpty())
            {
                // A CRLF pair is not matched by the first Replace, so it becomes "##";
                // RemoveEmptyEntries collapses that, so each line still yields one entry.
                var excludedResourcePaths = settings.ExcludedPaths
                    .Replace("\n\r", "#")
                    .Replace("\r", "#")
                    .Replace("\n", "#").Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var excludedResourcePath in excludedResourcePaths)
                {
                    if (excludedResourcePath.IsNullOrEmpty())
                    {
                        continue;
                    }

                    // Paths keep their slashes and case; only surrounding whitespace is removed.
                    var cleanPath = excludedResourcePath.Trim();

                    if (cleanPath.IsNullOrEmpty())
                    {
                        continue;
                    }

                    if (!_excludedResourcePaths.ContainsKey(cleanPath))
                    {
                        _excludedResourcePaths.Add(cleanPath, 0); // 0 is just a place holder, looking for key
                    }
                }
            }
        }

        private bool IsHostExcluded(Uri uri)
        {
            if (_excludedResourceHosts.Count > 0)
            {
                var hostName = uri.Host;

                foreach (var excludedResourceHost in _excludedResourceHosts.Keys)
                {
                    if (hostName.IndexOf(excludedResourceHost, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// EndsWith(string) here uses the default culture-sensitive, case-sensitive comparison,
        /// unlike the ordinal ignore-case checks used for plain hosts and paths.
        /// </summary>
        private bool IsWildcardHostExcluded(Uri uri)
        {
            if (_excludedResourceWildCardHosts.Count > 0)
            {
                var hostName = uri.Host;

                foreach (var excludedResourceWildCardHost in _excludedResourceWildCardHosts.Keys)
                {
                    if (hostName.EndsWith(excludedResourceWildCardHost))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When any rule is loaded, uri must be absolute, because Uri.Host and Uri.AbsolutePath
        /// throw for relative URIs. With no rules loaded, the method returns false without reading
        /// uri.
        /// </summary>
        public bool IsExcluded(Uri uri)
        {
            if (IsHostExcluded(uri))
            {
                return true;
            }

            if (IsWildcardHostExcluded(uri))
            {
                return true;
            }

            if (_excludedResourcePaths.Count > 0)
            {
                var resourcePath = uri.AbsolutePath;

                foreach (var excludedResourcePath in _excludedResourcePaths.Keys)
                {
                    if (resourcePath.IndexOf(excludedResourcePath, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
