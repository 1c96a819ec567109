using Dalrotix.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using Google.Apis.Auth.OAuth2;
using Dalrotix.Common.Uris;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient
    {
        public List<GoogleAnalyticsProperty> FetchProperties(Uri domain = null, string gaCode = null, string selectedPropertyId = null)
        {
            var results = new List<GoogleAnalyticsProperty>();

            var json = Get("https://www.googleapis.com/analytics/v3/management/accounts/~all/webproperties");
            var foundSelection = false;

            // A null response yields a single error entry marked selected, so the caller still
            // gets exactly one selected item.
            if (json == null)
            {
                results.Add(new GoogleAnalyticsProperty()
                {
                    Id = "Error",
                    Name = "No properties returned",
                    Selected = true
                });
                return results;
            }

            var items = json.items;
            // A response without items is taken as an API error; its first error message becomes
            // the name of the single selected entry.
            if (items == null)
            {
                results.Add(new GoogleAnalyticsProperty()
                {
                    Id = "Error",
                    Name = json.error.errors[0].message,
                    Selected = true
                });
                return results;
            }

            // Build the list of domains we need to look up
            var domainsToLookFor = new List<Uri>();
            var domainToMatch = string.Empty;

            if (domain != null)
            {
                var root = domain.ToRootUrl();
                // Domain matching is the last shot, used only without a selected property or GA
                // code, so it cannot select another property ahead of the one asked for.
                if (selectedPropertyId.IsNullOrEmpty() && gaCode.IsNullOrEmpty())
                {
                    domainToMatch = domain.ToString();
                }

                // List of host combinations we will look for
                domainsToLookFor.Add(new Uri($"http://{root}"));
                domainsToLookFor.Add(new Uri($"https://{root}"));
                domainsToLookFor.Add(new Uri($"http://www.{root}"));
                domainsToLookFor.Add(new Uri($"https://www.{root}"));
            }

            // Ordinal comparison is enough here because Uri.Host comes back lower-cased.
            var allowedDomains = new HashSet<string>(domainsToLookFor.Select(u => u.Host), StringComparer.Ordinal);
            var selectedDomain = domainToMatch?.TrimEnd('/');

            foreach (var item in items)
            {
                try
                {
                    var selected = false;

                    var id = (string)item.id;
                    // Items without an id can neither be matched nor deduplicated, so they are
                    // dropped.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    // Once a match is found, later items skip every check and keep selected false,
                    // so at most one property is selected.
                    if (!foundSelection)
                    {
                        // First of all, check if this is the selected property
                        if (selectedPropertyId.IsNotNullOrEmpty() && id.Equals(selectedPropertyId, StringComparison.OrdinalIgnoreCase))
                        {
                            selected = true;
                        }

                        // Second of all, is this the passed GA Code?
                        if (!selected && gaCode.IsNotNullOrEmpty() && id.Equals(gaCode, StringComparison.OrdinalIgnoreCase))
                        {
                            selected = true;
                        }

                        // The last shot, try look for a matching domain if there is no GA code/selected property
                        // A property without a website URL cannot match, but is still listed.
                        if (!selected && selectedDomain.IsNotNullOrEmpty() && !string.IsNullOrEmpty((string)item.websiteUrl))
                        {
                            var websiteUrl = (string)item.websiteUrl;

                            // Prepend a transfer protocol if it's not present
                            if (!websiteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            {
                                websiteUrl = $"http://{item.websiteUrl}";
                            }

                            var url = UriHelper.TryCreate(websiteUrl);

                            if (allowedDomains.Contains(url.Host))
                            {
                                selected = true;
                            }
                        }

                        if (selected)
                        {
                            foundSelection = true;
                        }
                    }

                    int profileCount = item.profileCount;
                    // Properties without views are skipped only after the selection check, so a
                    // match here still counts as found.
                    if (profileCount == 0)
                    {
                        continue;
                    }

                    var profile = new GoogleAnalyticsProperty
                    {
                        ProfileCount = profileCount,
                        Selected = selected,
                        Id = item.id,
                        AccountId = item.accountId ?? 0,
                        Name = item.name,
                        DefaultProfileId = item.defaultProfileId ?? 0,
                        InternalWebPropertyId = item.internalWebPropertyId ?? 0,
                        SelfLink = item.selfLink,
                        WebSiteUrl = item.websiteUrl ?? string.Empty
                    };

                    // Duplicate ids keep the first occurrence in API order, so a selected entry is
                    // never replaced by a later copy.
                    if (results.TrueForAll(p => !p.Id.Equals(profile.Id, StringComparison.Ordinal)))
                    {
                        results.Add(profile);
                    }
                }
                catch
                {

                }
            }

            // order them
            results = results.OrderBy(p => p.Name, StringComparer.Ordinal).ToList();

            // if we could not find one that matched, then just mark the first one as selected
            if (!foundSelection && results.Count > 0)
            {
                // The fallback runs after sorting, so it selects the first property by name, not
                // the first one returned by the API.
                results[0].Selected = true;
            }

            return results;
        }
    }
}
