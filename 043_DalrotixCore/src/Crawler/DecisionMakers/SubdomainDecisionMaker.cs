/*
 * Classifies hosts relative to the configured site root and decides which subdomains the crawler
 * treats as internal. The constructor parses the inclusion list first and the exclusion list
 * second; that order matters because exclusion parsing drops any host that is already included.
 * Every entry is normalised by BuildUri to a scheme-and-authority URI. Hosts go into
 * case-insensitive immutable sets, and the HasSubdomainsRules, HasIncludedSubdomains and
 * HasExcludedSubdomains flags are derived from those sets. At crawl time,
 * ApplySubdomainDetailsToUriEntry stamps IsSubdomain and IsInternal onto entries. It remembers
 * discovered subdomain hosts in a concurrent bag that persists for the instance's lifetime.
 * Scheduling and internal treatment happen only in TreatAsInternal mode and go through the rule
 * evaluation in TriggersAnAllowedRule.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;

namespace Dalrotix.Core.Crawler.DecisionMakers;

public class SubdomainDecisionMaker
{
    /// <summary>
    /// These templates also serve as keys for RepeatedEventLog.ShouldLog, which decides whether a
    /// repeat of the same failure is logged again.
    /// </summary>
    internal const string CheckRulesFailedTemplate = "Website Audit: Error checking subdomain rules for {Url}.";
    internal const string ApplyDetailsFailedTemplate = "Website Audit: Error applying UriEntry subdomain details to {Url}.";
    internal const string IsSubdomainFailedTemplate = "Website Audit: Error checking if {Url} is a subdomain";
    internal const string BuildHostFailedTemplate = "Website Audit: Error build host from {Url}";

    private readonly RepeatedEventLog _repeatedEvents;
    private readonly Uri _rootUri;
    private readonly string _rootUriHostComparer;
    private readonly ILogger _logger;
    private readonly IWebsiteAuditorConfiguration _configuration;
    /// <summary>
    /// These stay null when the matching configuration list is empty. IsIncludedSubdomain and
    /// IsExcludedSubdomain guard against that.
    /// </summary>
    private IReadOnlyCollection<Uri> _subdomainUrisToInclude;
    private ImmutableHashSet<string> _subdomainHostsToInclude;
    private IReadOnlyCollection<Uri> _subdomainUrisToExclude;
    private ImmutableHashSet<string> _subdomainHostsToExclude;

    public IReadOnlyCollection<Uri> SubdomainUrisToInclude => _subdomainUrisToInclude;
    public IReadOnlyCollection<Uri> SubdomainUrisToExclude => _subdomainUrisToExclude;
    public SubdomainConfiguration SubdomainConfiguration => _configuration.SubdomainConfiguration;
    public bool HasSubdomainsRules { get; private set; }
    public bool HasIncludedSubdomains { get; private set; }
    public bool HasExcludedSubdomains { get; private set; }

    /// <summary>
    /// Hosts are added here when IsSubDomain first confirms them. The Contains check in
    /// ApplySubdomainDetailsToUriEntry is a linear, case-insensitive scan. Concurrent callers can
    /// add the same host twice, which does not change any lookup result.
    /// </summary>
    private readonly ConcurrentBag<string> _crawledSubdomains = new();

    public SubdomainDecisionMaker(ILogger logger, IWebsiteAuditorConfiguration configuration, RepeatedEventLog repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(configuration);

        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        _logger = logger.ForContext(GetType());
        _configuration = configuration;
        _rootUri = _configuration.Uri.ToRootUri();              // https://www.website.com/
        _rootUriHostComparer = "." + _rootUri.Host;  // .website.com

        // Inclusions must be built first because SplitAndBuildExclusions calls IsIncludedSubdomain
        // to skip hosts that appear in both lists.
        SplitAndBuildInclusions();
        SplitAndBuildExclusions();

        LogSetup();
    }

    private static void LogSetup()
    {
    }

    public bool CanSchedule(Uri uri)
    {
        SubdomainConfiguration configuration = _configuration.SubdomainConfiguration;
        // Only the internal-subdomain mode schedules via rules. Status-checked and excluded
        // subdomains never schedule here.
        if (configuration != SubdomainConfiguration.TreatAsInternal)
        {
            return false;
        }

        return TriggersAnAllowedRule(uri);
    }

    private bool ShouldTreatAsInternal(Uri uri)
    {
        if (SubdomainConfiguration != SubdomainConfiguration.TreatAsInternal)
        {
            return false;
        }

        return TriggersAnAllowedRule(uri);
    }

    /// <summary>
    /// Rule outcomes in order: with no rules, accept; an included host, accept; an excluded host,
    /// reject; only exclusions configured and the host is not excluded, accept. Anything else,
    /// including a host not on a configured inclusion list or an exception, falls through to false.
    /// </summary>
    private bool TriggersAnAllowedRule(Uri uri)
    {
        try
        {
            // If no allowed rules, then we can auto-accept this subdomain
            if (!HasSubdomainsRules)
            {
                return true;
            }

            // We have an inclusion that trigger should disregard exclusions
            if (HasIncludedSubdomains && IsIncludedSubdomain(uri))
            {
                return true;
            }

            // This trigger the exclusion
            if (HasExcludedSubdomains && IsExcludedSubdomain(uri))
            {
                return false;
            }

            // We have exclusions, but the URI don't trigger it, thus we can auto-accept it
            if (HasExcludedSubdomains && !HasIncludedSubdomains)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, CheckRulesFailedTemplate, ex))
            {
                _logger.Warning(ex, CheckRulesFailedTemplate, uri.AbsoluteUri);
            }
        }

        return false;
    }

    public bool IsIncludedSubdomain(Uri uri)
    {
        // The match is on the whole host, ignoring case. Including "uk.website.com" does not
        // include "a.uk.website.com".
        return _subdomainHostsToInclude is { } && _subdomainHostsToInclude.Contains(uri.Host);
    }

    public bool IsExcludedSubdomain(Uri uri)
    {
        return _subdomainHostsToExclude is { } && _subdomainHostsToExclude.Contains(uri.Host);
    }

    public bool IsInternalSubdomain(Uri uri)
    {
        // IP-address hosts are never treated as subdomains.
        if (uri == null || uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            return false;
        }

        return SubdomainConfiguration == SubdomainConfiguration.TreatAsInternal
               && IsSubDomain(uri) && ShouldTreatAsInternal(uri);
    }

    /// <summary>
    /// Fills in IsSubdomain and, in TreatAsInternal mode, IsInternal. In other modes IsInternal is
    /// left as it was. Errors are logged with throttling and do not propagate.
    /// </summary>
    public void ApplySubdomainDetailsToUriEntry(UriEntry uriEntry, Uri baseUri)
    {
        try
        {
            if (uriEntry == null || baseUri == null) { return; }

            //if the host and root URI already match flag it as internal in case there are short timing issues
            if (string.Equals(uriEntry.Uri.Host, baseUri.Host, StringComparison.Ordinal))
            {
                uriEntry.IsInternal = true;
                return;
            }

            // Look up in existing list of known subdomains first as this is quick
            uriEntry.IsSubdomain = _crawledSubdomains.Contains(uriEntry.Uri.Host, StringComparer.InvariantCultureIgnoreCase);

            if (uriEntry.IsSubdomain == false)
            {
                uriEntry.IsSubdomain = IsSubDomain(uriEntry.Uri);
                if (uriEntry.IsSubdomain)
                {
                    _crawledSubdomains.Add(uriEntry.Uri.Host);
                }
            }

            if (uriEntry.IsSubdomain && _configuration.SubdomainConfiguration == SubdomainConfiguration.TreatAsInternal)
            {
                uriEntry.IsInternal = ShouldTreatAsInternal(uriEntry.Uri);
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, ApplyDetailsFailedTemplate, ex))
            {
                _logger.Warning(ex, ApplyDetailsFailedTemplate, uriEntry.Uri.AbsoluteUri);
            }
        }
    }

    /// <summary>
    /// The exact root host counts as a match. When a Tld is configured, hosts that do not end with
    /// it are rejected. Otherwise any host ending in "." plus the root host qualifies. For example,
    /// with root "website.com" and Tld ".com", "uk.website.com" is true and "website.net" is false.
    /// </summary>
    private bool IsSubDomain(Uri uriToCheck)
    {
        try
        {
            if (uriToCheck == null)
            {
                return false;
            }

            //if the host and root URI already match it is not a subdomain but matches
            if (string.Equals(_rootUri.Host, uriToCheck.Host, StringComparison.Ordinal))
            {
                return true;
            }

            // This is a simple check for TLDs - for example .com .com.au .net .net.au
            if (_configuration.Tld.IsNotNullOrEmpty() && !uriToCheck.Host.EndsWith(_configuration.Tld, StringComparison.Ordinal))
            {
                return false;
            }

            // Require a '.' before the root host so that an unrelated domain sharing the same ending
            // is not counted as a subdomain
            if (uriToCheck.Host.EndsWith(_rootUriHostComparer, StringComparison.Ordinal))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, IsSubdomainFailedTemplate, ex))
            {
                _logger.Warning(ex, IsSubdomainFailedTemplate, uriToCheck.AbsoluteUri);
            }
        }

        return false;
    }

    /// <summary>
    /// Splits on CR or LF, so blank lines disappear. Entries that fail to parse are logged and
    /// skipped. When several entries share a host, only the first one's URI is kept.
    /// </summary>
    private void SplitAndBuildInclusions()
    {
        if (string.IsNullOrEmpty(_configuration.InternalSubdomainInclusions))
        {
            return;
        }

        string[] values = _configuration.InternalSubdomainInclusions.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0)
        {
            return;
        }

        HashSet<string> hosts = new(StringComparer.InvariantCultureIgnoreCase);
        List<Uri> uris = new();

        foreach (string value in values)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            try
            {
                Uri uri = BuildUri(value);
                if (uri == null)
                {
                    continue;
                }

                if (hosts.Add(uri.Host))
                {
                    uris.Add(uri);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error extracting host from list entry {Url} for {Operation}", value, "SubdomainInclusions");
            }
        }

        _subdomainHostsToInclude = hosts.ToImmutableHashSet(StringComparer.InvariantCultureIgnoreCase);
        _subdomainUrisToInclude = uris.AsReadOnly();
        HasSubdomainsRules = HasAnyInclusionOrExclusionRules();
        HasIncludedSubdomains = _subdomainUrisToInclude != null && _subdomainUrisToInclude.Count > 0;
    }

    /// <summary>
    /// A host that is also in the inclusion list is left out here, so inclusion wins when a host
    /// appears in both lists.
    /// </summary>
    private void SplitAndBuildExclusions()
    {
        if (string.IsNullOrEmpty(_configuration.InternalSubdomainExclusions))
        {
            return;
        }

        string[] values = _configuration.InternalSubdomainExclusions.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (values.Length == 0)
        {
            return;
        }

        HashSet<string> hosts = new(StringComparer.InvariantCultureIgnoreCase);
        List<Uri> uris = new();

        foreach (string value in values)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            try
            {
                Uri uri = BuildUri(value);
                if (uri == null || IsIncludedSubdomain(uri))
                {
                    continue;
                }

                if (hosts.Add(uri.Host))
                {
                    uris.Add(uri);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error extracting host from list entry {Url} for {Operation}", value, "SubdomainExclusions");
            }
        }

        _subdomainHostsToExclude = hosts.ToImmutableHashSet(StringComparer.InvariantCultureIgnoreCase);
        _subdomainUrisToExclude = uris.AsReadOnly();
        HasSubdomainsRules = HasAnyInclusionOrExclusionRules();
        HasExcludedSubdomains = _subdomainUrisToExclude != null && _subdomainUrisToExclude.Count > 0;
    }

    private Uri BuildUri(string rawUrl)
    {
        try
        {
            if (string.IsNullOrEmpty(rawUrl))
            {
                return null;
            }

            string rawUrlTrimmed = rawUrl.Trim();

            // Scenario 1 - user entered a **subdomain** part only e.g. "uk"
            if (!rawUrlTrimmed.Contains('.') && Uri.TryCreate("https://" + rawUrlTrimmed + "." + _configuration.RootDomainUrl, UriKind.Absolute, out Uri constructedUrl))
            {
                Uri uriWithSubdomain = new($"{constructedUrl.Scheme}://{constructedUrl.Authority}");
                return uriWithSubdomain;
            }

            // Scenario 2 - user entered a url, build to https, or http
            if (rawUrlTrimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || rawUrlTrimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                if (Uri.TryCreate(rawUrlTrimmed, UriKind.Absolute, out Uri parsedExplicitUri))
                {
                    return new Uri($"{parsedExplicitUri.Scheme}://{parsedExplicitUri.Authority}");
                }

                return null;
            }

            if (Uri.TryCreate("https://" + rawUrlTrimmed, UriKind.Absolute, out Uri httpsUri))
            {
                return new Uri($"{httpsUri.Scheme}://{httpsUri.Authority}");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, BuildHostFailedTemplate, rawUrl);
        }

        return null;
    }

    private bool HasAnyInclusionOrExclusionRules()
    {
        // This is recomputed after each list is built, so HasSubdomainsRules reflects both lists
        // once the constructor finishes.
        return (_subdomainUrisToInclude != null && _subdomainUrisToInclude.Count > 0)
                || (_subdomainUrisToExclude != null && _subdomainUrisToExclude.Count > 0);
    }
}
