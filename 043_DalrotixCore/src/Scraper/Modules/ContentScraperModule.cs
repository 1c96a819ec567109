/*
 * Serves a Nancy POST endpoint that tries a content extraction pattern against one page. The
 * handler binds the request, requires a test URL that parses and shares its host with the audit
 * start URL, validates the pattern through ContentScraper, then fetches the page, rendering with
 * Chrome when the request asks for it. Every outcome, exceptions included, comes back as a JSON
 * ContentScraperTestResponse with HasError and ErrorMessage set on failure.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor;
using System;
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Contracts.Scraper;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Scraper.Models.Requests;
using Dalrotix.Core.Scraper.Models.Response;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Scraper.Modules
{
    class ContentScraperModule : BaseModule
    {
        private readonly Application _application;

        public ContentScraperModule(MainDatabaseSession mainDatabaseSession, Application application, ILogger logger) : base(mainDatabaseSession, logger, "ContentExtraction")
        {
            _application = application;
            // Binds Test to POST requests at /Test on this module.
            Post["/Test"] = Test;
        }

        public Response Test(dynamic o)
        {
            var response = new ContentScraperTestResponse();

            try
            {
                // Binding failures throw and are reported through the catch below.
                var request = this.Bind<ContentScraperTestRequest>();

                if (request.TestUrl.IsNullOrEmpty())
                {
                    response.HasError = true;
                    response.ErrorMessage = "Test URL is missing or empty";
                    return Response.AsJson(response);
                }

                // UriUtilities.Create signals an unparseable URL by returning null, which is
                // reported rather than thrown.
                var uri = UriUtilities.Create(request.TestUrl);
                if (uri == null)
                {
                    response.HasError = true;
                    response.ErrorMessage = "Test URL is invalid";
                    return Response.AsJson(response);
                }

                // The test page must share the start URL's host; only hosts are compared,
                // case-insensitively, so scheme, port and path may differ.
                var startUri = UriUtilities.Create(request.AuditStartUrl);
                // startUri is not null-checked, so an invalid start URL throws here and ends in
                // the catch below.
                if (!uri.Host.Equals(startUri.Host, StringComparison.InvariantCultureIgnoreCase))
                {
                    response.HasError = true;
                    response.ErrorMessage = "Test URL host is not the same audit start URL";
                    return Response.AsJson(response);
                }

                var config = WebRequesterConfig.Create();

                // The request itself serves as the only ContentScraperSettings, so just index 0 of
                // the validation and result lists is read.
                var contentScraper = new ContentScraper(new List<ContentScraperSettings>()
                {
                    request
                });

                var validPatterns = contentScraper.ValidatePatterns();

                // An invalid pattern returns its own error text and the page is never fetched.
                if (!validPatterns[0].IsValid)
                {
                    response.HasError = true;
                    response.ErrorMessage = validPatterns[0].Error;
                }
                else
                {

                    // Only ChromeDevToolsProtocol turns rendering on; RenderTimeout is passed
                    // either way.
                    var renderWithChrome = request.CrawlerType == CrawlerType.ChromeDevToolsProtocol;
                    var results = contentScraper.FindByUrl(_application, renderWithChrome, request.RenderTimeout, config, uri);
                    // Only the first result is kept; an empty list leaves ContentScraperResult
                    // null, which the next check reports.
                    if(results.HasItems())
                    {
                        response.ContentScraperResult = results[0];
                    }

                    // A missing result and a result with empty text are both errors; without
                    // Chrome the message also suggests that script-rendered content may need the
                    // Chrome crawler.
                    if (response.ContentScraperResult == null || response.ContentScraperResult.Result.IsNullOrEmpty())
                    {
                        response.HasError = true;
                        if (!renderWithChrome)
                        {
                            response.ErrorMessage = "No results were returned. Please check the extraction details you've entered is correct. The extraction might have failed because the content you are trying to scrape is rendered with JavaScript, try switching to the Chrome crawler, and try again.";
                        }
                        else
                        {
                            response.ErrorMessage = "No results were returned. Please check the extraction details you've entered is correct.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.HasError = true;
                // Only the exception message is returned, not its stack trace.
                response.ErrorMessage = ex.Message;
            }

            // Any exception leaves a response with HasError true and no result.
            return Response.AsJson(response);
        }
    }
}
