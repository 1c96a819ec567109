/*
 * Derives one error classification for a website audit crawl from its hint statistics and the
 * stored root URL resource, and flags whether the start URL redirected to a storefront password
 * page. FindProblems is the entry point: it can first clear earlier results, then runs the crawler
 * checks before the password-gate check, because the latter only runs while ErrorType is still
 * None. All results are written into the shared WebsiteAuditCrawl given to the constructor, and
 * both checks read the root resource through the process database session.
 */
using System.Net;
using Serilog;
using Dalrotix.Core.Crawler.Shopify;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditProblemFinder
{
    private readonly IProcessDatabaseSession _processDatabaseSession;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    private readonly ILogger _logger;

    public WebsiteAuditProblemFinder(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
    {
        _processDatabaseSession = processDatabaseSession;
        _websiteAuditCrawl = websiteAuditCrawl;
        // If ForContext yields null, the plain logger is kept so later Warning calls still have a
        // logger.
        _logger = logger.ForContext(GetType()) ?? logger;
    }

    /// <summary>
    /// Clears the error fields and the password-gate flag; the flag needs clearing here because
    /// PasswordGateProblems does not run when HintStatistics is null or an error is already set, so
    /// a value from an earlier crawl would otherwise survive.
    /// </summary>
    public void ResetProblems()
    {
        _websiteAuditCrawl.Error = null;
        _websiteAuditCrawl.ErrorType = WebsiteAuditError.None;

        // Restore transient state derived from the start URL redirect in case this is a re-crawl
        if (_websiteAuditCrawl.PreAuditResults != null)
        {
            _websiteAuditCrawl.PreAuditResults.StorefrontPasswordGate = false;
        }
    }

    /// <summary>
    /// Without resetProblems, an ErrorType left from an earlier run stays in place and makes
    /// PasswordGateProblems skip; the crawler checks may overwrite it but never set it back to
    /// None.
    /// </summary>
    public void FindProblems(bool resetProblems = false)
    {
        if (resetProblems)
        {
            ResetProblems();
        }

        // CrawlerProblems reads HintStatistics without its own null check, so this guard is its
        // precondition.
        if (_websiteAuditCrawl.HintStatistics != null)
        {
            CrawlerProblems();
            PasswordGateProblems();
            GoogleAnalyticsProblems();
        }

        // One warning covers whichever check set the error, including an error kept from before
        // when no reset was requested.
        if (_websiteAuditCrawl.ErrorType != WebsiteAuditError.None)
        {
            _logger.Warning("Audit Failed: {ErrorMessage}", _websiteAuditCrawl.Error);
        }
    }

    private void GoogleAnalyticsProblems()
    {
        switch (_websiteAuditCrawl.ErrorType)
        {
            case WebsiteAuditError.None:
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Runs only after CrawlerProblems has found nothing, and assigns the flag true or false on
    /// every run that gets past this guard.
    /// </summary>
    private void PasswordGateProblems()
    {
        if (_websiteAuditCrawl.PreAuditResults == null || _websiteAuditCrawl.ErrorType != WebsiteAuditError.None)
        {
            return;
        }

        var rootResource = _processDatabaseSession.Query(new GetRootUrlResourceQuery());
        // The final redirect target is preferred over the first redirect; with no root resource
        // the value passed on is null.
        var redirectUrl = rootResource?.FinalRedirectUrl ?? rootResource?.RedirectUrl;

        _websiteAuditCrawl.PreAuditResults.StorefrontPasswordGate = ShopifyCrawlDefaults.IsPasswordGateRedirect(redirectUrl);
        if (_websiteAuditCrawl.PreAuditResults.StorefrontPasswordGate)
        {
            _logger.Warning("The start URL redirected to a storefront password page: {RedirectUrl}", redirectUrl);
        }
    }

    /// <summary>
    /// Classifies a crawl by its internal URL count: none crawled is fatal, exactly one crawled is
    /// checked for why the crawl stopped at the start URL, and more than one leaves the crawl
    /// without an error. Each branch that sets an error returns at once, so only the first match is
    /// kept.
    /// </summary>
    private void CrawlerProblems()
    {
        if (_websiteAuditCrawl.HintStatistics.InternalUrls == 0)
        {
            _websiteAuditCrawl.Error = "Start URL was not crawled.";
            _websiteAuditCrawl.ErrorType = WebsiteAuditError.Fatal;
            return;
        }

        // The counters are tested in a fixed order, so precedence follows it: with InternalUrls 1,
        // InternalForbiddenUrls 1 and InternalNotFoundUrls 1, the result is Forbidden and the
        // NotFound test is never reached.
        if (_websiteAuditCrawl.HintStatistics.InternalUrls == 1)
        {
            if (_websiteAuditCrawl.HintStatistics.InternalForbiddenUrls == 1)
            {
                _websiteAuditCrawl.Error = "The server returned a 403/Forbidden HTTP status code for the start URL. ";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.Forbidden;
                return;
            }

            if (_websiteAuditCrawl.HintStatistics.InternalTimedOutUrls == 1)
            {
                _websiteAuditCrawl.Error = "The start URL request timed out. The server did not response within a 20 seconds of the initial request.";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.Timeout;
                return;
            }

            if (_websiteAuditCrawl.HintStatistics.InternalDisallowedUrls == 1)
            {
                _websiteAuditCrawl.Error = "The start URL is blocked by the robots.txt file and could not be crawled.";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.Disallowed;
                return;
            }

            if (_websiteAuditCrawl.HintStatistics.NonIndexableHtmlUrls == 1)
            {
                _websiteAuditCrawl.Error = "The start URL is blocked by a noindex robots directive.";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.NotIndexable;
                return;
            }

            if (_websiteAuditCrawl.HintStatistics.InternalErrorUrls == 1)
            {
                _websiteAuditCrawl.Error = "The server returned a 5XX/InternalServerError HTTP status code for the start URL. ";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.ServerError;
                return;
            }

            if (_websiteAuditCrawl.HintStatistics.InternalNotFoundUrls == 1)
            {
                _websiteAuditCrawl.Error = "The server returned a 4XX/NotFound HTTP status code for the start URL. ";
                _websiteAuditCrawl.ErrorType = WebsiteAuditError.NotFound;
                return;
            }

            // Reached only when none of the counters matched; the root resource's raw HTTP status
            // is cast to HttpStatusCode, and a missing resource or status leaves ErrorType
            // unchanged.
            var urlResource = _processDatabaseSession.Query(new GetRootUrlResourceQuery());
            var httpResponse = urlResource?.HttpStatus;
            if (httpResponse != null)
            {
                var statusCode = (HttpStatusCode)httpResponse;
                // Only BadRequest (400) and Unauthorized (401) set an error here; every status in
                // the long case list, and any status not listed at all such as 200, breaks out
                // without changing the crawl.
                switch (statusCode)
                {
                    case HttpStatusCode.PaymentRequired:
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.MethodNotAllowed:
                    case HttpStatusCode.NotAcceptable:
                    case HttpStatusCode.ProxyAuthenticationRequired:
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.Conflict:
                    case HttpStatusCode.Gone:
                    case HttpStatusCode.LengthRequired:
                    case HttpStatusCode.PreconditionFailed:
                    case HttpStatusCode.RequestEntityTooLarge:
                    case HttpStatusCode.RequestUriTooLong:
                    case HttpStatusCode.UnsupportedMediaType:
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                    case HttpStatusCode.ExpectationFailed:
                    case (HttpStatusCode)418:
                    case (HttpStatusCode)419:
                    case (HttpStatusCode)420:
                    case HttpStatusCode.MisdirectedRequest:
                    case HttpStatusCode.UnprocessableEntity:
                    case HttpStatusCode.Locked:
                    case HttpStatusCode.FailedDependency:
                    case (HttpStatusCode)425:
                    case HttpStatusCode.UpgradeRequired:
                    case (HttpStatusCode)427:
                    case HttpStatusCode.PreconditionRequired:
                    case HttpStatusCode.TooManyRequests:
                    case (HttpStatusCode)430:
                    case HttpStatusCode.RequestHeaderFieldsTooLarge:
                    case HttpStatusCode.UnavailableForLegalReasons:
                    case HttpStatusCode.NotImplemented:
                    case HttpStatusCode.BadGateway:
                    case HttpStatusCode.ServiceUnavailable:
                    case HttpStatusCode.GatewayTimeout:
                    case HttpStatusCode.HttpVersionNotSupported:
                    case HttpStatusCode.VariantAlsoNegotiates:
                    case HttpStatusCode.InsufficientStorage:
                    case HttpStatusCode.LoopDetected:
                    case (HttpStatusCode)509:
                    case HttpStatusCode.NotExtended:
                    case HttpStatusCode.NetworkAuthenticationRequired:
                        break;

                    case HttpStatusCode.BadRequest:
                        _websiteAuditCrawl.Error = "The server rejected the start URL and returned a BadRequest HTTP status code. ";
                        _websiteAuditCrawl.ErrorType = WebsiteAuditError.BadRequest;
                        break;

                    case HttpStatusCode.Unauthorized:
                        _websiteAuditCrawl.Error = "The returned an the start URL and returned a BadRequest HTTP status code. ";
                        _websiteAuditCrawl.ErrorType = WebsiteAuditError.Unauthorized;
                        break;
                }
            }
        }
    }
}
