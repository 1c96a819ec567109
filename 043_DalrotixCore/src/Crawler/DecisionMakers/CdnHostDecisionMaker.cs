/*
 * Decides whether a URI counts as a CDN host: it does when its host matches the root URI's host or
 * any configured host, both compared case-insensitively, and a null URI never does.
 */
using Serilog;

namespace Dalrotix.Core.Crawler.DecisionMakers;
public class CdnHostDecisionMaker
{
    private readonly Uri _rootUri;
    private readonly HashSet<string> _allowedHosts;
    private readonly bool _hasAllowedHosts;

    public CdnHostDecisionMaker(ILogger logger, Uri rootUri, IReadOnlyCollection<string> allowedHosts)
    {
        _rootUri = rootUri;
        _allowedHosts = new HashSet<string>(allowedHosts, StringComparer.OrdinalIgnoreCase);
        _hasAllowedHosts = _allowedHosts.Count > 0;
    }

    public bool IsCdn(Uri? uri)
    {
        if (uri is null)
        {
            return false;
        }

        // A URI on the root URI's own host returns true here, before the configured set is
        // consulted and even when that set is empty.
        if (_rootUri != null && string.Equals(_rootUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!_hasAllowedHosts)
        {
            return false;
        }

        return _allowedHosts.Contains(uri.Host);
    }
}
