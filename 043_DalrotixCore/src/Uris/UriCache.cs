using Dalrotix.Core.Http;
using System.Collections.Concurrent;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Common.Hashing;
using Dalrotix.Monitoring.Logging;
using Serilog.Events;
using System.Runtime.CompilerServices;

namespace Dalrotix.Core.Uris
{
    /// <summary>
    /// Represents a thread-safe, size-limited cache for URI entries.
    /// </summary>
    public sealed class UriCache
    {
        internal const string CreateEntryFailedTemplate = "Error creating UriEntry {Url}";

        /// <summary>
        /// Per-audit decision about whether this audit will send cookies of a given type
        /// to a given URI. Orthogonal to <see cref="SubdomainDecisionMaker"/>: the
        /// crawl subdomain decision controls discovery and retention; this scope
        /// decides per-request auth header attachment.
        /// </summary>
        public CrawlCredentialScope CredentialScope { get; } = CrawlCredentialScope.None;

        /// <summary>
        /// Used for serialising. Not for general use.
        /// </summary>
        private UriCache()
        {
            _uriEntries = new ConcurrentDictionary<long, UriEntry>();
            _uriEntriesWithFragments = new ConcurrentDictionary<long, UriEntry>();
            _rawUrlHashes = NewRawUrlGeneration();
            _rawUrlHashesPrevious = NewRawUrlGeneration();
        }

        public UriCache(UriCacheOptions options, Serilog.ILogger logger = null)
        {
            ArgumentNullException.ThrowIfNull(options, nameof(options));

            _options = options;
            _logger = logger?.ForContext(GetType());

            // Caps preallocation at 100000 even if the entry limit is higher; the fragment map
            // gets a tenth of that.
            int initialCapacity = Math.Min(options.MaximumCachedUriEntries, 100000);
            _uriEntries = new ConcurrentDictionary<long, UriEntry>(Environment.ProcessorCount, capacity: initialCapacity);
            _uriEntriesWithFragments = new ConcurrentDictionary<long, UriEntry>(Environment.ProcessorCount, initialCapacity / 10);

            _rawUrlHashes = NewRawUrlGeneration();
            _rawUrlHashesPrevious = NewRawUrlGeneration();

            // A missing DomainUrl or RootUri is only logged; _baseUri stays null and IsInternal
            // will then throw inside TryParse, where the catch turns it into a failed parse.
            if (string.IsNullOrEmpty(_options.DomainUrl) && logger is not null)
            {
                logger.LogWithStackTrace(LogEventLevel.Error, "UriCache missing DomainUrl");
            }

            if (_options.RootUri is null && logger is not null)
            {
                logger.LogWithStackTrace(LogEventLevel.Error, "UriCache missing RootUri");
            }

            if (!string.IsNullOrEmpty(_options.DomainUrl))
            {
                _baseUrl = _options.DomainUrl;
                _baseUri = new Uri(_options.DomainUrl);
            }

            // Local crawls (loopback / dot-less host) bucket as Local; everything else uses
            // the shared decision-maker as source of truth.
            CredentialScope = _options.IsLocalHostName
                ? CrawlCredentialScope.ForHost(_baseUri)
                : CrawlCredentialScope.ForAudit(_baseUri, _options.SubdomainDecisionMaker);
        }

        /// <summary>
        /// Link parse against the site base, so fragments may be kept for self links.
        /// </summary>
        public bool TryParseUrl(string url, out UriEntry uriEntry)
        {
            var (result, uriEntryTemp) = this.TryParse(UriType.Link, _baseUri, url);
            uriEntry = uriEntryTemp;

            return result;
        }

        public (bool Result, UriEntry UriEntry) TryParse(string url)
        {
            return this.TryParse(UriType.ParsedUrl, _baseUri, url);
        }

        public (bool Result, UriEntry UriEntry) TryParse(Uri baseUri, string url)
        {
            return this.TryParse(UriType.ParsedUrl, baseUri, url);
        }

        /// <summary>
        /// Returns (false, null) for non-crawlable, unparseable or throwing input; it never throws
        /// to the caller.
        /// </summary>
        public (bool Result, UriEntry UriEntry) TryParse(UriType uriType, Uri baseUri, string rawUrl)
        {
            try
            {
                var rawUrlAsSpan = rawUrl.AsSpan().Trim();
                if (!UriHelper.IsCrawlableUrl(rawUrlAsSpan))
                {
                    return (false, null);
                }

                // Each space becomes "%20", two extra chars per space: "a b" (3 chars) becomes
                // "a%20b" (5).
                if (rawUrlAsSpan.Contains(' '))
                {
                    var spaceCount = rawUrlAsSpan.Count(' ');
                    rawUrl = string.Create(rawUrlAsSpan.Length + spaceCount * 2, rawUrlAsSpan.ToString(), (dest, src) =>
                    {
                        int i = 0;
                        foreach (var c in src)
                        {
                            if (c == ' ')
                            {
                                dest[i++] = '%';
                                dest[i++] = '2';
                                dest[i++] = '0';
                            }
                            else
                            {
                                dest[i++] = c;
                            }
                        }
                    });

                    rawUrlAsSpan = rawUrl.AsSpan();
                }

                // Short-circuit cheap hit path. When the same raw URL text has been
                // parsed before, skip UriHash (UriBuilder + Uri alloc), both TryGetValue
                // probes (hashing twice - uriHash and again in the fragment branch), and
                // return the cached entry. SelfLink is computed against the current
                // baseUri on a copy, so a shared entry is not changed under another page.
                var isLink = uriType == UriType.Link;
                // Only links carry fragments; fragment links bypass both caches because their
                // entry depends on Self and IncludeFragment.
                var hasFragment = isLink && rawUrl.IndexOf('#') > -1;

                UriCache.RawUrlKey rawUrlKey = default;
                if (!hasFragment)
                {
                    rawUrlKey = new UriCache.RawUrlKey(baseUri?.AbsoluteUri, rawUrl, isLink);
                    if (_rawUrlHashes.TryGetValue(rawUrlKey, out var cachedHash)
                        || _rawUrlHashesPrevious.TryGetValue(rawUrlKey, out cachedHash)) // previous gen, promote
                    {
                        if (_uriEntries.TryGetValue(cachedHash, out var cachedEntry))
                        {
                            // mirror slow-path behaviour: exact PathAndQuery match only.
                            // Self stays false for a different-query URL on a cached
                            // entry whose canonical was pointed at some other page.
                            if (cachedEntry.IsInternal)
                            {
                                // baseUri is dereferenced here, so a cached internal hit with a
                                // null base throws and is reported as a failed parse.
                                cachedEntry = cachedEntry with { Self = baseUri.PathAndQuery.Equals(cachedEntry.Uri.PathAndQuery, StringComparison.Ordinal) };
                            }

                            return (true, cachedEntry);
                        }
                    }
                }

                (long uriHash, var uri) = rawUrl.UriHash(baseUri, isLink);
                // A zero hash is treated as a parse failure, so 0 is never a valid key.
                if (uriHash == 0 || uri is null)
                {
                    return (false, null);
                }

                // Count only grows when this call inserted the key, so duplicates don't push the
                // generation toward a flip.
                if (!hasFragment && _rawUrlHashes.TryAdd(rawUrlKey, uriHash) // claimed this raw text on the current gen
                    && Interlocked.Increment(ref _rawUrlHashCount) >= RawUrlHashesPerGeneration)
                {
                    // One writer wins per generation boundary; swap both dictionaries
                    // under the lock so a concurrent writer can't add a key to the
                    // already-drained one and have it lost.
                    lock (_rawUrlFlipLock)
                    {
                        // Rechecked under the lock so only the first of several racing writers
                        // rotates; the others see the reset count.
                        if (_rawUrlHashCount >= RawUrlHashesPerGeneration)
                        {
                            _rawUrlHashesPrevious = _rawUrlHashes;
                            _rawUrlHashes = NewRawUrlGeneration();
                            _rawUrlHashCount = 0;
                        }
                    }
                }

                // Another page may have parsed a different raw form to the same hash first; reuse
                // a copy of that entry with this page's Self.
                if (!hasFragment && _uriEntries.TryGetValue(uriHash, out var uriEntry))
                {
                    if (uriEntry.IsInternal)
                    {
                        uriEntry = uriEntry with { Self = baseUri.PathAndQuery.Equals(uriEntry.Uri.PathAndQuery, StringComparison.Ordinal) };
                    }

                    return (true, uriEntry);
                }

                var isInternal = this.IsInternal(uri);

                // Create the UriEntry
                uriEntry = CreateUriEntry(uriType, baseUri, uri, isInternal, rawUrlAsSpan);
                if (uriEntry is null)
                {
                    return (false, null);
                }

                // Don't add fragments (too noisy)
                if (!hasFragment && !_cacheFull && _uriEntries.TryAdd(uriHash, uriEntry) // added a new entry
                    && Interlocked.Increment(ref _cacheCount) >= _options.MaximumCachedUriEntries)
                {
                    _cacheFull = true;
                }

                return (true, uriEntry);
            }
            catch (Exception ex)
            {                                
                if (_logger is not null)
                {
                    var repeatedEvents = _options?.RepeatedEvents ?? RepeatedEventLog.None;
                    if (repeatedEvents.ShouldLog(_logger, CreateEntryFailedTemplate, exception: ex))
                    {
                        _logger.Warning(ex, CreateEntryFailedTemplate, rawUrl);
                    }
                }
            }

            return (false, null);
        }

        /// <summary>
        /// Resets counters and the full flag too, so the cache accepts entries again afterwards.
        /// </summary>
        public void Clear()
        {
            _uriEntries.Clear();
            _uriEntriesWithFragments.Clear();
            _rawUrlHashes.Clear();
            _rawUrlHashesPrevious.Clear();
            _cacheCount = 0;
            _cacheFull = false;
            _rawUrlHashCount = 0;
        }

        /// <summary>
        /// Cap on raw URLs retained per hash-map generation. TryParse keys by
        /// <c>(BaseAbsoluteUri, RawUrl, IncludeFragment)</c> rather than by parsed
        /// UriHash, so the same absolute URL reaching the cache via internal vs
        /// external / link-features vs base settings owns two raw entries; size
        /// is therefore tied to link-parse rate, not distinct UriHashes.
        ///
        /// Rotates between <c>_rawUrlHashes</c> and <c>_rawUrlHashesPrevious</c> at
        /// the boundary so previous-generation URL strings become garbage collectable
        /// instead of accumulating with the unique-URL count of the crawl.
        /// </summary>
        private const int RawUrlHashesPerGeneration = 25000;

        private volatile ConcurrentDictionary<RawUrlKey, long> _rawUrlHashes;
        private volatile ConcurrentDictionary<RawUrlKey, long> _rawUrlHashesPrevious;

        private static ConcurrentDictionary<RawUrlKey, long> NewRawUrlGeneration()
            => new(Environment.ProcessorCount, RawUrlHashesPerGeneration);

        private UriEntry CreateUriEntry(UriType uriType, Uri baseUri, Uri uri, bool isInternal, ReadOnlySpan<char> rawUrlAsSpan)
        {
            // Staging canonicals are re-rooted on the configured base URL so they point at the
            // staging host; a failed rebuild drops the entry.
            if (uriType is UriType.Canonical && isInternal)
            {
                // Check the setting
                if (_options.IsStagingSite && _options.RewriteStagingCanonicalUrls)
                {
                    uri = UriHelper.TryCreate(_baseUrl + uri.PathAndQuery);
                    if (uri is null)
                    {
                        return null;
                    }
                }
            }

            var uriEntry = new UriEntry
            {
                Uri = uri,
                IsInternal = isInternal
            };

            // Is this protocol-relative?
            uriEntry.IsProtocolRelative = rawUrlAsSpan.StartsWith("//", StringComparison.OrdinalIgnoreCase);

            // Check if it is IP address
            uriEntry.IsIpAddress = uri.HostNameType switch
            {
                UriHostNameType.IPv4 => true,
                UriHostNameType.IPv6 => true,
                _ => uriEntry.IsIpAddress
            };

            // Subdomain details only matter for external, non-local, non-IP hosts.
            if (!isInternal && !_options.IsLocalHostName && !uriEntry.IsIpAddress)
            {
                _options.SubdomainDecisionMaker?.ApplySubdomainDetailsToUriEntry(uriEntry, _baseUri);
            }

            if (uriEntry.IsInternal)
            {
                // Check the rules
                if (!uriEntry.IsSubdomain && _options.UrlRewriter is { Active: true })
                {
                    (Uri rewritenUri, bool urlRewritten) = _options.UrlRewriter.Rewrite(uri);
                    if (urlRewritten)
                    {
                        uriEntry.Uri = rewritenUri;
                        uriEntry.UriHash = StringHasher.HashText(uriEntry.Uri.AbsoluteUri);
                        uriEntry.OriginalUrl = uri.AbsoluteUri;
                    }
                }

                // Check if it is self-referential
                uriEntry.Self = baseUri.PathAndQuery.Equals(uri.PathAndQuery, StringComparison.Ordinal);

                // Check if we want to handle fragments
                if (uri.Fragment.Length > 0)
                {
                    var original = uri.OriginalString.AsSpan();
                    var index = original.IndexOf('#');

                    if (index > -1)
                    {
                        // Only include the fragment on the base URL entries. Links resolving
                        // to a fragment over a *different* path must keep the bare URL.
                        bool includeFragmentQualifier =
                            uriType == UriType.Link && _options.IncludeFragment && uriEntry.Self;

                        if (includeFragmentQualifier)
                        {
                            uriEntry.OriginalUrl = uri.OriginalString;

                            var length = original.Length - index;
                            if (length > 1)
                            {
                                uriEntry.Fragment = original[(index + 1)..].Trim().ToString();
                                uriEntry.HasFragment = uriEntry.Fragment.Length > 0;
                            }

                            uriEntry.UriHash = StringHasher.Hash(original[..index]);
                        }
                        else
                        {
                            // Non-self fragment links are stored without the fragment, so "/b#x"
                            // becomes "/b".
                            uriEntry.OriginalUrl = original[..index].ToString();
                            if (ReferenceEquals(uriEntry.Uri, uri))
                            {
                                uri = new Uri(uriEntry.OriginalUrl);
                                uriEntry.Uri = uri;
                            }
                            else
                            {
                                uriEntry.Uri = new Uri(uriEntry.Uri.GetLeftPart(UriPartial.Query));
                                uriEntry.UriHash = StringHasher.HashText(uriEntry.Uri.AbsoluteUri);
                            }
                        }
                    }
                }
            }

            uriEntry.IsLocalHost = uri.IsLoopback || uriEntry.IsInternal 
                                                  && _options.IsLocalHostName;

            // Loopback hosts, or dot-less hosts in a local crawl, always count as local.
            if (isInternal && uriEntry.IsIpAddress && uri.IsLoopback
                           || (uri.IsLoopback
                               || (_options.IsLocalHostName 
                                   && !uriEntry.Uri.Host.Contains('.'))))
            {
                uriEntry.IsLocalHost = true;
            }

            if (string.IsNullOrEmpty(uriEntry.OriginalUrl))
            {
                uriEntry.OriginalUrl = uri.OriginalString;
            }

            // Zero means no earlier step set a hash, so hash the final absolute URL.
            if (uriEntry.UriHash == 0)
            {
                // Original url hasn't been modified
                uriEntry.UriHash = StringHasher.HashText(uri.AbsoluteUri);
            }

            return uriEntry;
        }

        /// <summary>
        /// Internal URLs are always allowed; external non-subdomains never; subdomains need the
        /// decision maker, and with none they are refused.
        /// </summary>
        public bool IsSubdomainAllowed(UriEntry uriEntry)
        {
            if (uriEntry.IsInternal)
            {
                return true;
            }

            if (!uriEntry.IsSubdomain)
            {
                return false;
            }

            return _options?.SubdomainDecisionMaker?.CanSchedule(uriEntry.Uri) ?? false;
        }

        private bool IsInternal(Uri uri)
        {
            // Host match only, case-insensitive; scheme and port are ignored, so http and https on
            // the same host are both internal.
            return string.Equals(uri.Host, _baseUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        private readonly UriCacheOptions _options;
        private readonly Serilog.ILogger _logger;
        private readonly string _baseUrl;
        private readonly Uri _baseUri;

        private readonly object _rawUrlFlipLock = new();
        private readonly ConcurrentDictionary<long, UriEntry> _uriEntries;
        private readonly ConcurrentDictionary<long, UriEntry> _uriEntriesWithFragments;

        private int _cacheCount;
        /// <summary>
        /// Volatile so all threads stop adding promptly once the limit is hit; the count may
        /// overshoot slightly under races.
        /// </summary>
        private volatile bool _cacheFull;
        private int _rawUrlHashCount;

        // Key on (BaseAbsoluteUri, RawUrl, IncludeFragment). Two URIs that canonicalise to the
        // same UriHash emit different OriginalUrl and HasFragment values, so the cached
        // UriEntry can't be reused across these variants - they get their own raw entry while
        // converging on the same _uriEntries lookup.
        private readonly record struct RawUrlKey(string BaseAbsoluteUri, string RawUrl, bool IncludeFragment);
    }
}
