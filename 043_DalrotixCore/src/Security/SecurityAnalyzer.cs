/*
 * Audits one crawled page for security signals and records them on its UrlResource.
 * AnalyzeDocument is the entry point: it reads response headers through IHttpWebResponseWrapper
 * and the rendered DOM, and hands each to a small classifier that maps a raw header value to an
 * enum result. The Content-Security-Policy string is stored on the resource first and then reused
 * to derive the SRI policy, so that assignment must come before the SRI call. Form, password-field
 * and mixed-content checks run only for internal HTML pages with a non-empty DOM, and the
 * mixed-content count runs only when the page URI is HTTPS.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.Json;

namespace Dalrotix.Core.Security
{
    public class SecurityAnalyzer
    {
        /// <summary>
        /// Minimum HSTS max-age, in seconds, for a Yes result; 15768000 is 182.5 days of 86400
        /// seconds each.
        /// </summary>
        private const int SixMonthsInSeconds = 15768000;

        /// <summary>
        /// Every header classifier here returns its None value (or null or an empty collection) for
        /// a null response, so a page without a response still gets default results rather than an
        /// exception from these helpers.
        /// </summary>
        public static void AnalyzeDocument(CrawledPage crawledPage, UrlResource urlResource)
        {
            urlResource.ContentSecurityPolicy = GetContentSecurityPolicy(crawledPage.HttpWebResponse, crawledPage.RenderedDom);
            urlResource.HasContentSecurityPolicy = HasContentSecurityPolicy(urlResource.ContentSecurityPolicy);
            urlResource.StrictTransportSecurity = HasStrictTransportSecurity(crawledPage.HttpWebResponse);
            urlResource.ReferrerPolicy = HasReferrerPolicy(crawledPage.HttpWebResponse);
            urlResource.XContentTypeOptions = HasXContentTypeOptions(crawledPage.HttpWebResponse);
            urlResource.XFrameOptions = HasXFrameOptions(crawledPage.HttpWebResponse);
            urlResource.XssProtection = HasXssProtection(crawledPage.HttpWebResponse);

            urlResource.SubresourceIntegrityContentSecurityPolicy =
                HasSubresourceIntegrityContentSecurityPolicy(urlResource.ContentSecurityPolicy);
            // Writes the four CDN integrity counters directly on urlResource rather than returning
            // a value, and leaves them untouched when there is no rendered DOM.
            SubresourceIntegrity(urlResource, crawledPage.Uri, crawledPage.RenderedDom);

            // info holds one entry per header that names server software or versions; an empty
            // collection means no leak, and only a non-empty one is serialized into LeakyHeaders.
            var info = HasInformationLeakage(crawledPage.HttpWebResponse);
            urlResource.LeaksServerInformation = info.Count > 0;

            if (urlResource.LeaksServerInformation == true)
                urlResource.LeakyHeaders = JsonHelper.Serialize(info);

            // VulnerableLinks is assigned further down for internal HTML pages, which are flagged
            // again there once it is known.
            if (urlResource.LeaksServerInformation == true || urlResource.VulnerableLinks > 0)
                urlResource.HasSecurityIssues = true;

            // External pages stop here, so their form, password and mixed-content fields are not
            // set by this method.
            if (!crawledPage.IsInternal)
                return;
            
            if (urlResource.ContentType == ContentType.HTML
                && crawledPage.RenderedDom != null
                && crawledPage.RenderedDom.Length > 0)
            {
                if (crawledPage.ParsedUris?.HtmlLinks != null)
                    urlResource.VulnerableLinks = crawledPage.HtmlLinks.VulnerableLinks;

                if (urlResource.VulnerableLinks > 0)
                    urlResource.HasSecurityIssues = true;

                // Computed once and reused: it gates both the HTTPS-to-HTTP form action check and
                // the unsecured resource count below.
                var isHttps = UriHelper.IsHttps(crawledPage.Uri);

                var forms = crawledPage.RenderedDom.QuerySelectorAll("form");
                if (forms.Length > 0)
                {
                    for (var i = 0; i < forms.Length; i++)
                    {
                        var form = forms[i];
                        var action = form.GetAttribute("action");
                        if (action.IsNotNullOrEmpty() && isHttps)
                            urlResource.ContainsFormHttpsToHttp = urlResource.ContainsFormHttpsToHttp == true
                                || action.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

                        var method = form.GetAttribute("method");
                        // Any single form with method get, matched case-insensitively, sets the
                        // flag; forms with no method attribute do not set it.
                        if (method.IsNotNullOrEmpty() && string.Equals(method, "get", StringComparison.OrdinalIgnoreCase))
                            urlResource.ContainsFormWithGetMethod = true;
                    }

                    // Only reached when the page has at least one form; the selector's type^= with
                    // the i flag matches type values beginning with password in any letter case.
                    if (string.Equals(crawledPage.Uri.Scheme, "http", StringComparison.Ordinal))
                        urlResource.ContainsPasswordFieldOnHttp = crawledPage.RenderedDom.QuerySelectorAll("input[type^='password' i]").Length > 0;
                }

                // Plain HTTP pages end here, so UnsecuredResourceCount is neither reset nor
                // counted for them.
                if (!isHttps)
                    return;

                urlResource.UnsecuredResourceCount = 0;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"link[rel='stylesheet' i][href^='http://' i]").Length;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"html[manifest^='http://' i]").Length;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"script[src^='http://' i],img[src^='http://' i],iframe[src^='http://' i]").Length;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"audio[src^='http://' i],video[src^='http://' i],source[src^='http://' i]").Length;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"input[type='image' i][src^='http://' i]").Length;
                urlResource.UnsecuredResourceCount += crawledPage.RenderedDom.QuerySelectorAll(@"embed[src^='http://' i],object[data^='http://' i]").Length;
            }
        }

        /// <summary>
        /// Collects X-Powered-By, Server, and any header whose name ends with -Version or contains
        /// -Runtime or -Generator. NameValueCollection.Add appends rather than replaces, so a name
        /// added twice keeps both values under one key.
        /// </summary>
        private static NameValueCollection HasInformationLeakage(IHttpWebResponseWrapper httpResponse)
        {
            var nvc = new NameValueCollection();

            if (httpResponse == null)
                return nvc;

            var xPoweredBy = httpResponse.GetResponseHeader("X-Powered-By");
            if (xPoweredBy.IsNotNullOrEmpty())
                nvc.Add("X-Powered-By", xPoweredBy);

            if (httpResponse.Server.IsNotNullOrEmpty())
                nvc.Add("Server", httpResponse.Server);

            // Names are tested case-insensitively; X-Powered-By and Server match none of these
            // patterns, so they are not added a second time here.
            for (int i = 0; i < httpResponse.Headers.AllKeys.Length; i++)
            {
                var key = httpResponse.Headers.AllKeys[i];

                if (key.EndsWith("-Version", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("-Runtime", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("-Generator", StringComparison.OrdinalIgnoreCase))
                    nvc.Add(key, httpResponse.Headers[key]);
            }

            return nvc;
        }

        /// <summary>
        /// Prefers the response header and only when it is null or empty falls back to a meta
        /// http-equiv tag in the DOM, returning that tag's content attribute, which may itself be
        /// null. A null response returns null even when the DOM has such a tag.
        /// </summary>
        private static string GetContentSecurityPolicy(IHttpWebResponseWrapper httpResponse, IQueryableHtmlDocument doc = null)
        {
            if (httpResponse == null)
                return null;

            if (httpResponse.ContentSecurityPolicy.IsNotNullOrEmpty())
            {
                return httpResponse.ContentSecurityPolicy;
            }

            if (doc == null || doc.Length == 0)
                return null;

            var metaNode = doc.MetaByHttpEquiv("Content-Security-Policy");
            if (metaNode == null)
                return null;

            return metaNode.GetAttribute("content");
        }

        private static bool HasContentSecurityPolicy(string contentSecurityPolicy) => contentSecurityPolicy.IsNotNullOrEmpty();
        
        /// <summary>
        /// No header gives None, a header without a parsed expiry gives Invalid, zero gives
        /// Disabled, anything below SixMonthsInSeconds gives LowerExpiry (e.g. 86400 for one day),
        /// and 15768000 or more gives Yes.
        /// </summary>
        private static StrictTransportSecurity HasStrictTransportSecurity(IHttpWebResponseWrapper httpResponse)
        {
            if (httpResponse == null || !httpResponse.HasStrictTransportSecurity)
                return StrictTransportSecurity.None;

            if (!httpResponse.StrictTransportSecurityExpires.HasValue)
                return StrictTransportSecurity.Invalid;

            if (httpResponse.StrictTransportSecurityExpires == 0)
                return StrictTransportSecurity.Disabled;

            if (httpResponse.StrictTransportSecurityExpires < SixMonthsInSeconds)
                return StrictTransportSecurity.LowerExpiry;

            return StrictTransportSecurity.Yes;
        }

        /// <summary>
        /// Compares the header, case-insensitively, with the Description attribute of each
        /// ReferrerPolicy member in enum value order and returns the first match; a non-empty value
        /// matching no description, such as a comma-separated list of policies, gives Invalid.
        /// </summary>
        private static ReferrerPolicy HasReferrerPolicy(IHttpWebResponseWrapper httpResponse)
        {
            if (httpResponse == null || httpResponse.ReferrerPolicy.IsNullOrEmpty())
                return ReferrerPolicy.None;

            var refPolType = typeof(ReferrerPolicy);
            var policies = refPolType.GetEnumValues();
            for (var i = 0; i < policies.Length; i++)
            {
                var refPol = policies.GetValue(i);
                var name = refPolType.GetEnumName(refPol);

                // Reads the DescriptionAttribute from the enum field of that name; members without
                // one are skipped.
                var attrs = refPolType.GetMember(name)[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs.Length == 0)
                    continue;

                var value = ((DescriptionAttribute)attrs[0]).Description;
                if (string.Equals(httpResponse.ReferrerPolicy, value, StringComparison.OrdinalIgnoreCase))
                    return (ReferrerPolicy)refPol;
            }

            return ReferrerPolicy.Invalid;
        }

        private static SubresourceIntegrityContentSecurityPolicy HasSubresourceIntegrityContentSecurityPolicy(string contentSecurityPolicy)
        {
            if (contentSecurityPolicy.IsNullOrWhiteSpace() || !contentSecurityPolicy.Contains("require-sri-for", StringComparison.OrdinalIgnoreCase))
                return SubresourceIntegrityContentSecurityPolicy.None;

            // Only the require-sri-for directive, up to the next semicolon, is searched for
            // "script" and "style".
            var start = contentSecurityPolicy.IndexOf("require-sri-for", StringComparison.OrdinalIgnoreCase);
            // For a policy of require-sri-for script; style-src 'self' the directive is
            // require-sri-for script, giving Script, and the style inside style-src is ignored;
            // with no semicolon the directive runs to the end of the string.
            var end = contentSecurityPolicy.IndexOf(';', start);
            var directive = end < 0 ? contentSecurityPolicy.Substring(start) : contentSecurityPolicy.Substring(start, end - start);

            if (directive.IndexOf("script", StringComparison.OrdinalIgnoreCase) > -1 &&
                directive.IndexOf("style", StringComparison.OrdinalIgnoreCase) > -1)
                return SubresourceIntegrityContentSecurityPolicy.StyleAndScript;

            if (directive.IndexOf("script", StringComparison.OrdinalIgnoreCase) > -1)
                return SubresourceIntegrityContentSecurityPolicy.Script;

            if (directive.IndexOf("style", StringComparison.OrdinalIgnoreCase) > -1)
                return SubresourceIntegrityContentSecurityPolicy.Style;

            // A directive naming neither token, e.g. require-sri-for alone, gives Invalid.
            return SubresourceIntegrityContentSecurityPolicy.Invalid;
        }

        /// <summary>
        /// A URL counts as external when it starts with http, which also covers https, and does not
        /// start with the page's scheme and authority; relative paths and protocol-relative //host
        /// paths are therefore skipped.
        /// </summary>
        private static void SubresourceIntegrity(UrlResource urlResource, Uri uri, IQueryableHtmlDocument doc)
        {
            if (doc == null || doc.Length == 0)
                return;

            var baseURL = uri.Scheme + "://" + uri.Authority;

            var stylesheets = doc.QuerySelectorAll(@"link[rel='stylesheet' i]");
            // Counters are reset before counting so each call reflects only this document.
            urlResource.CdnStylesheetsWithIntegrity = 0;
            urlResource.CdnStylesheetsWithoutIntegrity = 0;
            foreach (var ss in stylesheets)
            {
                var href = ss.GetAttribute("href");
                if (href != null &&
                    href.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                    !href.StartsWith(baseURL, StringComparison.OrdinalIgnoreCase))
                {
                    // An integrity attribute of only whitespace counts as missing.
                    if (ss.GetAttribute("integrity").IsNullOrWhiteSpace())
                        urlResource.CdnStylesheetsWithoutIntegrity++;
                    else
                        urlResource.CdnStylesheetsWithIntegrity++;
                }
            }

            var scripts = doc.QuerySelectorAll("script[src]");
            urlResource.CdnScriptsWithIntegrity = 0;
            urlResource.CdnScriptsWithoutIntegrity = 0;
            foreach (var script in scripts)
            {
                var src = script.GetAttribute("src");
                if (src != null &&
                    src.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                    !src.StartsWith(baseURL, StringComparison.OrdinalIgnoreCase))
                {
                    if (script.GetAttribute("integrity").IsNullOrWhiteSpace())
                        urlResource.CdnScriptsWithoutIntegrity++;
                    else
                        urlResource.CdnScriptsWithIntegrity++;
                }
            }
        }

        /// <summary>
        /// Only the exact value nosniff, ignoring case, is accepted; surrounding spaces or extra
        /// tokens make it Invalid.
        /// </summary>
        private static XContentTypeOptions HasXContentTypeOptions(IHttpWebResponseWrapper httpResponse)
        {
            if (httpResponse == null || httpResponse.XContentTypeOptions.IsNullOrEmpty())
                return XContentTypeOptions.None;

            if (string.Equals(httpResponse.XContentTypeOptions, "nosniff", StringComparison.OrdinalIgnoreCase))
                return XContentTypeOptions.Nosniff;

            return XContentTypeOptions.Invalid;
        }

        /// <summary>
        /// DENY and SAMEORIGIN must match exactly, ignoring case, while ALLOW-FROM is accepted by
        /// prefix because an origin follows it; anything else is Invalid.
        /// </summary>
        private static XFrameOptions HasXFrameOptions(IHttpWebResponseWrapper httpResponse)
        {
            if (httpResponse == null || httpResponse.XFrameOptions.IsNullOrEmpty())
                return XFrameOptions.None;

            if (string.Equals(httpResponse.XFrameOptions, "DENY", StringComparison.OrdinalIgnoreCase))
                return XFrameOptions.Deny;

            if (string.Equals(httpResponse.XFrameOptions, "SAMEORIGIN", StringComparison.OrdinalIgnoreCase))
                return XFrameOptions.SameOrigin;

            if (httpResponse.XFrameOptions.StartsWith("ALLOW-FROM", StringComparison.OrdinalIgnoreCase))
                return XFrameOptions.AllowFrom;

            return XFrameOptions.Invalid;
        }

        private static XssProtection HasXssProtection(IHttpWebResponseWrapper httpResponse)
        {
            if (httpResponse == null || httpResponse.XXSSProtection.IsNullOrEmpty())
                return XssProtection.None;

            // Removing all spaces makes 1; mode=block and 1;mode=block compare alike.
            var cleanedFromSpaces = httpResponse.XXSSProtection.Replace(" ", string.Empty);

            // Exact 0 and 1 are tested before the substring checks, and mode=block is tested
            // before report, so 1;mode=block;report=x gives EnabledAndBlocked while
            // 1;report=x;mode=block gives EnabledAndReport.
            if (string.Equals(cleanedFromSpaces, "0", StringComparison.Ordinal))
                return XssProtection.Disabled;

            if (string.Equals(cleanedFromSpaces, "1", StringComparison.Ordinal))
                return XssProtection.Enabled;

            if (cleanedFromSpaces.IndexOf("1;mode=block", StringComparison.OrdinalIgnoreCase) > -1)
                return XssProtection.EnabledAndBlocked;

            if (cleanedFromSpaces.IndexOf("1;report=", StringComparison.OrdinalIgnoreCase) > -1)
                return XssProtection.EnabledAndReport;

            return XssProtection.Invalid;
        }
    }
}
