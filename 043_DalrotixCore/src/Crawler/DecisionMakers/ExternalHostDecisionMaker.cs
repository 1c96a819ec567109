/*
 * Holds user-configured exclusion lists for exact hosts, wildcard hosts and URL paths, and answers
 * whether a URI falls under any of them. Load parses newline-separated settings into three
 * ordinal-keyed dictionaries that serve as sets; their byte values are unused placeholders. Load
 * only ever adds entries, so a second call merges with what is already there. IsExcluded checks
 * hosts by substring, wildcard hosts by suffix, then paths by substring, all ignoring case, and
 * returns on the first match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Crawler.DecisionMakers
{
    public class ExternalHostDecisionMaker
    {
        private readonly IDictionary<string, byte> _excludedResourceHosts;
        private readonly IDictionary<string, byte> _excludedResourceWildCardHosts;
        private readonly IDictionary<string, byte> _excludedResourcePaths;

        public ExternalHostDecisionMaker(Uri rootUri = null)
        {
            _excludedResourceHosts = new Dictionary<string, byte>(StringComparer.Ordinal);
            _excludedResourceWildCardHosts = new Dictionary<string, byte>(StringComparer.Ordinal);
            _excludedResourcePaths = new Dictionary<string, byte>(StringComparer.Ordinal);
        }

        public void Load(Settings settings)
        {
            if (settings == null)
            {
                return;
            }

            // Excluded hosts
            if (settings.ExcludedHosts.IsNotNullOrEmpty())
            {
                // Every line-ending form becomes '#' before splitting. For example,
                // "a.com\r\n*.b.com" yields "a.com" and "*.b.com". A '#' inside an entry would
                // also split it.
                string[] allExclusions = settings.ExcludedHosts
                    .Replace("\r\n", "#")
                    .Replace("\r", "#")
                    .Replace("\n", "#")
                    .Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string exclusion in allExclusions)
                {
                    if (exclusion.IsNullOrEmpty())
                    {
                        continue;
                    }

                    string exclusionHost = exclusion
                        .Replace("http://", string.Empty)
                        .Replace("https://", string.Empty)
                        .Trim()
                        .TrimEnd('/');

                    if (exclusionHost.IsNullOrEmpty())
                    {
                        continue;
                    }

                    // Both "*.b.com" and "*b.com" are stored as "b.com". Every '*' in the entry is
                    // removed, not just the leading one.
                    if (exclusionHost.StartsWith("*.", StringComparison.Ordinal) || exclusionHost.StartsWith('*'))
                    {
                        // Wildcard domain - replace any prefix, suffix, or duplicates 
                        string exclusionWithoutWildcard = exclusionHost
                            .Replace("*.", string.Empty)
                            .Replace("*", string.Empty);

                        if (!_excludedResourceWildCardHosts.ContainsKey(exclusionWithoutWildcard))
                        {
                            _excludedResourceWildCardHosts.Add(exclusionWithoutWildcard, default(byte));
                        }
                    }
                    else
                    {
                        if (!_excludedResourceHosts.ContainsKey(exclusionHost))
                        {
                            _excludedResourceHosts.Add(exclusionHost, default(byte));
                        }
                    }
                }
            }

            // Excluded paths (URL string values)
            if (settings.ExcludedPaths.IsNotNullOrEmpty())
            {
                // Path entries keep their original case and are only trimmed. Matching later
                // ignores case anyway.
                string[] splitExcludedPaths = settings.ExcludedPaths
                    .Replace("\n\r", "#")
                    .Replace("\r", "#")
                    .Replace("\n", "#")
                    .Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string split in splitExcludedPaths)
                {
                    if (split.IsNullOrEmpty())
                    {
                        continue;
                    }

                    string urlCheck = split.Trim();

                    if (urlCheck.IsNotNullOrEmpty() && !_excludedResourcePaths.ContainsKey(urlCheck))
                    {
                        _excludedResourcePaths.Add(urlCheck, default(byte));
                    }
                }
            }
        }

        /// <summary>
        /// Matching is by substring, so an excluded "a.com" also matches "cdn.a.com".
        /// </summary>
        private bool IsHostExcluded(Uri uri)
        {
            string uriHost = uri.Host;
            foreach (string excludedHost in _excludedResourceHosts.Keys)
            {
                if (uriHost.IndexOf(excludedHost, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Wildcard entries match on the end of the host, so "b.com" covers "x.b.com" and
        /// "y.x.b.com".
        /// </summary>
        private bool IsWildcardHostExcluded(Uri uri)
        {
            string uriHost = uri.Host;
            foreach (string excludedHost in _excludedResourceWildCardHosts.Keys)
            {
                if (uriHost.EndsWith(excludedHost, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsExcluded(Uri uri)
        {
            // When nothing has been loaded, this shortcut skips all three scans.
            if (_excludedResourceHosts.Count == 0
                && _excludedResourceWildCardHosts.Count == 0
                && _excludedResourcePaths.Count == 0)
            {
                return false;
            }

            if (IsHostExcluded(uri))
            {
                return true;
            }

            if (IsWildcardHostExcluded(uri))
            {
                return true;
            }

            // AbsolutePath leaves out the query string. A path entry "/admin" matches
            // "/admin/users" and also "/x/admin" anywhere in the path.
            string absolutePathToCheck = uri.AbsolutePath;
            foreach (string excludedPath in _excludedResourcePaths.Keys)
            {
                if (absolutePathToCheck.IndexOf(excludedPath, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
