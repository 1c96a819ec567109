using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using Serilog;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability.Commands;
using Dalrotix.Robotstxt;
using Dalrotix.Common;
using Dalrotix.Common.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Robots;

/// <summary>
/// Checks internal URLs against the robots.txt of their own host. The root host's file is seeded at
/// construction, and each subdomain's file is fetched on first use, at most one fetch in flight per
/// host.
/// </summary>
public class SchedulerRobotsDotText : IDisposable
{
    internal const string NullUriEntryTemplate = "Robots.txt check received a null URI entry for {RootUrl} from {UriSource}";

    internal const string CheckFailedTemplate = "Error checking robots.txt file for {Url}";


    /// <summary>
    /// The result of one subdomain robots.txt fetch: the file (if any) and whether the fetch timed out.
    /// </summary>
    private readonly record struct SubdomainFetch(IRobotsDotText? RobotsDotText, bool TimedOut);


    // Per-host single-flight for the subdomain robots.txt fetch, so concurrent checks for the
    // same host share one fetch and two hosts never block each other. A fetch that timed out
    // is dropped again, so a later URL on that host retries it.
    private readonly ConcurrentDictionary<string, Lazy<SubdomainFetch>> _subdomainFetches
        = new ConcurrentDictionary<string, Lazy<SubdomainFetch>>(StringComparer.Ordinal);

    public ConcurrentDictionary<string, IRobotsDotText>? SubdomainRobots { get; private set; }

    private volatile bool _isDisposed;
    private readonly ILogger _logger;
    private readonly SchedulerRobotsDotTextOptions _options;
    private readonly IWebsiteAuditorConfiguration _configuration;
    private readonly UriCache _uriCache;
    private readonly IRobotsDotTextFinder _robotsDotTextFinder;
    private readonly string _configuredAgent;

    /// <summary>
    /// Public API: Main constructor
    /// </summary>
    public SchedulerRobotsDotText(ILogger logger, SchedulerRobotsDotTextOptions options)
        : this(logger, options, new RobotsDotTextFinder(null)) { }

    /// <summary>
    /// Internal API: Main constructor (testing)
    /// </summary>
    internal SchedulerRobotsDotText(
        ILogger logger,
        SchedulerRobotsDotTextOptions options,
        IRobotsDotTextFinder robotsDotTextFinder
    )
    {
        _robotsDotTextFinder = robotsDotTextFinder ?? throw new ArgumentNullException(nameof(robotsDotTextFinder));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _uriCache = _options.UriCache ?? throw new ArgumentNullException(nameof(_options.UriCache));
        _configuration = _options.WebsiteAuditorConfiguration
                         ?? throw new ArgumentNullException(nameof(_options.WebsiteAuditorConfiguration));
        _configuredAgent = _options.SpiderUserAgent;

        SubdomainRobots = new ConcurrentDictionary<string, IRobotsDotText>(StringComparer.Ordinal);
        // The root host is seeded up front, so its URLs never trigger a fetch. A null
        // RobotsDotText option is stored as is and later treated as having no rules.
        SubdomainRobots.TryAdd(_options.RootUri.Host, _options.RobotsDotText);
    }

    /// <summary>
    /// Check URL string
    /// </summary>
    public bool IsAllowed(string url, UriSource uriSource, out string? disallowedRuleUsed)
    {
        // When the source is exempt from robots checks, the URL is allowed before any parsing.
        if (!RobotsDotTextHelper.ShouldCheckRobotsTxt(_configuration, uriSource))
        {
            disallowedRuleUsed = null;
            return true;
        }

        var (parsed, uriEntry) = _uriCache.TryParse(_options.RootUri, url);
        if (!parsed)
        {
            disallowedRuleUsed = null;
            // An unparseable URL is the only case refused here without any rule name.
            return false;
        }

        return IsAllowed(uriEntry, uriSource, out disallowedRuleUsed);
    }

    /// <summary>
    /// Check UriEntry
    /// </summary>
    public bool IsAllowed(UriEntry? uriEntry, UriSource uriSource, out string? disallowedRuleUsed)
    {
        // The property is read once into a local, because Dispose can null it between the check
        // and its use.
        var subdomainRobots = SubdomainRobots;
        if (_isDisposed || subdomainRobots == null)
        {
            disallowedRuleUsed = null;
            return true;
        }

        try
        {
            if (uriEntry == null)
            {
                if (_options.RepeatedEvents.ShouldLog(_logger, NullUriEntryTemplate))
                {
                    _logger.Warning(NullUriEntryTemplate, _options.RootUri, uriSource);
                }
                disallowedRuleUsed = null;
                return true;
            }

            if (!uriEntry.IsInternal || !RobotsDotTextHelper.ShouldCheckRobotsTxt(_configuration, uriSource))
            {
                disallowedRuleUsed = null;
                return true;
            }

            // A subdomain only fetches while its host has no entry. After a failed or empty fetch
            // nothing is stored, so later calls still go through the single-flight entry that
            // holds the earlier result.
            var robots = uriEntry.IsSubdomain && !subdomainRobots.ContainsKey(uriEntry.Uri.Host)
                ? FetchSubdomainRobotsDotText(uriEntry.Uri, subdomainRobots)
                : GetHostRobotsDotText(uriEntry.Uri, subdomainRobots);

            var agentRules = robots?.ForAgent(_configuredAgent, _logger);

            // null means no rules resolve for the configured agent on this host, so everything is allowed.
            if (agentRules == null)
            {
                disallowedRuleUsed = null;
                return true;
            }

            // Rules are matched against the escaped path and query, not the whole URL.
            return agentRules.AllowedPath(RobotsDotText.EscapedPathAndQuery(uriEntry.Uri), out disallowedRuleUsed);
        }
        catch (Exception ex)
        {
            if (_options.RepeatedEvents.ShouldLog(_logger, CheckFailedTemplate, ex))
            {
                _logger.Warning(ex, CheckFailedTemplate, uriEntry?.OriginalUrl);
            }
        }

        // Any failure during the check allows the URL, so a robots error never blocks crawling.
        disallowedRuleUsed = null;
        return true;
    }

    private IRobotsDotText? FetchSubdomainRobotsDotText(Uri uri, ConcurrentDictionary<string, IRobotsDotText> subdomainRobots)
    {
        // The static lambda takes its state as a tuple and so captures nothing per call.
        // ExecutionAndPublication makes concurrent callers for one host wait on a single fetch.
        var lazyFetch = _subdomainFetches.GetOrAdd(uri.Host,
            static (_, state) => new Lazy<SubdomainFetch>(
                () => state.Self.FindSubdomainRobotsDotText(state.Uri, state.SubdomainRobots),
                LazyThreadSafetyMode.ExecutionAndPublication),
            (Self: this, Uri: uri, SubdomainRobots: subdomainRobots));
        var fetch = lazyFetch.Value;

        if (fetch.TimedOut)
        {
            // Removal is by key and value, so it only drops this exact Lazy and never a newer
            // retry already added by another thread.
            _subdomainFetches.TryRemove(new KeyValuePair<string, Lazy<SubdomainFetch>>(uri.Host, lazyFetch));
        }

        return fetch.RobotsDotText;
    }

    /// <summary>
    /// Uncached, unsynchronised FETCH-AND-SET. Called by <see cref="FetchSubdomainRobotsDotText"/>
    /// under the per-host single-flight; not safe to call concurrently for the same host on its own.
    /// </summary>
    private SubdomainFetch FindSubdomainRobotsDotText(Uri uri, ConcurrentDictionary<string, IRobotsDotText> subdomainRobots)
    {
        IRobotsDotText? robots;
        bool timedOut;

        try
        {
            robots = _robotsDotTextFinder.Find(uri, _configuration, out timedOut);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error fetching robots.txt for internal subdomain {Host}", uri.Host);
            // A thrown timeout is flagged as TimedOut as well, so it gets the same retry as a
            // reported timeout.
            return new SubdomainFetch(RobotsDotText: null, TimedOut: RobotsDotTextFinder.IsTimeout(exception));
        }

        if (robots == null)
        {
            // A fetch that found nothing is not stored in subdomainRobots, so SitemapsFor and Save
            // skip this host.
            return new SubdomainFetch(RobotsDotText: null, TimedOut: timedOut);
        }

        // GetOrAdd: a fetch that lost the race never overwrites the stored robots.txt.
        return new SubdomainFetch(RobotsDotText: subdomainRobots.GetOrAdd(uri.Host, robots), TimedOut: false);
    }

    private static IRobotsDotText? GetHostRobotsDotText(Uri uri, ConcurrentDictionary<string, IRobotsDotText> subdomainRobots)
        => subdomainRobots.TryGetValue(uri.Host, out var robotsDotText) ? robotsDotText : null;


    /// <summary>
    /// Gets the Sitemap directives found in the robots.txt served by a given host, or null if no
    /// robots.txt content was stored for that host or it is a virtual fallback instance.
    /// </summary>
    public IReadOnlyList<string>? SitemapsFor(string host)
    {
        // One read of the property, as Dispose() nulls it.
        var subdomainRobots = SubdomainRobots;

        // Virtual instances and entries without content report no sitemaps, so that only files
        // actually served are listed.
        if (subdomainRobots == null || !subdomainRobots.TryGetValue(host, out var entry)
            || (entry?.Content is null || entry is RobotsDotText { IsVirtual: true }))
        {
            return null;
        }

        return entry.Sitemaps;
    }

    /// <summary>
    /// Replaces the stored robots.txt records with the main site plus every observed subdomain
    /// robots.txt in the crawl database.
    /// </summary>
    internal void Save(IProcessDatabaseSession processDatabaseSession, long websiteAuditCrawlId)
    {
        if (_isDisposed || processDatabaseSession == null || SubdomainRobots == null || SubdomainRobots.Count == 0)
        {
            return;
        }

        // Existing rows are deleted before the insert, so a repeated Save replaces the records
        // instead of duplicating them. The delete still runs when no row is inserted afterwards.
        processDatabaseSession.ExecuteCommand(new DeleteRobotsTxtCommand());

        var robotsTxts = new List<Dalrotix.Core.WebsiteAuditor.Indexability.RobotsTxt>();
        foreach (var host in SubdomainRobots.Keys)
        {
            // TryGetValue is checked again because a key from the snapshot can be gone by the time
            // of the lookup.
            if (SubdomainRobots.TryGetValue(host, out var robotsDotText) && robotsDotText != null)
            {
                var robotsTxt = new Dalrotix.Core.WebsiteAuditor.Indexability.RobotsTxt { Host = host, WebsiteAuditCrawlId = websiteAuditCrawlId };
                robotsTxt.Text = robotsDotText.Content;
                robotsTxts.Add(robotsTxt);
            }
        }

        if (robotsTxts.Count > 0)
        {
            _logger.Information("Inserting {Count} robots.txt records", robotsTxts.Count);
            processDatabaseSession.ExecuteCommand(new InsertRobotsTxtCommand(robotsTxts));
        }
    }

    public void Dispose()
    {
        // The robots per-host cache must not outlive its crawl.
        // _isDisposed is a volatile write, and readers check it before touching SubdomainRobots.
        if (!_isDisposed && SubdomainRobots != null)
        {
            // The flag is set before clearing, so concurrent IsAllowed calls see the disposal and
            // allow by default instead of reading a half-cleared map.
            _isDisposed = true;
            SubdomainRobots.Clear();
            SubdomainRobots = null;
            _subdomainFetches.Clear();
        }
    }
}
