using System;
using System.Net;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Core.Utilities;
using Dalrotix.WebsiteAuditor.Licensing;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// Fetches /robots.txt from the site root and returns null on a non-200 status or any failure.
    /// </summary>
    internal class RobotsDotTextFinder : IRobotsDotTextFinder
    {
        /// <summary>
        /// Find the robots.txt content and load it into a robots.txt object
        /// <param name="rootUri">The root uri of the robots.txt</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>Returns IRobots.</returns>
        /// </summary>
        public IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration = null)
        {
            if (rootUri == null)
            {
                throw new ArgumentNullException("rootUri");
            }

            if (configuration == null)
            {
                // With no configuration given, defaults are used, so the redirect changes below
                // touch only a local object.
                configuration = new WebsiteAuditorConfiguration();
            }

            // The leading slash resolves the file against the root, so any path in rootUri is
            // ignored.
            var fullUrl = UriUtilities.Create("/robots.txt", rootUri);

            var autoRedirectMax = configuration.HttpRequestMaxAutoRedirects;
            var enableAutoRedirect = configuration.IsHttpRequestAutoRedirectsEnabled;

            try
            {
                // robots.txt is fetched with up to 5 redirects even when the audit disables them.
                // The caller's values are put back in the finally block, whatever the request does.
                configuration.HttpRequestMaxAutoRedirects = 5;
                configuration.IsHttpRequestAutoRedirectsEnabled = true;

                var response = HttpRequester.GetString(fullUrl, configuration);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return null;
                }

                var robots = new RobotsDotText(rootUri, response.Content);

                // On staging sites the rule for "/" is removed, so a site-wide block does not stop
                // the audit.
                if (configuration.IsStagingSite)
                {
                    robots.RemovePath("/");
                }

                return robots;
            }
            catch
            { }
            finally
            {
                configuration.HttpRequestMaxAutoRedirects = autoRedirectMax;
                configuration.IsHttpRequestAutoRedirectsEnabled = enableAutoRedirect;
            }

            return null;
        }
    }
}
