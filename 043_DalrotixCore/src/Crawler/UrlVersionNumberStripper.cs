/*
 * Turns CSS and JavaScript references into Uri objects without their version tokens, so that
 * differently versioned links to the same file resolve alike. Each Strip method takes one of two
 * paths: a URL containing '?' is cut at that mark and the regex is skipped, otherwise the text of
 * regex group 2 is removed. Either result is built through UriUtilities.Create, resolved against
 * baseUri in the two-argument overloads.
 */
using System;
using System.Text.RegularExpressions;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Crawler
{
    public static class UrlVersionNumberStripper
    {
        /// <summary>
        /// Group 1 spans a letter run, a separator, six or more letters or digits, then the
        /// extension. Group 2, the separator and the token, is what gets removed.
        /// </summary>
        private static Regex InUrlCss = new Regex(@"([a-zA-Z]+([._-][a-zA-Z0-9]{6,})(.(css|CSS)(?!\?)(?!\/)))", RegexOptions.Compiled);
        private static Regex InUrlJs =  new Regex(@"([a-zA-Z]+([._-][a-zA-Z0-9]{6,})(.(js|JS)(?!\?)(?!\/)))", RegexOptions.Compiled);
        private static Regex AppenedQuery = new Regex(@"(\?\d{2,}(&|))", RegexOptions.Compiled);
        private static Regex ParamInQuery = new Regex(@"(\?[a-zA-Z]+=(\d{2,})(&|))", RegexOptions.Compiled);
        private static Regex ParamsInQuery = new Regex(@"\?([a-zA-Z]+=(\d{2,})(&|))", RegexOptions.Compiled);

        public static Uri StripCss(string url, Uri baseUri)
        {
            // Anything from the first '?' onward is dropped, and the name is left as it stands;
            // e.g. 'style.abc123def.css?v=1' becomes 'style.abc123def.css', keeping its in-name
            // token.
            var position = url.IndexOf('?');
            if (position > -1)
                return UriUtilities.Create(url.Substring(0, position), baseUri);

            var cssMatches = InUrlCss.Match(url);
            if (cssMatches.Success && cssMatches.Groups.Count > 2)
            {
                // For 'app/site.abc123def.css', group 2 is '.abc123def', giving 'app/site.css'.
                // string.Replace removes every occurrence of that text anywhere in the URL, not
                // only the matched one.
                var match = cssMatches.Groups[2];

                return UriUtilities.Create(url.Replace(match.Value, string.Empty), baseUri);
            }

            // No query and no separator followed by six or more letters or digits: the URL passes
            // through unchanged.
            return UriUtilities.Create(url, baseUri);
        }

        /// <summary>
        /// Follows the same steps as StripCss, but matches a .js or .JS extension.
        /// </summary>
        public static Uri StripJs(string url, Uri baseUri)
        {
            var position = url.IndexOf('?');
            if (position > -1)
                return UriUtilities.Create(url.Substring(0, position), baseUri);

            var jsMatches = InUrlJs.Match(url);
            if (jsMatches.Success && jsMatches.Groups.Count > 2)
            {
                var match = jsMatches.Groups[2];

                return UriUtilities.Create(url.Replace(match.Value, string.Empty), baseUri);
            }

            return UriUtilities.Create(url, baseUri);
        }

        /// <summary>
        /// These overloads call the single-argument UriUtilities.Create, with no base URI to
        /// resolve against.
        /// </summary>
        public static Uri StripCss(string url)
        {
            var position = url.IndexOf('?');
            if (position > -1)
                return UriUtilities.Create(url.Substring(0, position));

            var cssMatches = InUrlCss.Match(url);
            if (cssMatches.Success && cssMatches.Groups.Count > 2)
            {
                var match = cssMatches.Groups[2];

                return UriUtilities.Create(url.Replace(match.Value, string.Empty));
            }

            return UriUtilities.Create(url);
        }

        public static Uri StripJs(string url)
        {
            var position = url.IndexOf('?');
            if (position > -1)
                return UriUtilities.Create(url.Substring(0, position));

            var jsMatches = InUrlJs.Match(url);
            if (jsMatches.Success && jsMatches.Groups.Count > 2)
            {
                var match = jsMatches.Groups[2];

                return UriUtilities.Create(url.Replace(match.Value, string.Empty));
            }

            return UriUtilities.Create(url);
        }
    }
}
