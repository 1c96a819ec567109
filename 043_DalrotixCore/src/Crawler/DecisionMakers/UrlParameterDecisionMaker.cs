/*
 * Decides whether the crawler follows a URL based on its query string. Every URL is followed when
 * parameter crawling is on or it has no query. Otherwise the constructor builds a whitelist of
 * parameter names from the configuration once, and a URL passes only if one of its query keys is
 * listed.
 */
using System.Web;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Crawler.DecisionMakers;

public class UrlParameterDecisionMaker
{
    private readonly IWebsiteAuditorConfiguration _configuration;
    private readonly HashSet<string> _parametersLookup;

    public UrlParameterDecisionMaker(IWebsiteAuditorConfiguration configuration)
    {
        _configuration = configuration;
        _parametersLookup = new HashSet<string>(StringComparer.Ordinal);
        InitParameters();
    }

    private void InitParameters()
    {
        if (!_configuration.ShouldCrawlParameters && _configuration.IncludedParameters.IsNotNullOrEmpty())
        {
            // Splitting on each newline character drops empty entries, so both CRLF and LF lists
            // work; Trim below removes any leftover carriage return.
            var parameters = _configuration.IncludedParameters.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !l.IsNullOrWhiteSpace())
                .ToArray();

            if (parameters.Length > 0)
            {
                // if NOT crawl parameters, but parameters ARE specified, create lookup with included params
                for (int i = 0; i < parameters.Length; i++)
                {
                    // " UTM_Source= " becomes "utm_source"; this lowercasing pairs with the
                    // lowercased query below.
                    var parameter = parameters[i].Replace("=", string.Empty).Trim().ToLower();
                    if (!_parametersLookup.Contains(parameter))
                    {
                        _parametersLookup.Add(parameter);
                    }
                }
            }
        }
    }

    public bool ShouldCrawlParameterisedUri(Uri uri)
    {
        if (_configuration.ShouldCrawlParameters || uri.Query.IsNullOrEmpty())
        {
            return true;
        }

        // With no whitelist entries, every URL that has a query is rejected.
        if (_parametersLookup.Count == 0)
        {
            return false;
        }

        var querystring = uri.Query;
        // Substring drops the leading '?'; "?Page=2&utm=x" yields keys "page" and "utm".
        var queryCollection = HttpUtility.ParseQueryString(querystring.Substring(1, querystring.Length - 1).ToLower());
        for(var i = 0; i < queryCollection.Keys.Count; i++) {
            var key = queryCollection.Keys[i];
            if(_parametersLookup.Contains(key)) {
                return true;
            }
        }

        return false;
    }
}
