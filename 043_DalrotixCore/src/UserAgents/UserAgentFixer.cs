/*
 * Maps stored user-agent strings to ready-to-send values, filling a static case-insensitive
 * dictionary that Load must populate before any lookup finds a match. Load takes records from a
 * delegate (FetchStoredUserAgents reads them from the main database), puts the current Chrome
 * version into each value and keys each record by its stored form. FixUserAgent returns the mapped
 * value or the input unchanged. FixAuditUserAgent returns null on a miss, but first retries with
 * the Chrome and Edge versions turned back into the placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StringComparer = System.StringComparer;

namespace Dalrotix.Core.UserAgents
{
    public sealed class UserAgentFixer
    {
        /// <summary>
        /// The key is the placeholder form of a value, or the rewritten value for legacy entries,
        /// so lookups match either of those forms regardless of case.
        /// </summary>
        private static readonly Dictionary<string, UserAgent> _userAgents = new(StringComparer.OrdinalIgnoreCase);

        public static ICollection<UserAgent> GetUserAgents(bool isMobile) =>
            _userAgents.Values
                .Where(u => u.IsMobile == isMobile)
                .ToArray();

        public static string? FixAuditUserAgent(string? userAgent)
        {
            if (TryGetUserAgentValue(userAgent, out var temp))
            {
                return temp;
            }

            // Second attempt: a value such as "Chrome/120.0.6099.71 ... Edg/120.0.2210.61" becomes
            // "Chrome/W.X.Y.Z ... Edg/W.X.Y.Z", which can match a key stored in placeholder form.
            if (userAgent.IsNotNullOrEmpty() && TryGetUserAgentValue(RemoveChromeAndEdgeVersionFromUserAgent(userAgent), out temp))
            {
                return temp;
            }

            return null;
        }

        private static bool TryGetUserAgentValue(string? userAgentKey, out string? userAgentValue)
        {
            userAgentValue = null;

            if (userAgentKey != null && _userAgents.TryGetValue(userAgentKey, out var temp))
            {
                userAgentValue = temp.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the Chrome and Edge version numbers in a user agent with a placeholder.
        /// </summary>
        internal static string RemoveChromeAndEdgeVersionFromUserAgent(string userAgent)
        {
            // Only versions with exactly four numeric parts match, so "Chrome/120.0" stays as it
            // is.
            var replacedChromeVersion = Regex.Replace(userAgent, @"Chrome\/\d+(\.\d+){3}", "Chrome/W.X.Y.Z");
            var replacedEdgeVersion = Regex.Replace(replacedChromeVersion, @"Edg\/\d+(\.\d+){3}", "Edg/W.X.Y.Z");

            return replacedEdgeVersion;
        }

        public static string? FixUserAgent(string? userAgent)
        {
            if (userAgent != null && _userAgents.TryGetValue(userAgent, out var userAgentValue))
            {
                return userAgentValue.Value;
            }

            // A null or unknown input passes through unchanged, unlike FixAuditUserAgent, which
            // returns null.
            return userAgent;
        }

        public static void Load(Settings settings, string? currentChromeVersion, Func<IReadOnlyCollection<UserAgent>> fetchStoredUserAgents,
            ILogger logger)
        {
            try
            {
                var userAgents = fetchStoredUserAgents();

                // An empty result is only logged. The loop then adds nothing and the dictionary
                // keeps any earlier entries.
                if (userAgents.Count == 0)
                {
                    logger.Error("No user agents found in the database for Chrome version {ChromeVersion}", currentChromeVersion);
                }

                foreach (var userAgent in userAgents)
                {
                    // The key keeps the placeholder form, while the record's Value gets the real
                    // version below.
                    var originalValue = userAgent.Value;

                    // Substitute the placeholder with the version of the browser the user is currently using
                    // This happens here so that the changes are made to our internal list of user agents,
                    // as well as the settings
                    if (userAgent.Value.IndexOf("W.X.Y.Z", StringComparison.Ordinal) > -1)
                    {
                        // With a null currentChromeVersion, String.Replace removes the placeholder
                        // instead of substituting it.
                        userAgent.Value = userAgent.Value
                            .Replace("W.X.Y.Z", currentChromeVersion);
                    }
                    // Certain legacy/internal values will need replacing with more recent Chrome versions:     
                    else if (userAgent.Name?.IndexOf("Dalrotix", StringComparison.CurrentCultureIgnoreCase) > -1 ||
                             userAgent.Name?.IndexOf("Chrome", StringComparison.CurrentCultureIgnoreCase) > -1)
                    {
                        userAgent.Value = userAgent.Value
                            .Replace("41.0.2272.96", currentChromeVersion)
                            .Replace("52.0.2743.98", currentChromeVersion)
                            .Replace("77.0.3835.0", currentChromeVersion)
                            .Replace("85.0.4183.121", currentChromeVersion)
                            .Replace("86.0.4240.75", currentChromeVersion);

                        // For legacy entries the key becomes the rewritten value, so the old
                        // hard-coded version strings are not keys.
                        originalValue = userAgent.Value;
                    }

                    // The settings default is compared with the key form and, on a match, swapped
                    // for the resolved value.
                    if (string.Equals(settings.DefaultUserAgent, originalValue, StringComparison.Ordinal))
                    {
                        settings.DefaultUserAgent = userAgent.Value;
                    }

                    // TryAdd keeps the first record for a key, so duplicates and later Load calls
                    // never overwrite an existing entry.
                    _userAgents.TryAdd(originalValue, userAgent);
                }
            }
            catch (Exception exception)
            {
                // Any failure, including one thrown by the fetch delegate, is logged and
                // swallowed. Entries added before it remain.
                logger.Error(exception, "An error occured whilst fixing User-Agents for Chrome version {ChromeVersion}", currentChromeVersion);
            }
        }

        public static IReadOnlyCollection<UserAgent> FetchStoredUserAgents()
        {
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();

            var userAgents = new List<UserAgent>();
            // The true query's results come first, so on a duplicate key they win in Load's
            // TryAdd.
            userAgents.AddRange(mainDatabaseSession.Query(new FetchUserAgentsQuery(true)));
            userAgents.AddRange(mainDatabaseSession.Query(new FetchUserAgentsQuery(false)));

            return userAgents;
        }
    }
}
