/*
 * Reads Google Analytics views from the management API and copies each returned item's fields into
 * a profile or view object. FetchMatchingProfiles loads every view across all accounts and web
 * properties, then adds to the caller's list the views whose website host matches a domain and, in
 * a separate pass, the views whose web property id matches a code. FetchPropertyViews lists the
 * views of one web property and marks the requested view, or else the first one, as selected. Both
 * methods read fields by name from what Get returns, and a failure on one item skips only that
 * item.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Monitoring;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient
    {
        #region IGoogleAnalyticsClient Implementation

        /// <summary>
        /// Adds to the caller's list rather than replacing it. When both domain and gaCode are
        /// given, both passes run, so a view matching either filter is added. Returns with no
        /// change when the response is null or has no items.
        /// </summary>
        private void FetchMatchingProfiles(List<GoogleAnalyticsProfile> list, Uri domain = null, string gaCode = null)
        {
            var source = Get("https://www.googleapis.com/analytics/v3/management/accounts/~all/webproperties/~all/profiles");
            if (source == null || source?.items == null || source?.items?.Count == 0)
                return; //Account found but no website configured.

            if (domain != null)
            {
                // Only this value's emptiness is checked. The match itself uses domain.Host, so a
                // path or port in domain has no effect.
                var host = domain?.ToString().TrimEnd('/');
                foreach (var webProp in source?.items)
                {
                    try
                    {
                        // Items typed APP are skipped. If type is null, Equals throws and the
                        // empty catch skips the item.
                        if (webProp.type.Equals("APP"))
                            continue;

                        if (!string.IsNullOrEmpty(host))
                        {
                            var websiteUrl = (string)webProp.websiteUrl;
                            if (string.IsNullOrEmpty(websiteUrl))
                                continue;

                            if (!websiteUrl.StartsWith("http", StringComparison.Ordinal))
                                websiteUrl = string.Format("http://{0}", webProp.websiteUrl);

                            // If this yields null, reading Host below throws and the item is
                            // skipped.
                            var siteUri = Dalrotix.Common.Uris.UriHelper.TryCreate(websiteUrl);

                            if (!domain.Host.Equals(siteUri.Host, StringComparison.Ordinal))
                                continue;
                        }

                        var profile = new GoogleAnalyticsProfile();
                        profile.Id = webProp.id;
                        profile.AccountId = webProp.accountId;
                        profile.Currency = webProp.currency ?? string.Empty;
                        profile.DefaultPage = webProp.defaultPage ?? string.Empty;
                        profile.EcommerceTracking = webProp.eCommerceTracking;
                        profile.InternalWebPropertyId = webProp.internalWebPropertyId;
                        profile.Name = webProp.name ?? string.Empty;
                        profile.Timezone = webProp.timezone ?? string.Empty;
                        profile.WebPropertyId = webProp.webPropertyId ?? string.Empty;
                        profile.WebSiteUrl = webProp.websiteUrl ?? string.Empty;
                        // Checks for duplicates by Id against both passes and any entries that
                        // were already in the list, so the first copy of a view is the one kept.
                        if (list.TrueForAll(p => !p.Id.Equals(profile.Id)))
                            list.Add(profile);
                    }
                    catch
                    {
                    }
                }
            }

            // Matches on web property id without regard to case, so "ua-123-1" selects "UA-123-1".
            if (gaCode.IsNotNullOrEmpty())
            {
                foreach (var webProp in source.items)
                {
                    try
                    {
                        if (webProp.type.Equals("APP"))
                            continue;

                        var webPropId = (string)webProp.webPropertyId;
                        if (string.IsNullOrEmpty(webPropId))
                            continue;

                        if (!webPropId.Equals(gaCode, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var profile = new GoogleAnalyticsProfile();
                        profile.Id = webProp.id;
                        profile.AccountId = webProp.accountId;
                        profile.Currency = webProp.currency ?? string.Empty;
                        profile.DefaultPage = webProp.defaultPage ?? string.Empty;
                        profile.EcommerceTracking = webProp.eCommerceTracking;
                        profile.InternalWebPropertyId = webProp.internalWebPropertyId;
                        profile.Name = webProp.name ?? string.Empty;
                        profile.Timezone = webProp.timezone ?? string.Empty;
                        profile.WebPropertyId = webProp.webPropertyId ?? string.Empty;
                        profile.WebSiteUrl = webProp.websiteUrl ?? string.Empty;
                        if (list.TrueForAll(p => !p.Id.Equals(profile.Id)))
                            list.Add(profile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Lists the views of one web property. The view whose Id equals selectedId is marked
        /// selected; when none matches, the first view is.
        /// </summary>
        public List<GoogleAnalyticsPropertyView> FetchPropertyViews(int accountId, string webPropertyId, int selectedId)
        {
            var views = new List<GoogleAnalyticsPropertyView>();
            // The id is escaped as one path segment; a null id becomes an empty segment.
            var source = Get($"https://www.googleapis.com/analytics/v3/management/accounts/{accountId}/webproperties/{Uri.EscapeDataString(webPropertyId ?? string.Empty)}/profiles");
            // A null response or a response with no items gives an empty list, never null.
            if (source?.items == null)
                return views;

            foreach (var item in source.items)
            {
                try
                {
                    var view = new GoogleAnalyticsPropertyView
                    {
                        Id = item.id,
                        AccountId = item.accountId,
                        InternalWebPropertyId = item.internalWebPropertyId,
                        WebPropertyId = item.webPropertyId ?? string.Empty,
                        Name = item.name ?? string.Empty,
                        Currency = item.currency ?? string.Empty,
                        DefaultPage = item.defaultPage ?? string.Empty,
                        WebSiteUrl = item.websiteUrl ?? string.Empty,
                        Timezone = item.timezone ?? string.Empty,
                        EcommerceTracking = item.eCommerceTracking ?? false
                    };
                    // For example, if selectedId is 0 and no view has Id 0, nothing is selected
                    // here, so the fallback below selects the first view.
                    view.Selected = view.Id == selectedId;
                    views.Add(view);
                }
                catch
                {
                }
            }

            // Ensures a non-empty result has at least one selected view.
            if (views.Count > 0 && !views.Exists(v => v.Selected))
                views[0].Selected = true;

            return views;
        }
    }
}
