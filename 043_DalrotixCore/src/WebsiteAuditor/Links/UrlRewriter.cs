/*
 * Normalises URIs according to the auditor configuration by lowercasing them, dropping the whole
 * query, or removing listed query parameters. The parameter list is read once in the constructor.
 * Rewrite then returns the resulting Uri with a flag that is false when the input came back
 * unchanged.
 */
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using System.Web;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public class UrlRewriter
{
    private readonly IWebsiteAuditorConfiguration _configuration;
    public bool Active { get; set; }

    /// <summary>
    /// Matching is ordinal, so parameter names are case-sensitive.
    /// </summary>
    private readonly HashSet<string> _parameters = new(StringComparer.Ordinal);

    public UrlRewriter(IWebsiteAuditorConfiguration configuration)
    {
        _configuration = configuration;
        // True when any rewrite option is set; when it is false, Rewrite returns its input
        // untouched.
        Active = _configuration.LowerCaseUris || _configuration.RemoveAllParameters ||
                 _configuration.ParametersToRemove.IsNotNullOrEmpty();
        InitParameters();
    }

    private void InitParameters()
    {
        if (!_configuration.ParametersToRemove.IsNotNullOrEmpty())
            return;

        // Each line of ParametersToRemove names one parameter. Blank lines are dropped, but spaces
        // around a name are kept as part of it.
        var parameters = _configuration.ParametersToRemove.Split(Environment.NewLine.ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.IsNullOrWhiteSpace() == false)
            .ToArray();
        if (parameters.Length == 0)
            return;

        foreach (var parameter in parameters)
            _parameters.Add(parameter);
    }

    public (Uri, bool) Rewrite(Uri uri)
    {
        if (!Active)
            return (uri, false);

        // if there was no query - then we have done all we can..
        if (uri.Query.IsNotNullOrEmpty())
        {
            // rewrite parameters
            if (_configuration.RemoveAllParameters)
            {
                var position = uri.OriginalString.IndexOf('?');
                return _configuration.LowerCaseUris
                    ? (UriHelper.TryCreate(uri.OriginalString.ToLower().AsSpan()[..position].ToString()), true)
                    : (UriHelper.TryCreate(uri.OriginalString.AsSpan()[..position].ToString()), true);
            }

            if (_parameters.Count > 0)
            {
                var sb = ObjectPools.StringBuilderPool.Get();
                try
                {
                    // ParseQueryString decodes names and values, so each part that is kept is
                    // re-escaped below before being joined with '&'.
                    var parameters = HttpUtility.ParseQueryString(uri.Query);
                    var builder = new UriBuilder(uri);
                    // Ports 80 and 443 become -1, which tells UriBuilder to use the scheme's
                    // default port.
                    builder.Port = uri.Port == 80 || uri.Port == 443 ? -1 : uri.Port;

                    if (_configuration.LowerCaseUris)
                        builder.Path = uri.AbsolutePath.ToLower();

                    foreach (string parameter in parameters.AllKeys)
                    {
                        if (_parameters.Contains(parameter))
                            continue;

                        foreach (var value in parameters.GetValues(parameter) ?? Array.Empty<string>())
                        {
                            // A key without a value is parsed under a null key and is written back without '='.
                            if (parameter != null)
                            {
                                // Names also escape '=', so a name like a=b is written as a%3Db
                                // and is not read back as name a with value b.
                                sb.Append(EscapeQueryPart(parameter).Replace("=", "%3D", StringComparison.Ordinal));
                                sb.Append('=');
                            }
                            // Characters that would split or change the rebuilt query are written
                            // back encoded; others stay as parsed.
                            sb.Append(EscapeQueryPart(value));
                            sb.Append('&');
                        }
                    }

                    // The trailing '&' is removed; if every parameter was removed, the query ends
                    // up empty.
                    sb.TrimAmpersand();
                    builder.Query = _configuration.LowerCaseUris
                        ? sb.ToLower().ToString()
                        : sb.ToString();
                    return (builder.Uri, true);
                }
                catch
                {
                }
                finally
                {
                    // This runs after the result string has been taken, returning the pooled
                    // builder on every path.
                    sb.Return();
                }
            }
        }

        // Reached when there is no query, when no parameter list is configured, or when the
        // rebuild threw. The whole URI is then lowercased and returned with true, or returned
        // unchanged with false.
        return _configuration.LowerCaseUris
            ? (UriHelper.TryCreate(uri.OriginalString.ToLowerInvariant()), true)
            : (uri, false);
    }

    /// <summary>
    /// Example: the value a&amp;b+c becomes a%26b%2Bc. '%' is escaped first so that the escapes
    /// added after it are not escaped again.
    /// </summary>
    private static string EscapeQueryPart(string text) =>
        text.Replace("%", "%25", StringComparison.Ordinal).Replace("&", "%26", StringComparison.Ordinal)
            .Replace("+", "%2B", StringComparison.Ordinal).Replace("#", "%23", StringComparison.Ordinal);
}
