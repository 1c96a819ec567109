/*
 * Loads a process-wide catalogue of hints from embedded JSON resources once, then builds a
 * separate annotated copy of that catalogue for each crawl and keeps it in a static dictionary
 * keyed by crawl id. LoadCache does the per-crawl work: it picks GA3 or GA4 variants, applies
 * title, meta description and H1 thresholds, applies version and performance gates, marks ignored
 * ids, removes analytics columns and attaches current and previous counts and lost-and-found
 * aggregates. Instance methods read that per-crawl list by the crawl the instance was built with,
 * and most return copies whose links carry UTM parameters for the license type. LoadCache must
 * have run for a crawl before the CachedHints-based fetch methods, which throw otherwise; Get and
 * FetchAllHints have their own fallbacks. Static helpers decide whether a hint or section is shown
 * for given settings, recount pass and fail totals on a HintStatistics object, and select
 * accessibility hints by standard and engine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.IO;
using Dalrotix.Common.Utilities;
using Dalrotix.Core;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.LostAndFound.Queries;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Accessibility;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.License.Abstractions;
using WebsiteAuditCrawlSettings = Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Combines a static catalogue shared by every crawl with a per-crawl cache; an instance only
    /// holds the crawl used to find its cache entry and the license type used to tag links on
    /// copied hints.
    /// </summary>
    public sealed class HintsClient 
    {
        /// <summary>
        /// Assembly that holds the embedded JSON resources, looked up under the name
        /// "Dalrotix.Core.Hints.Json." followed by the file name.
        /// </summary>
        private static readonly Assembly Assembly = typeof(HintsClient).Assembly;
        /// <summary>
        /// Chooses a logger on every access: the global Serilog context logger when the static
        /// service provider is null, otherwise the Loki logger instance, falling back to the global
        /// logger when that instance is null. Because it is a property and not a field, a provider
        /// set up after class initialisation is picked up on the next log call.
        /// </summary>
        private static ILogger Log => StaticServiceProvider.ServiceCollection.Provider == null ? Serilog.Log.ForContext<HintsClient>() : (Logging.LoggerInstance.LokiLogger)?.ForContext(typeof(HintsClient)) ?? Serilog.Log.ForContext<HintsClient>();

        // List of all the possible Hints (deserialized from the json files)
        public static List<Hint> Hints { get; set; }
        public static string SerializedUrlHintsObject { get; private set; }

        /// <summary>
        /// Crawl whose id selects this instance's entry in Cached; it is null when the private
        /// constructor is used, which Get checks before reading it.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Only read when copying hints, where its lower-cased name becomes the utm_campaign value
        /// on information and knowledge base links.
        /// </summary>
        private readonly LicenseType _licenseType;
        
        // Per-crawl cache of the filtered, annotated hint list (ignore sets / ga columns applied).
        // Keyed by WebsiteAuditCrawl.Id; entries are removed by DeleteCache.
        private static readonly ConcurrentDictionary<long, List<Hint>> Cached = new ConcurrentDictionary<long, List<Hint>>();

        // Serializes LoadCache population; reads stay lock-free.
        private static readonly Lock _cacheLock = new Lock();

        /// <summary>
        /// Map from each HintStatistics property name to a getter. LoadCache and UpdatesTotals look
        /// up hint ids (and id plus "Indexable", "NotIndexable" or "Coverage") in it, so a hint
        /// only gets counts when a property of exactly that name exists. Static field initialisers
        /// run before the static constructor body, so this map, Cached and the lock are ready when
        /// BuildUpHints runs.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Func<object, object>> HintStatisticsGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

        /// <summary>
        /// Runs once per process before the first use of any static or instance member, so the
        /// catalogue is in place before LoadCache or any fetch reads Hints.
        /// </summary>
        static HintsClient()
        {
            BuildUpHints();
        }

        /// <summary>
        /// Rebuilds the catalogue from scratch; the order of the AddEmbeddedResourceHints calls
        /// sets the order of Hints, which every per-crawl list and most fetch results keep within a
        /// section.
        /// </summary>
        private static void BuildUpHints()
        {
            try
            {
                // The list must exist before the first AddRange; assigning a new list also drops
                // any hints from an earlier build.
                Hints = new List<Hint>();

                AddEmbeddedResourceHints("crawl-report.json");
                AddEmbeddedResourceHints("internal.json");
                AddEmbeddedResourceHints("links.json");
                AddEmbeddedResourceHints("indexability.json");
                AddEmbeddedResourceHints("redirects.json");
                AddEmbeddedResourceHints("onpage.json");
                AddEmbeddedResourceHints("page-speed.json");
                AddEmbeddedResourceHints("content.json");
                AddEmbeddedResourceHints("social.json");
                AddEmbeddedResourceHints("xml-sitemaps.json");
                AddEmbeddedResourceHints("rendered.json");
                AddEmbeddedResourceHints("security.json");
                AddEmbeddedResourceHints("performance.json");
                AddEmbeddedResourceHints("mobile-friendly.json");
                AddEmbeddedResourceHints("front-end.json");
                AddEmbeddedResourceHints("resources.json");
                AddEmbeddedResourceHints("schema.json");
                AddEmbeddedResourceHints("accessibility.json");
                AddEmbeddedResourceHints("accessibility_generated.json");
                AddEmbeddedResourceHints("amp.json");
                AddEmbeddedResourceHints("international.json");
                AddEmbeddedResourceHints("traffic.json");
                AddEmbeddedResourceHints("ga4-traffic.json");
                AddEmbeddedResourceHints("keywords.json");
                AddEmbeddedResourceHints("url-inspection.json");
                AddEmbeddedResourceHints("external.json");
                AddEmbeddedResourceHints("missing-insights.json");
            }
            catch (Exception ex)
            {
                // Each file load has its own catch, so this mostly guards the list creation; Hints
                // keeps whatever files loaded before a failure.
                Log.Error(ex, "BuildUpHints failed");
            }
        }

        /// <summary>
        /// Reads one embedded JSON array of hints and appends it to Hints. A missing resource, a
        /// parse error or a null result is logged with the file name and skipped, so one bad file
        /// does not stop the others from loading.
        /// </summary>
        private static void AddEmbeddedResourceHints(string fileName)
        {
            try
            {
                using var stream = $"Dalrotix.Core.Hints.Json.{fileName}".EmbeddedResourceToStream(Assembly);
                // Copying into a MemoryStream gives a seekable buffer, which setting Position on
                // the next line needs.
                using var resourceFileStream = new MemoryStream();
                stream.CopyTo(resourceFileStream);
                // Deserialisation starts at the offset BomReader returns for this buffer rather
                // than at byte zero.
                resourceFileStream.Position = BomReader.GetCursor(resourceFileStream);
                var result =
                    JsonHelper.Deserialize<List<Hint>>(resourceFileStream);
                // A null deserialisation result makes AddRange throw ArgumentNullException, which
                // lands in the catch below and is logged.
                Hints.AddRange(result);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load embedded hint resource {FileName}", fileName);
            }
        }
        
        /// <summary>
        /// Leaves both fields at their defaults, so _websiteAuditCrawl is null and Get falls back
        /// to the global list.
        /// </summary>
        private HintsClient() { }

        /// <summary>
        /// The license type defaults to Trial here while LoadCache's parameter defaults to Pro;
        /// only this instance value affects the UTM campaign on copied hints.
        /// </summary>
        public HintsClient(WebsiteAuditCrawl websiteAuditCrawl, LicenseType licenseType = LicenseType.Trial)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _licenseType = licenseType;            
        }

        /// <summary>
        /// Removes the crawl's entry if present and does nothing otherwise; after this the
        /// CachedHints-based fetches throw until LoadCache runs again, and a new LoadCache rebuilds
        /// with the crawl's current settings.
        /// </summary>
        public static void DeleteCache(WebsiteAuditCrawl websiteAuditCrawl)
        {
            Cached.TryRemove(websiteAuditCrawl.Id, out var _);
        }

        /// <summary>
        /// Build up the hint list according to the params.
        /// </summary>
        public static void LoadCache(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession processDatabaseSession, LicenseType licenseType = LicenseType.Pro)
        {
            // One lock covers every crawl, so the whole build runs under it; a second thread
            // loading the same crawl waits, then sees the entry and returns. Readers go straight
            // to the ConcurrentDictionary without this lock.
            using var _ = _cacheLock.EnterScope();

            // An existing entry is never refreshed; changed settings or statistics only take
            // effect after DeleteCache removes it.
            if (Cached.ContainsKey(websiteAuditCrawl.Id))
            {
                return;
            }

            // Default thresholds, used only when the crawl has no Settings object.
            var titleTooShortThreshold = 40;
            var titleTooLongThreshold = 60;
            var metaDescTooLongThreshold = 170;
            var metaDescTooShortThreshold = 110;
            var header1WordCountMinimum = 3;
            var header1WordCountMaximum = 10;

            // When Settings exists all six values come from it as they are, including zeros, with
            // no range check.
            if (websiteAuditCrawl.Settings is { } settings)
            {
                titleTooLongThreshold = settings.TitleTooLong;
                titleTooShortThreshold = settings.TitleTooShort;
                metaDescTooLongThreshold = settings.MetaDescriptionTooLong;
                metaDescTooShortThreshold = settings.MetaDescriptionTooShort;
                header1WordCountMaximum = settings.Header1TooLong;
                header1WordCountMinimum = settings.Header1TooShort;
            }

            // Current statistics give the counts; previous statistics, when present and non-empty,
            // give the change figures.
            var hintStatistics = websiteAuditCrawl.HintStatistics;
            var previousHintStatistics = websiteAuditCrawl.PreviousHintStatistics;

            var cachedHints = new List<Hint>();

            // The stopwatch is restarted after each phase so each log line reports only that
            // phase.
            var sw = Stopwatch.StartNew();
             // The returned map is discarded; the loop below reads HintStatisticsGetters, so this
             // call only appears in the timing logged next.
             FastReflection.GetAllPropertyGetters<HintStatistics>();
             Log.Information("LoadCache {Operation} took {ElapsedMs}ms for {WebsiteAuditCrawlId}", "GetAllPropertyGetters", sw.ElapsedMilliseconds, websiteAuditCrawl.Id);
             sw.Restart();

            // Crawl version as major.minor with a build of 0, compared below against each hint's
            // Version string trimmed to major.minor.
            var comparisonVersion = new Version(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor, 0);
            // Per-load cache of custom column providers keyed by type name, so each provider type
            // is created at most once per LoadCache call.
            var customHintColumnsCache = new Dictionary<string, ICustomHintColumns>(StringComparer.Ordinal);
            // True only when Settings and its Google Analytics settings are both non-null and
            // IsVersion4 is set.
            var isGA4Crawl = websiteAuditCrawl.Settings?.GoogleAnalyticsSettings is { IsVersion4: true };
            // A null ignore list becomes an empty set so the Contains checks in the loop need no
            // null test.
            var ignoredHintIds = websiteAuditCrawl.Settings.IgnoredHintIds is null
                ? new HashSet<string>(StringComparer.Ordinal)
                : websiteAuditCrawl.Settings.IgnoredHintIds;
            // Stays null when neither Google Analytics nor Search Console is enabled, in which
            // case no column is removed from any hint.
            HashSet<string>? organicTrafficColumnsToRemove = null;
            if (websiteAuditCrawl.Settings.DoGoogleAnalytics || websiteAuditCrawl.Settings.DoGoogleSearchConsole)
            {
                organicTrafficColumnsToRemove = new HashSet<string>(StringComparer.Ordinal);
                // Only UrlResource properties carrying AuditTypeScopeAttribute are examined;
                // others are never removed.
                var urlResourceProps = DataBuilder.GetTypeProperties(typeof(UrlResource));
                var organicTrafficScoped = urlResourceProps?
                    .Where(prop => Attribute.IsDefined(prop, typeof(AuditTypeScopeAttribute)));
                if (organicTrafficScoped != null)
                {
                    // For example, with analytics on and search console off, a property whose
                    // scopes include GoogleSearchConsole is added to the set and later removed
                    // from every hint's columns, while one scoped only to GoogleAnalytics stays.
                    foreach (var prop in organicTrafficScoped)
                    {
                        foreach (var attr in prop.GetCustomAttributes(inherit: true))
                        {
                            if (attr is AuditTypeScopeAttribute auditTypeScope)
                            {
                                // A column is removed when it is scoped to a source this crawl did
                                // not enable: GoogleSearchConsole needs search console, GoogleAnalytics
                                // needs analytics.
                                if (!websiteAuditCrawl.Settings.DoGoogleSearchConsole && auditTypeScope.Scopes.Any(s => s == AuditTypeScope.GoogleSearchConsole))
                                    organicTrafficColumnsToRemove.Add(prop.Name);
                                if (!websiteAuditCrawl.Settings.DoGoogleAnalytics && auditTypeScope.Scopes.Any(s => s == AuditTypeScope.GoogleAnalytics))
                                    organicTrafficColumnsToRemove.Add(prop.Name);
                            }
                        }
                    }
                }
            }
            Log.Information("LoadCache {Operation} took {ElapsedMs}ms for {WebsiteAuditCrawlId}", "OrganicTrafficColumnsToRemove", sw.ElapsedMilliseconds, websiteAuditCrawl.Id);
            sw.Restart();

            // Walks the global catalogue in load order and produces at most one per-crawl copy per
            // hint; skipped GA variants get no copy at all.
            foreach (var hint in Hints)
            {
                // GA3 / GA4 hint variants: when "GA4" data is present, ignore the GA3 organic traffic hints; 
                // when "GA3" data is present, ignore the GA4 organic traffic hints.
                if (string.Equals(hint.Section, "Organic Search Traffic", StringComparison.Ordinal))
                {
                    // A hint counts as a GA4 variant only when its id begins with the ordinal
                    // prefix "GA4".
                    var isGa4Hint = hint.Id.StartsWith("GA4", StringComparison.Ordinal);
                    if ((!isGA4Crawl && isGa4Hint) || (isGA4Crawl && !isGa4Hint))
                    {
                        continue;
                    }
                }

                // The clone gets its own Columns, Predicates and Sort lists, so the Remove calls
                // and the list replacement further down leave the global Hints lists unchanged.
                // The predicates themselves are copied too: the threshold rewrite below sets their
                // Value, which would otherwise reach the global hint and every crawl cached before.
                var cachedHint = hint.ShallowClone();
                // Display is computed from the settings and current statistics through
                // CanIncludeHint; within this file it is only read by FetchByType.
                cachedHint.Display = CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint);
                // Url types are parsed from the original hint's predicates, before the threshold
                // rewrite below changes any values.
                cachedHint.UrlTypes = ExtractUrlTypesFromPredicates(hint);
                cachedHint.Columns = hint.Columns?.ToList();
                // Each new Predicate receives only these five properties from its source.
                cachedHint.Predicates = hint.Predicates?.Select(p => new Predicate { Field = p.Field, PredicateOperator = p.PredicateOperator, Value = p.Value, DataType = p.DataType, ConditionOperator = p.ConditionOperator }).ToList();
                cachedHint.Sort = hint.Sort?.ToList();
                // The full id, which keeps any "GA4" prefix, is what the threshold switch and the
                // ignore check match against.
                var fullHintId = cachedHint.Id;
                string id = fullHintId;
                // Strips the prefix so GA4 variants share statistics property names and ignore
                // entries with their GA3 counterparts; for example "GA4Xyz" becomes "Xyz".
                if (id.StartsWith("GA4", StringComparison.Ordinal))
                {
                    var idSpan = id.AsSpan();
                    id = idSpan[3..].ToString();
                }

                // A Version string such as ">=5.1" is split into its operator and number; hints
                // without one are never version-filtered.
                if (cachedHint.Version.IsNotNullOrEmpty())
                {
                    // Leading '>', '<', '=' and space characters are skipped, so ">= 5.1" and
                    // ">=5.1" both parse from "5.1".
                    var versionStr = hint.Version.AsSpan().Trim();
                    int versionStartIndex;
                    for (versionStartIndex = 0;
                         versionStartIndex < versionStr.Length &&
                         versionStr[versionStartIndex] is '>' or '<' or '=' or ' ';
                         versionStartIndex++)
                    {
                    }

                    // Version.Parse throws on text such as "5" with no minor part; nothing here
                    // catches that, so it leaves LoadCache without storing an entry for the crawl.
                    var hintVersion = Version.Parse(versionStr[versionStartIndex..]);
                    // Build and revision are dropped so only major and minor take part in the
                    // comparison.
                    hintVersion = new Version(hintVersion.Major, hintVersion.Minor);
                    // CompareTo yields -1 when the crawl version is older than the hint version
                    // and 1 when it is newer.
                    int versionCompareIndex = comparisonVersion.CompareTo(hintVersion);
                    // The two-character operators are tested before '<' and '>' so that "<=" is
                    // not read as "<". For example, a hint marked ">=5.0" on a 4.3 crawl compares
                    // as -1 and becomes a Filter, and a hint marked "<5.0" on a 6.1 crawl compares
                    // as 1 and becomes a Filter too.
                    if (cachedHint.Version.StartsWith("<=", StringComparison.Ordinal))
                    {
                        if (versionCompareIndex == 1)
                        {
                            // Filter hints stay in the cached list but are left out of every fetch
                            // that asks for Hint, Insight or ChildHint types.
                            cachedHint.Type = HintType.Filter;
                        }
                    }
                    else if (cachedHint.Version.StartsWith(">=", StringComparison.Ordinal))
                    {
                        if (versionCompareIndex == -1)
                        {
                            cachedHint.Type = HintType.Filter;
                        }
                    }
                    else if (cachedHint.Version.StartsWith('<'))
                    {
                        if (versionCompareIndex != -1)
                        {
                            cachedHint.Type = HintType.Filter;
                        }
                    }
                    else if (cachedHint.Version.StartsWith('>'))
                    {
                        if (versionCompareIndex != 1)
                        {
                            cachedHint.Type = HintType.Filter;
                        }
                    }
                }

                // Hints that need performance insights are filtered out of crawls that did not
                // enable them.
                if (hint.RequiresPerformanceInsights && !websiteAuditCrawl.PerformanceInsightsEnabled)
                {
                    cachedHint.Type = HintType.Filter;
                }

                // The reverse case: hints hidden when performance insights are on become filters
                // for those crawls.
                if (hint.HiddenWhenPerformanceInsights && websiteAuditCrawl.PerformanceInsightsEnabled)
                {
                    cachedHint.Type = HintType.Filter;
                }

                // Descriptions are wrapped in a paragraph element unless they already start with
                // "<p>"; empty or null descriptions are left as they are.
                if (cachedHint.Description.IsNotNullOrEmpty())
                {
                    if (!cachedHint.Description.StartsWith("<p>", StringComparison.Ordinal))
                    {
                        cachedHint.Description = "<p>" + cachedHint.Description + "</p>";
                    }
                    else
                    {
                        cachedHint.Description = cachedHint.Description;
                    }
                }

                // Each threshold hint has default numbers written into its text; the case replaces
                // those literals with the crawl's setting and sets the matching predicate value.
                // String.Replace changes every occurrence of the literal, not only the threshold.
                var actualHintId = cachedHint.Id;
                switch (actualHintId)
                {
                    case "TitleTooLong":
                        // For example, a TitleTooLong setting of 65 turns each "56" in the title
                        // and description into "65" and sets the TitleLength predicate to 65.
                        // First throws when no TitleLength predicate exists, which aborts the
                        // load.
                        cachedHint.Title = cachedHint.Title.Replace("56", titleTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("56", titleTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Predicates.First(h => string.Equals(h.Field, nameof(UrlResource.TitleLength), StringComparison.Ordinal)).Value = titleTooLongThreshold;
                        break;
                    case "TitleTooShort":
                        cachedHint.Title = cachedHint.Title.Replace("40", titleTooShortThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("40", titleTooShortThreshold.ToString(CultureInfo.InvariantCulture));
                        // The short-title predicate becomes a range ending one below the
                        // threshold; with the default of 40 it is "1-39".
                        cachedHint.Predicates.First(h => string.Equals(h.Field, nameof(UrlResource.TitleLength), StringComparison.Ordinal)).Value = $"1-{titleTooShortThreshold - 1}";
                        break;
                    case "TitleLengthGood":
                        cachedHint.Title = cachedHint.Title.Replace("40", titleTooShortThreshold.ToString(CultureInfo.InvariantCulture)).Replace("56", titleTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("40", titleTooShortThreshold.ToString(CultureInfo.InvariantCulture)).Replace("56", titleTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        // The good range spans both thresholds; with defaults it is "40-60".
                        cachedHint.Predicates.First(h => string.Equals(h.Field, nameof(UrlResource.TitleLength), StringComparison.Ordinal)).Value = $"{titleTooShortThreshold}-{titleTooLongThreshold}";
                        break;
                    case "MetaDescriptionTooLong":
                        cachedHint.Title = cachedHint.Title.Replace("150", metaDescTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("150", metaDescTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        // The meta description predicates are matched by the literal field name
                        // "MetaDescriptionLength" rather than a nameof expression.
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "MetaDescriptionLength", StringComparison.Ordinal)).Value = metaDescTooLongThreshold;
                        break;
                    case "MetaDescriptionTooShort":
                        cachedHint.Title = cachedHint.Title.Replace("110", metaDescTooShortThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("110", metaDescTooShortThreshold.ToString(CultureInfo.InvariantCulture));
                        // With a short threshold of 110 the range is "1-109".
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "MetaDescriptionLength", StringComparison.Ordinal)).Value = $"1-{metaDescTooShortThreshold - 1}";
                        break;
                    case "MetaDescriptionLengthGood":
                        cachedHint.Title = cachedHint.Title.Replace("110", metaDescTooShortThreshold.ToString(CultureInfo.InvariantCulture)).Replace("150", metaDescTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Description = cachedHint.Description.Replace("110", metaDescTooShortThreshold.ToString(CultureInfo.InvariantCulture)).Replace("150", metaDescTooLongThreshold.ToString(CultureInfo.InvariantCulture));
                        // With the defaults this produces "110-170".
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "MetaDescriptionLength", StringComparison.Ordinal)).Value = $"{metaDescTooShortThreshold}-{metaDescTooLongThreshold}";
                        break;
                    case "Header1TooLong":
                        // Only the description carries the word count; the title is left unchanged
                        // for the H1 hints.
                        cachedHint.Description = cachedHint.Description.Replace("10", header1WordCountMaximum.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "Header1WordCount", StringComparison.Ordinal)).Value = header1WordCountMaximum;
                        break;
                    case "Header1TooShort":
                        cachedHint.Description = cachedHint.Description.Replace("3", header1WordCountMinimum.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "Header1WordCount", StringComparison.Ordinal)).Value = header1WordCountMinimum;

                        // The range written here replaces the number set just above, so the
                        // predicate ends as a string; with a minimum of 3 it is "1-2".
                        var predicate = cachedHint.Predicates.First(h => string.Equals(h.Field, "Header1WordCount", StringComparison.Ordinal));
                        predicate.Value = $"1-{header1WordCountMinimum-1}";
                        break;
                    case "Header1LengthGood":
                        cachedHint.Description = cachedHint.Description.Replace("3", header1WordCountMinimum.ToString(CultureInfo.InvariantCulture)).Replace("10", header1WordCountMaximum.ToString(CultureInfo.InvariantCulture));
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "Header1WordCount", StringComparison.Ordinal)).Value = header1WordCountMinimum;
                        // The second assignment leaves the range string; with the defaults that is
                        // "3-10".
                        cachedHint.Predicates.First(h => string.Equals(h.Field, "Header1WordCount", StringComparison.Ordinal)).Value = $"{header1WordCountMinimum}-{header1WordCountMaximum}";
                        break;
                }

                // Ignoring either the full id or the stripped id marks the hint, so an ignore
                // entry "Xyz" also covers "GA4Xyz".
                if (ignoredHintIds.Contains(cachedHint.Id) || ignoredHintIds.Contains(id))
                {
                    cachedHint.IsIgnored = true;
                }

                // Removing a name that the hint does not list is a no-op, so every name in the set
                // can be tried on every hint.
                if (organicTrafficColumnsToRemove != null && cachedHint.Columns != null)
                {
                    foreach (var columnToRemove in organicTrafficColumnsToRemove)
                        cachedHint.Columns.Remove(columnToRemove);
                }

                // The hint is cached before its counts are attached, so with zero total URLs it
                // stays in the list without counts, title fallback or custom columns.
                cachedHints.Add(cachedHint);

                // A crawl with no URLs skips all count lookups, leaving the counts at whatever
                // values the clone carried over.
                if (websiteAuditCrawl.HintStatistics.TotalUrls != 0)
                {
                    // The getter's boxed value is cast straight to int, so the matching
                    // HintStatistics property has to be an int or the cast throws.
                    if (HintStatisticsGetters.TryGetValue(id, out var getStatistics))
                    {
                        cachedHint.Urls = (int)getStatistics(hintStatistics);
                        // Previous figures are read only when a previous crawl exists and had
                        // URLs; the change is current minus previous, so 12 now against 20 before
                        // gives -8.
                        if (previousHintStatistics != null && previousHintStatistics.TotalUrls > 0)
                        {
                            cachedHint.PreviousUrls = (int)getStatistics(previousHintStatistics);
                            cachedHint.UrlsChange = cachedHint.Urls - cachedHint.PreviousUrls;
                        }
                    }

                    // Split counts use suffixed property names, for example
                    // "TitleTooLongIndexable" for the TitleTooLong hint.
                    var indexableStatId = id + "Indexable";
                    if (HintStatisticsGetters.TryGetValue(indexableStatId, out var getIndexableStats))
                    {
                        cachedHint.IndexableUrls = (int)getIndexableStats(hintStatistics);
                        if (previousHintStatistics != null && previousHintStatistics.TotalUrls > 0)
                        {
                            cachedHint.PreviousIndexableUrls = (int)getIndexableStats(previousHintStatistics);
                            cachedHint.IndexableUrlsChange = cachedHint.IndexableUrls - cachedHint.PreviousIndexableUrls;
                        }
                    }

                    var notIndexableStatId = id + "NotIndexable";
                    if (HintStatisticsGetters.TryGetValue(notIndexableStatId, out var getNotIndexableStats))
                    {
                        cachedHint.NotIndexableUrls = (int)getNotIndexableStats(hintStatistics);
                        if (previousHintStatistics != null && previousHintStatistics.TotalUrls > 0)
                        {
                            cachedHint.PreviousNotIndexableUrls = (int)getNotIndexableStats(previousHintStatistics);
                            cachedHint.NotIndexableUrlsChange = cachedHint.NotIndexableUrls - cachedHint.PreviousNotIndexableUrls;
                        }
                    }

                    var coverageStatId = id + "Coverage";
                    if (HintStatisticsGetters.TryGetValue(coverageStatId, out var getCoverageStats))
                    {
                        // Coverage is unboxed as decimal, so the "...Coverage" property must be a
                        // decimal.
                        cachedHint.Coverage = (decimal)getCoverageStats(hintStatistics);
                    }

                    if (cachedHint.Title.IsNullOrEmpty())
                    {
                        // Placeholder title so a hint with no title still shows its id in reports.
                        cachedHint.Title = "NO TITLE FOR " + id;
                    }

                    // Hints that name a custom column provider type get their column list from it,
                    // but only when a database session is available.
                    if (websiteAuditCrawl != null && processDatabaseSession != null && cachedHint.CustomColumnsTypeName.IsNotNullOrEmpty())
                    {
                        try
                        {
                            if (!customHintColumnsCache.TryGetValue(cachedHint.CustomColumnsTypeName, out var customizer))
                            {
                                // The type name is resolved only in the assembly that defines
                                // ICustomHintColumns; an unknown name yields null and
                                // CreateInstance then throws.
                                var target = typeof(ICustomHintColumns).Assembly.GetType(cachedHint.CustomColumnsTypeName);
                                customizer = (ICustomHintColumns)Activator.CreateInstance(target);
                                customHintColumnsCache[cachedHint.CustomColumnsTypeName] = customizer;
                            }

                            // The provider's list replaces the columns entirely, including any
                            // analytics columns removed above, and any failure is swallowed,
                            // leaving the earlier list in place.
                            cachedHint.Columns = customizer.GetColumns(websiteAuditCrawl, processDatabaseSession);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }

            sw.Stop();
            Log.Information("LoadCache {Operation} took {ElapsedMs}ms for {WebsiteAuditCrawlId}", "HintProcessingLoop", sw.ElapsedMilliseconds, websiteAuditCrawl.Id);
            sw.Restart();

            // Lost-and-found figures need a previous crawl with URLs and a session; any failure
            // inside is swallowed and the hints are stored without them.
            if (previousHintStatistics != null && previousHintStatistics.TotalUrls > 0 && processDatabaseSession != null)
            {
                try
                {
                    LoadLostAndFoundMetrics(websiteAuditCrawl, cachedHints, processDatabaseSession);
                }
                catch (Exception)
                {
                    // Lost and found is not critical; continue without it
                }
            }

            // The entry is added only once the list is complete, so lock-free readers see either
            // no entry or the finished list.
            Cached[websiteAuditCrawl.Id] = cachedHints;

            sw.Stop();
            // This reading covers the lost-and-found phase and the store, timed since the restart
            // after the hint loop.
            Log.Information("LoadCache {Operation} took {ElapsedMs}ms for {WebsiteAuditCrawlId}", "LostAndFoundMetrics", sw.ElapsedMilliseconds, websiteAuditCrawl.Id);
        }

        /// <summary>
        /// Attaches remained, added, new, removed and missing counts from a lost-and-found database
        /// that sits beside the crawl database, matching aggregates to hints by HintIndex.
        /// </summary>
        private static void LoadLostAndFoundMetrics(WebsiteAuditCrawl websiteAuditCrawl, List<Hint> hints, IProcessDatabaseSession processDatabaseSession)
        {
            // A DatabasePath with no directory part gives an empty result, and the metrics are
            // skipped.
            var crawlDir = Path.GetDirectoryName(websiteAuditCrawl.DatabasePath);
            if (string.IsNullOrEmpty(crawlDir))
            {
                return;
            }

            // The file name is fixed; when it does not exist nothing is queried and the hints keep
            // their default counts.
            var lostAndFoundPath = Path.Combine(crawlDir, "lost-and-found.db");
            if (!File.Exists(lostAndFoundPath))
            {
                return;
            }

            var query = new GetLostAndFoundHintAggregatesQuery(
                websiteAuditCrawl.Id,
                lostAndFoundPath);

            // The query runs through the crawl's session against the attached lost-and-found file.
            var aggregates = processDatabaseSession.QueryWithAttach(query);
            if (aggregates == null || aggregates.Count == 0)
            {
                return;
            }

            // ToDictionary throws on a repeated HintIndex, which the caller's catch turns into
            // skipping the metrics.
            var lookup = aggregates.ToDictionary(a => a.HintIndex);

            foreach (var hint in hints)
            {
                // Hints without a HintIndex cannot be matched and keep their defaults.
                if (!hint.HintIndex.HasValue)
                {
                    continue;
                }

                if (lookup.TryGetValue(hint.HintIndex.Value, out var aggregate))
                {
                    hint.LostAndFoundRemainedCount = aggregate.RemainedCount;
                    hint.LostAndFoundAddedCount = aggregate.AddedCount;
                    hint.LostAndFoundNewCount = aggregate.NewCount;
                    hint.LostAndFoundRemovedCount = aggregate.RemovedCount;
                    hint.LostAndFoundMissingCount = aggregate.MissingCount;
                }
            }
        }
        

        /// <summary>
        /// Scans the global catalogue rather than a crawl's cached copies; LoadCache sets
        /// UrlsChange only on the copies, so this reflects the values held by the static hints.
        /// </summary>
        public static List<Hint> ChangedHints()
        {
            var changedHints = new List<Hint>();

            foreach (var hint in Hints)
            {
                if (hint.UrlsChange == 0)
                {
                    continue;
                }

                changedHints.Add(hint);
            }

            return changedHints;
        }

        /// <summary>
        /// Shallow-clones the hint and deep-copies its mutable fields so the caller can safely modify the result
        /// without aliasing the cached original.
        /// And apply utm params at the same time.
        /// </summary>
        private static Hint CopyHint(Hint src, LicenseType licenseType)
        {
            // The clone gets new lists, but the items in them are the same objects, so changing a
            // Predicate on the copy also changes the cached hint.
            var hint = src.ShallowClone();
            DeepCopyMutableFields(hint, licenseType);
            return hint;
        }

        /// <summary>
        /// Deep-copies the mutable collection fields of the hint and rewrites the utm
        /// link params based on the provided license type.
        /// </summary>
        private static void DeepCopyMutableFields(Hint hint, LicenseType licenseType)
        {
            // Each list is copied with ToList, and a null list stays null.
            hint.Columns = hint.Columns?.ToList();
            hint.Predicates = hint.Predicates?.ToList();
            hint.Sort = hint.Sort?.ToList();
            hint.ActCodes = hint.ActCodes?.ToList();
            hint.Disabilities = hint.Disabilities?.ToList();
            hint.Categories = hint.Categories?.ToList();
            hint.ColumnGroups = hint.ColumnGroups?.ToList();

            // Both links are rewritten on the copy only; the cached hint keeps its untagged links.
            hint.InformationUrl = AppendUtmParams(hint.InformationUrl, licenseType);
            hint.KnowledgeBaseUrl = AppendUtmParams(hint.KnowledgeBaseUrl, licenseType);
        }

        private static string AppendUtmParams(string url, LicenseType licenseType)
        {
            // Empty links and links that already contain utm_source are returned unchanged, so
            // copying an already tagged hint does not add the parameters twice.
            if (url.IsNullOrEmpty() || url.Contains("utm_source"))
            {
                return url;
            }

            // The campaign value is the license type name in lower case, for example "pro" for
            // LicenseType.Pro.
            var utmCampaign = licenseType.ToString().ToLower();

            // Without a fragment the parameters are appended with a '?' separator, giving a link
            // that ends in "?utm_source=app&utm_medium=hints&utm_campaign=pro" for a Pro license.
            if (!url.Contains('#'))
            {
                return url + $"?utm_source=app&utm_medium=hints&utm_campaign={utmCampaign}";
            }

            // Insert UTM parameters before the fragment identifier.
            var uri = new Uri(url);
            // With a fragment the link is rebuilt so the parameters sit before it: '&' when the
            // text already contains '?', otherwise '?'. new Uri above throws on a relative link,
            // and that exception reaches the caller that copied the hint.
            var separator = url.Contains('?') ? "&" : "?";

            // Uri.Fragment includes the leading '#', so it is appended as is after the parameters.
            return $"{uri.Scheme}://{uri.Authority}{uri.PathAndQuery}{separator}utm_source=app&utm_medium=hints&utm_campaign={utmCampaign}{uri.Fragment}";
        }

        /// <summary>
        /// Collects the UrlType values named by any predicate on the UrlType field; the field name
        /// and the enum names both match case-insensitively, unknown names are dropped, and values
        /// from several predicates are concatenated, including repeats.
        /// </summary>
        private static List<Core.WebsiteAuditor.Urls.UrlType> ExtractUrlTypesFromPredicates(Hint hint)
        {
            var urlTypes = new List<Core.WebsiteAuditor.Urls.UrlType>();
            
            if (hint.Predicates == null || hint.Predicates.Count == 0)
                return urlTypes;
                
            foreach (var predicate in hint.Predicates)
            {
                if (string.Equals(predicate.Field, nameof(UrlResource.UrlType), StringComparison.OrdinalIgnoreCase))
                {
                    var urlTypesValue = predicate.Value?.ToString();
                    if (!string.IsNullOrEmpty(urlTypesValue))
                    {
                        // Handle comma-separated values (e.g., "Internal,External" or "External,Resource")
                        var urlTypeStrings = urlTypesValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
                        foreach (var urlTypeString in urlTypeStrings)
                        {
                            if (Enum.TryParse<Core.WebsiteAuditor.Urls.UrlType>(urlTypeString.Trim(), true, out var urlType))
                            {
                                urlTypes.Add(urlType);
                            }
                        }
                    }
                }
            }
            
            return urlTypes;
        }

        /// <summary>
        /// The per-crawl cached hint list. A miss (LoadCache not yet run, or an unknown crawl) throws rather than
        /// falling back to the global static list.
        /// </summary>
        private List<Hint> CachedHints =>
            Cached.TryGetValue(_websiteAuditCrawl.Id, out var hints)
                ? hints
                : throw new KeyNotFoundException($"The hints cache has no entry for website audit crawl {_websiteAuditCrawl.Id}.");

        /// <summary>
        /// Returns a copy from the crawl's cache when there is one; without a crawl, with crawl id
        /// 0 or before LoadCache, it returns the global catalogue object itself, uncopied and
        /// without UTM parameters, or null when the id is unknown.
        /// </summary>
        public Hint Get(string id)
        {
            List<Hint> listToCopy;
            if (_websiteAuditCrawl == null || _websiteAuditCrawl.Id == 0 || !Cached.TryGetValue(_websiteAuditCrawl.Id, out listToCopy))
            {
                // No per-crawl cache to overlay (no crawl context yet, or nothing loaded): look the hint up
                // straight off the global static list.
                return Hints.FirstOrDefault(h => string.Equals(h.Id, id, StringComparison.Ordinal));
            }

            var hint = listToCopy.FirstOrDefault(h => string.Equals(h.Id, id, StringComparison.Ordinal));
            // On GA4 crawls a GA3-style id is retried with the "GA4" prefix, so asking for "Xyz"
            // returns "GA4Xyz" when only that variant is cached.
            if (hint == null && _websiteAuditCrawl.Settings.GoogleAnalyticsSettings is { IsVersion4: true })
            {
                hint = listToCopy.FirstOrDefault(h => string.Equals(h.Id, "GA4" + id, StringComparison.Ordinal));
            }

            // The hint passed here is null when neither lookup matched, and it goes to CopyHint
            // unchecked.
            return CopyHint(hint, _licenseType);
        }

        /// <summary>
        /// Copies each hint with UTM parameters for this instance's license, dropping Organic
        /// Search Traffic variants that do not match the crawl's GA version, the same test
        /// LoadCache applies.
        /// </summary>
        private List<Hint> CopyHints(IEnumerable<Hint> hints)
        {
            var copied = new List<Hint>();

            var isGA4Crawl = _websiteAuditCrawl.Settings.GoogleAnalyticsSettings is { IsVersion4: true };

            foreach (var hint in hints)
            {
                // GA3 / GA4 hint variants: when "GA4" data is present, ignore the GA3 organic traffic hints; 
                // when "GA3" data is present, ignore the GA4 organic traffic hints.
                if (string.Equals(hint.Section, "Organic Search Traffic", StringComparison.Ordinal))
                {
                    var isGa4Hint = hint.Id.StartsWith("GA4", StringComparison.Ordinal);
                    if ((!isGA4Crawl && isGa4Hint) || (isGA4Crawl && !isGa4Hint))
                    {
                        continue;
                    }
                }
                copied.Add(CopyHint(hint, _licenseType));
            }

            return copied;
        }

        /// <summary>
        /// Here we build up all the possible hint reports, and organise them in a specific logical order
        /// These can be used as part of the report, or to project a list of SEO related issues across
        /// </summary>
        public List<Hint> FetchSeoRelatedHints()
        {
            // Results are grouped by section in this fixed order; within a section they keep the
            // cached order, and only Hint-type entries are included.
            var hintList = new List<Hint>();

            // Throws KeyNotFoundException when LoadCache has not run for this crawl.
            var hints = CachedHints;

            // Internal
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Internal URLs", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // Links
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Links", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // Indexation
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Indexability", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // Redirects
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Redirects", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // On Page SEO
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "On Page", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // Duplicate content
            hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Duplicate Content", StringComparison.Ordinal) && h.Type == HintType.Hint));
            // Social
            if (_websiteAuditCrawl.Settings.DoSocial)
            {
                // Social, Rendered, AMP, International and XML Sitemaps hints are added only when
                // the crawl enabled the matching analysis.
                hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Social", StringComparison.Ordinal) && h.Type == HintType.Hint));
            }
            // Rendered
            if (_websiteAuditCrawl.Settings.DoResponseVsRender)
            {
                hintList.AddRange(hints.Where(h => string.Equals(h.Section, "Rendered", StringComparison.Ordinal) && h.Type == HintType.Hint));
            }
            // AMP
            if (_websiteAuditCrawl.Settings.DoAmpAnalysis)
            {
                hintList.AddRange(hints.Where(h => string.Equals(h.Section, "AMP", StringComparison.Ordinal) && h.Type == HintType.Hint));
            }
            // International
            if (_websiteAuditCrawl.Settings.DoInternationalAnalysis && _websiteAuditCrawl.HintStatistics.PossibleHreflangUrls > 0)
            {
                // International also needs at least one possible hreflang URL in the current
                // statistics.
                hintList.AddRange(hints.Where(h => string.Equals(h.Section, "International", StringComparison.Ordinal) && h.Type == HintType.Hint));
            }

            // XML Sitemaps
            if (_websiteAuditCrawl.Settings.CrawlSitemaps || _websiteAuditCrawl.Settings.DoSitemapAnalysis)
            {
                // Either crawling sitemaps or sitemap analysis is enough to include this section.
                hintList.AddRange(hints.Where(h => string.Equals(h.Section, "XML Sitemaps", StringComparison.Ordinal) && h.Type == HintType.Hint));
            }

            return CopyHints(hintList);
        }

        /// <summary>
        /// Returns copies of ten fixed hints in this order, with no Type check, so Filter-type
        /// entries are included; First throws InvalidOperationException when any of these ids is
        /// missing from the cache.
        /// </summary>
        public List<Hint> FetchTopSeoHints() {
            var hintList = new List<Hint>();
            var hints = CachedHints;

            hintList.Add(hints.First(h => string.Equals(h.Id, "InternalBrokenUrls", StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.ImagesWithoutAltText), StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.TitleEmpty), StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.TitleMissing), StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.UrlsWithMixedProtocols), StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, "OrphanedUrls", StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, "CanonicalPointsToNoindexUrls", StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, "ContainsInvalidHeadElements", StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.InternalRedirectedUrls), StringComparison.Ordinal)));
            hintList.Add(hints.First(h => string.Equals(h.Id, nameof(UrlHints.InternalBrokenRedirectUrls), StringComparison.Ordinal)));


            return CopyHints(hintList);
        }

        /// <summary>
        /// Matches the name against SubSection first and falls back to Section only when no
        /// Hint-type entry has that subsection, so a name used as both returns just the
        /// subsection's hints.
        /// </summary>
        public List<Hint> FetchSectionHints(string sectionName)
        {
            var hints = CachedHints;

            var sectionHints = hints.Where(h => string.Equals(h.SubSection, sectionName, StringComparison.Ordinal) && h.Type == HintType.Hint);
            if (!sectionHints.HasItems())
            {
                sectionHints = hints.Where(h => string.Equals(h.Section, sectionName, StringComparison.Ordinal) && h.Type == HintType.Hint);
            }

            return CopyHints(sectionHints);
        }

        /// <summary>
        /// Used for the h1 "Hint Reports" on the individual hint sections
        /// </summary>
        public List<Hint> FetchSectionHints(string sectionName, string subSectionName)
        {
            var hints = CachedHints;

            if (subSectionName.IsNotNullOrEmpty() && sectionName.IsNotNullOrEmpty())
            {
                return CopyHints(hints.Where(h => string.Equals(h.Section, sectionName, StringComparison.Ordinal) && string.Equals(h.SubSection, subSectionName, StringComparison.Ordinal) && h.Type == HintType.Hint));
            }

            if (sectionName.IsNotNullOrEmpty())
            {
                return CopyHints(hints.Where(h => string.Equals(h.Section, sectionName, StringComparison.Ordinal) && h.Type == HintType.Hint));
            }

            return new List<Hint>();
        }

        /// <summary>
        /// Same subsection-then-section lookup as FetchSectionHints, restricted to ChildHint
        /// entries.
        /// </summary>
        public List<Hint> FetchSectionChildHints(string sectionName)
        {
            var hints = CachedHints;

            var sectionHints = hints.Where(h => string.Equals(h.SubSection, sectionName, StringComparison.Ordinal) && h.Type == HintType.ChildHint);
            if (!sectionHints.HasItems())
            {
                sectionHints = hints.Where(h => string.Equals(h.Section, sectionName, StringComparison.Ordinal) && h.Type == HintType.ChildHint);
            }

            return CopyHints(sectionHints);
        }

        /// <summary>
        /// Same lookup again, restricted to Insight entries.
        /// </summary>
        public List<Hint> FetchSectionInsights(string sectionName)
        {
            var hints = CachedHints;

            var sectionHints = hints.Where(h => string.Equals(h.SubSection, sectionName, StringComparison.Ordinal) && h.Type == HintType.Insight);
            if (!sectionHints.HasItems())
            {
                sectionHints = hints.Where(h => string.Equals(h.Section, sectionName, StringComparison.Ordinal) && h.Type == HintType.Insight);
            }

            return CopyHints(sectionHints);
        }

        /// <summary>
        /// Used by all legacy report types to build up the report, grouped by Section
        /// </summary>
        public IDictionary<string, List<Hint>> FetchHintsGrouped() {
            // Groups Hint-type entries by section, keyed ordinally. Crawls of major version 5 or
            // later drop the Page Speed and Front-end sections, older crawls drop Performance, and
            // the entries are copied with UTM parameters.
            var sectionHints = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

            var allHints = this.FetchAll();
            var isGA4Crawl = _websiteAuditCrawl.Settings.GoogleAnalyticsSettings is { IsVersion4: true };
            for (var i = 0; i < allHints.Count; i++)
            {
                var hint = allHints[i];

                // GA3 / GA4 hint variants: when "GA4" data is present, ignore the GA3 organic traffic hints; 
                // when "GA3" data is present, ignore the GA4 organic traffic hints.
                if (string.Equals(hint.Section, "Organic Search Traffic", StringComparison.Ordinal))
                {
                    var isGa4Hint = hint.Id.StartsWith("GA4", StringComparison.Ordinal);
                    if ((!isGA4Crawl && isGa4Hint) || (isGA4Crawl && !isGa4Hint))
                    {
                        continue;
                    }
                }

                if (_websiteAuditCrawl.VersionMajor >= 5)
                {
                    if (hint.Section == "Page Speed")
                    {
                        continue;
                    }
                    if (hint.Section == "Front-end")
                    {
                        continue;
                    }
                }
                else if (hint.Section == "Performance")
                {
                    continue;
                }

                var section = hint.Section;
                if (!sectionHints.ContainsKey(section))
                {
                    sectionHints.Add(section, new List<Hint>());
                }

                // Lists are created on the first hint of each section, so empty sections never
                // appear as keys.
                sectionHints[section].Add(CopyHint(hint, _licenseType));
            }

            return sectionHints;
        }

        public List<Hint> FetchHints(List<string> hintIds)
        {
            // Returns the cached objects themselves, not copies, in cache order rather than the
            // order of hintIds; a repeated id in hintIds still yields one entry, and all hint
            // types are included.
            return CachedHints.Where(h => hintIds.Contains(h.Id, StringComparer.Ordinal)).ToList();
        }

        /// <summary>
        /// Gets the valid hints that are shown in reports.
        /// </summary>
        public List<Hint> FetchHints()
        {
            // Only Hint-type entries, each copied with UTM parameters.
            return CopyHints(CachedHints.Where(h => h.Type == HintType.Hint));
        }


        /// <summary>
        /// Returns the cached list itself, Filter entries included, so changes to it affect every
        /// later reader; an unknown crawl gets a new empty list instead of an exception.
        /// </summary>
        public static List<Hint> FetchAll(long websiteAuditCrawlId)
        {
            if (!Cached.TryGetValue(websiteAuditCrawlId, out var s))
            {
                return new List<Hint>();
            }

            return s;
        }

        /// <summary>
        /// A list of all the hints including insights.
        /// </summary>
        public List<Hint> FetchHintsAndInsights()
        {
            // Returns cached objects without copying, so changes made by a caller persist in the
            // cache.
            return CachedHints.Where(h => h.Type == HintType.Hint || h.Type == HintType.Insight).ToList();
        }

        /// <summary>
        /// A list of all the hints (the real actionable ones), used elsewhere.
        /// </summary>
        public List<Hint> FetchAll()
        {
            // Cached objects again, Hint type only; FetchHintsGrouped relies on this and copies
            // the entries itself.
            return CachedHints.Where(h => h.Type == HintType.Hint).ToList();
        }

        /// <summary>
        /// Support tables via data builder
        /// </summary>
        public IEnumerable<Hint> FetchByType(HintType type)
        {
            // Lazily evaluated: the filter runs against the cache each time the result is
            // enumerated, and Display comes from CanIncludeHint at load time.
            return CachedHints.Where(h => h.Type == type && h.Display);
        }

        public List<Hint> FetchAllExcludingIgnored()
        {
            // Hint-type cached entries, minus those LoadCache marked as ignored.
            return CachedHints.Where(h => h.Type == HintType.Hint && h.IsIgnored == false).ToList();
        }

        /// <summary>
        /// Builds the cache on demand with this instance's license type; a null session means
        /// custom columns and lost-and-found metrics are skipped during that build. The result
        /// contains copies of every cached hint, Filter entries included.
        /// </summary>
        public List<Hint> FetchAllHints(IProcessDatabaseSession processDatabaseSession = null)
        {
            if (!Cached.TryGetValue(_websiteAuditCrawl.Id, out var hints))
            {
                LoadCache(_websiteAuditCrawl, processDatabaseSession, _licenseType);
                // Falls back to an empty list if the entry is still missing after loading.
                if (!Cached.TryGetValue(_websiteAuditCrawl.Id, out hints)) {
                    return new List<Hint>();
                }
            }
            return CopyHints(hints);
        }

        #region Hint display toggling
        
        /// <summary>
        /// Calling any static member forces the static constructor, so this empty method is enough
        /// to load the catalogue ahead of time.
        /// </summary>
        public static void Init() {}

        /// <summary>
        /// Tests to see if a hint will be viewable based on settings and calculated stats. Some hints need have their
        /// report disabled based on crawl type.
        /// </summary>        
        public static bool CanIncludeHint(WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics, Hint hint, bool isHtmlTemplate = false)
        {
            // Special case ignore broken links
            if (string.Equals(hint.Id, "Uncrawled URLs", StringComparison.Ordinal))
            {
                // A hint with the id "Uncrawled URLs" is never shown.
                return false;
            }

            // Mismatched Organic Search Traffic variants are rejected here as well, so Display is
            // false for them.
            bool isGA4Crawl = settings.GoogleAnalyticsSettings is { IsVersion4: true };

            // GA3 / GA4 hint variants: when "GA4" data is present, ignore the GA3 organic traffic hints; 
            // when "GA3" data is present, ignore the GA4 organic traffic hints.

            if (string.Equals(hint.Section, "Organic Search Traffic", StringComparison.Ordinal))
            {
                var isGa4Hint = hint.Id.StartsWith("GA4", StringComparison.Ordinal);
                if ((!isGA4Crawl && isGa4Hint) || (isGA4Crawl && !isGa4Hint))
                {
                    return false;
                }
            }

            // Accessibility hints are decided by the accessibility settings.
            if (string.Equals(hint.Section, "Accessibility", StringComparison.Ordinal) && settings.DoAccessibility)
            {
                // With accessibility enabled, accessibility hints are decided only by standard and
                // engine; with it disabled they fall through to the section check, which rejects
                // the Accessibility section.
                return IncludeAccessibilityHint(hint, settings);
            }

            // Since both versions are supported atm the version parmeter should be 5

            return CanIncludeHintSection(settings, hintStatistics, hint.Section, isHtmlTemplate, 5);
        }

        /// <summary>
        /// Test for irrelevant hints
        /// </summary>
        public static bool CanIncludeHintSection(WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics, string hintSection,
            bool isHtmlTemplate = false, int version = 5)
        {
            // True only when analytics or search console is on and there was at least one organic
            // visit; null statistics make the comparison false.
            bool organicVisitsFound = (settings.DoGoogleAnalytics || settings.DoGoogleSearchConsole) &&
                                      hintStatistics?.TotalOrganicVisits > 0;

            // The listed SEO sections require the SEO audit; passing this switch only means the
            // later checks still apply.
            switch (hintSection)
            {
                case "Internal URLs":
                case "External URLs":
                case "Indexation":
                case "Indexability":
                case "On Page":
                case "Redirects":
                case "Links":
                case "Duplicate Content":
                case "Social":
                {
                    if (!settings.DoSeoAudit)
                    {
                        return false;
                    }
                }
                    break;
            }

            // Links additionally need link analysis, Duplicate Content needs duplicate content
            // analysis, and Social needs social analysis.
            if (string.Equals(hintSection, "Links", StringComparison.Ordinal) && !settings.DoLinkAnalysis)
            {
                return false;
            }

            if (string.Equals(hintSection, "Duplicate Content", StringComparison.Ordinal) && !settings.DoDuplicateContent)
            {
                return false;
            }

            if (string.Equals(hintSection, "Social", StringComparison.Ordinal) && !settings.DoSocial)
            {
                return false;
            }

            // Sitemap and resource sections are also hidden from HTML templates whatever the
            // settings.
            if (string.Equals(hintSection, "XML Sitemaps", StringComparison.Ordinal) && (!settings.DoSitemapAnalysis || isHtmlTemplate))
            {
                return false;
            }

            if (string.Equals(hintSection, "Resources", StringComparison.Ordinal) && (!settings.DoResourceAnalysis || isHtmlTemplate))
            {
                return false;
            }

            if (string.Equals(hintSection, "International", StringComparison.Ordinal))
            {
                // The hreflang count must be exactly zero to hide the section; null statistics
                // make the comparison false, so only the setting decides.
                if (hintStatistics?.UrlsWithHreflangAnnotations == 0 || !settings.DoInternationalAnalysis)
                    return false;
            }

            if (string.Equals(hintSection, "AMP", StringComparison.Ordinal))
            {
                // AMP follows the same null rule, and is also hidden from HTML templates.
                if (hintStatistics?.AmpUrls == 0 || !settings.DoAmpAnalysis || isHtmlTemplate)
                    return false;
            }

            // Page Speed and Front-end sections are always rejected, so their hints never count as
            // displayable.
            if (string.Equals(hintSection, "Page Speed", StringComparison.Ordinal))
            {
                return false;
            }

            if (string.Equals(hintSection, "Front-end", StringComparison.Ordinal))
            {
                return false;
            }

            // Performance and Mobile Friendly both depend on the front-end setting.
            if (string.Equals(hintSection, "Performance", StringComparison.Ordinal) && !settings.DoFrontend)
            {
                return false;
            }


            if (string.Equals(hintSection, "Mobile Friendly", StringComparison.Ordinal) && !settings.DoFrontend)
            {
                return false;
            }

            if (string.Equals(hintSection, "Security", StringComparison.Ordinal))
            {
                if (!settings.DoSecurity)
                {
                    return false;
                }
            }

            if (string.Equals(hintSection, "Accessibility", StringComparison.Ordinal))
            {
                // Accessibility needs the setting and, for the Chrome engine, at least one scored
                // hint in the global catalogue.
                if (!settings.DoAccessibility || !EngineChecksAnyAccessibilityHint(settings, Hints))
                {
                    return false;
                }
            }

            // Organic traffic hints need organic visits, as computed at the top of the method.
            if (string.Equals(hintSection, "Organic Search Traffic", StringComparison.Ordinal) && !organicVisitsFound)
            {
                return false;
            }

            // Any section not named above, such as "Rendered" or "Canonical", is allowed.
            return true;
        }

        /// <summary>
        /// Recomputes the pass and fail tallies on the given statistics object in place; a hint
        /// passes when its statistic is 0 and fails otherwise.
        /// </summary>
        public static void UpdatesTotals(WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics)
        {
            // Counts come from the global catalogue, so IsIgnored here is the value held by the
            // static hints, not the flag LoadCache sets on per-crawl copies.
            var hints = Hints.Where(h => h.Type == HintType.Hint);

            // Pre-cache values for better performance
             FastReflection.GetAllPropertyGetters<HintStatistics>();

            // add the totals as fields the template can use
            hintStatistics.PassedHints = 0;
            hintStatistics.Hints = 0;
            hintStatistics.SeoReportPassedHints = 0;
            hintStatistics.SeoReportHints = 0;
            hintStatistics.RedirectsPassedHints = 0;
            hintStatistics.RedirectsHints = 0;
            hintStatistics.IndexabilityPassedHints = 0;
            hintStatistics.IndexabilityHints = 0;
            hintStatistics.CanonicalPassedHints = 0;
            hintStatistics.CanonicalHints = 0;
            hintStatistics.RobotsPassedHints = 0;
            hintStatistics.RobotsHints = 0;
            hintStatistics.InternalUrlsPassedHints = 0;
            hintStatistics.InternalUrlsHints = 0;
            hintStatistics.ExternalUrlsPassedHints = 0;
            hintStatistics.ExternalUrlsHints = 0;
            hintStatistics.InternationalPassedHints = 0;
            hintStatistics.InternationalHints = 0;
            hintStatistics.FrontendPassedHints = 0;
            hintStatistics.FrontendHints = 0;
            hintStatistics.PageSpeedPassedHints = 0;
            hintStatistics.PageSpeedHints = 0;
            hintStatistics.PerformancePassedHints = 0;
            hintStatistics.PerformanceHints = 0;
            hintStatistics.MobileFriendlyPassedHints = 0;
            hintStatistics.MobileFriendlyHints = 0;
            hintStatistics.SecurityHints = 0;
            hintStatistics.AccessibilityHints = 0;
            hintStatistics.LinksPassedHints = 0;
            hintStatistics.LinksHints = 0;
            hintStatistics.OnPagePassedHints = 0;
            hintStatistics.OnPageHints = 0;
            hintStatistics.SeoHints = 0;
            hintStatistics.HtmlPassedHints = 0;
            hintStatistics.HtmlHints = 0;
            hintStatistics.DuplicateContentPassedHints = 0;
            hintStatistics.DuplicateContentHints = 0;
            hintStatistics.SocialPassedHints = 0;
            hintStatistics.SocialHints = 0;
            hintStatistics.ResourcesPassedHints = 0;
            hintStatistics.ResourcesHints = 0;
            hintStatistics.OrganicSearchTrafficPassedHints = 0;
            hintStatistics.OrganicSearchTrafficHints = 0;
            hintStatistics.XmlSitemapsPassedHints = 0;
            hintStatistics.XmlSitemapsHints = 0;

            // Each counted hint adds to the overall totals and to exactly one per-section pair,
            // plus the SEO report pair for the listed sections.
            foreach (var hint in hints)
            {
                // Skip ignored hints.
                if (hint.IsIgnored || settings.IgnoredHintIds.Contains(hint.Id) || settings.IgnoredHintIds.Contains(hint.GetHintId()))
                {
                    continue;
                }

                // Hints whose id has no HintStatistics property of the same name are not counted
                // anywhere.
                var key = hint.GetHintId();
                if (HintStatisticsGetters.TryGetValue(key, out var getStatistics))
                {
                    var section = hint.Section;
                    var subSection = hint.SubSection;

                    // The display check runs after the getter match, so hidden hints add to no
                    // counter at all.
                    if (!CanIncludeHint(settings, hintStatistics, hint))
                    {
                        continue;
                    }

                    // Any non-zero value is a failure, so a statistic of 7 adds one to Hints and
                    // one to the section's fail counter.
                    int statistic = (int)getStatistics(hintStatistics);
                    if (statistic == 0)
                    {
                        hintStatistics.PassedHints++;
                    }
                    else
                    {
                        hintStatistics.Hints++;
                    }

                    // These eleven sections also feed the SEO report totals, in addition to their
                    // own section counters below.
                    switch (section)
                    {
                        case "AMP":
                        case "Indexability":
                        case "XML Sitemaps":
                        case "Internal URLs":
                        case "International":
                        case "Links":
                        case "On Page":
                        case "Redirects":
                        case "Duplicate Content":
                        case "Social":
                        case "Rendered":
                            if (statistic == 0)
                            {
                                hintStatistics.SeoReportPassedHints++;
                            }
                            else
                            {
                                hintStatistics.SeoReportHints++;
                            }

                            break;
                    }

                    // The else-if chain gives each hint at most one section counter; a section not
                    // listed only affects the overall and SEO report totals.
                    if (string.Equals(section, "Redirects", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.RedirectsPassedHints++;
                        }
                        else
                        {
                            hintStatistics.RedirectsHints++;
                        }
                    }
                    else if (string.Equals(section, "Indexability", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.IndexabilityPassedHints++;
                        }
                        else
                        {
                            hintStatistics.IndexabilityHints++;
                        }
                    }
                    else if (string.Equals(section, "Canonical", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.CanonicalPassedHints++;
                        }
                        else
                        {
                            hintStatistics.CanonicalHints++;
                        }
                    }
                    else if (string.Equals(section, "Robots", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.RobotsPassedHints++;
                        }
                        else
                        {
                            hintStatistics.RobotsHints++;
                        }
                    }
                    else if (string.Equals(section, "Internal URLs", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.InternalUrlsPassedHints++;
                        }
                        else
                        {
                            hintStatistics.InternalUrlsHints++;
                        }
                    }
                    else if (string.Equals(section, "External URLs", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.ExternalUrlsPassedHints++;
                        }
                        else
                        {
                            hintStatistics.ExternalUrlsHints++;
                        }
                    }
                    else if (string.Equals(section, "International", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.InternationalPassedHints++;
                        }
                        else
                        {
                            hintStatistics.InternationalHints++;
                        }
                    }
                    else if (string.Equals(section, "Front-end", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.FrontendPassedHints++;
                        }
                        else
                        {
                            hintStatistics.FrontendHints++;
                        }
                    }
                    else if (string.Equals(section, "Page Speed", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.PageSpeedPassedHints++;
                        }
                        else
                        {
                            hintStatistics.PageSpeedHints++;
                        }
                    }
                    else if (string.Equals(section, "Performance", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.PerformancePassedHints++;
                        }
                        else
                        {
                            hintStatistics.PerformanceHints++;
                        }
                    }
                    else if (string.Equals(section, "Mobile Friendly", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.MobileFriendlyPassedHints++;
                        }
                        else
                        {
                            hintStatistics.MobileFriendlyHints++;
                        }
                    }
                    else if (string.Equals(section, "Security", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.SecurityPassedHints++;
                        }
                        else
                        {
                            hintStatistics.SecurityHints++;
                        }
                    }
                    else if (string.Equals(section, "Accessibility", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.AccessibilityPassedHints++;
                        }
                        else
                        {
                            hintStatistics.AccessibilityHints++;
                        }
                    }
                    else if (string.Equals(section, "Links", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.LinksPassedHints++;
                        }
                        else
                        {
                            hintStatistics.LinksHints++;
                        }
                    }
                    else if (string.Equals(section, "On Page", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.OnPagePassedHints++;
                        }
                        else
                        {
                            hintStatistics.OnPageHints++;
                        }

                        // On Page hints are further split by subsection: "SEO" and "HTML" have
                        // their own pass and fail counters.
                        if (string.Equals(subSection, "SEO", StringComparison.Ordinal))
                        {
                            if (statistic == 0)
                            {
                                hintStatistics.SeoPassedHints++;
                            }
                            else
                            {
                                hintStatistics.SeoHints++;
                            }
                        }
                        else if (string.Equals(subSection, "HTML", StringComparison.Ordinal))
                        {
                            if (!string.Equals(section, "Front-end", StringComparison.Ordinal))
                            {

                                if (statistic == 0)
                                {
                                    hintStatistics.HtmlPassedHints++;
                                }
                                else
                                {
                                    hintStatistics.HtmlHints++;
                                }
                            }
                        }
                    }
                    else if (string.Equals(section, "Duplicate Content", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.DuplicateContentPassedHints++;
                        }
                        else
                        {
                            hintStatistics.DuplicateContentHints++;
                        }
                    }
                    else if (string.Equals(section, "Social", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.SocialPassedHints++;
                        }
                        else
                        {
                            hintStatistics.SocialHints++;
                        }
                    }
                    else if (string.Equals(section, "Resources", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.ResourcesPassedHints++;
                        }
                        else
                        {
                            hintStatistics.ResourcesHints++;
                        }
                    }
                    else if (string.Equals(section, "Organic Search Traffic", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.OrganicSearchTrafficPassedHints++;
                        }
                        else
                        {
                            hintStatistics.OrganicSearchTrafficHints++;
                        }
                    }
                    else if (string.Equals(section, "XML Sitemaps", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.XmlSitemapsPassedHints++;
                        }
                        else
                        {
                            hintStatistics.XmlSitemapsHints++;
                        }
                    }
                    else if (string.Equals(section, "Rendered", StringComparison.Ordinal))
                    {
                        if (statistic == 0)
                        {
                            hintStatistics.RenderedPassedHints++;
                        }
                        else
                        {
                            hintStatistics.RenderedHints++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a flat list of the standards covered by the given level, including the best practices.
        /// </summary>
        private static List<string> GetAccessibilityHintStandards(AxeTag axeTag, bool bestPractices)
        {
            // Standards are cumulative: each level includes every lower level of its own and
            // earlier WCAG versions, so wcag21aa yields four entries. An unrecognised tag yields
            // none, and "Best Practice" is appended when requested. The strings must equal the
            // hints' Categories exactly.
            var standards = new List<string>();

            switch (axeTag)
            {
                case AxeTag.wcag2a:
                    standards.Add("WCAG 2.0 (A)");
                    break;
                case AxeTag.wcag2aa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    break;
                case AxeTag.wcag2aaa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    standards.Add("WCAG 2.0 (AAA)");
                    break;
                case AxeTag.wcag21a:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    break;
                case AxeTag.wcag21aa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    standards.Add("WCAG 2.1 (AA)");
                    break;
                case AxeTag.wcag21aaa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    standards.Add("WCAG 2.1 (AA)");
                    standards.Add("WCAG 2.0 (AAA)");
                    standards.Add("WCAG 2.1 (AAA)");
                    break;
                case AxeTag.wcag22a:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    standards.Add("WCAG 2.2 (A)");
                    break;
                case AxeTag.wcag22aa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    standards.Add("WCAG 2.2 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    standards.Add("WCAG 2.1 (AA)");
                    standards.Add("WCAG 2.2 (AA)");
                    break;
                case AxeTag.wcag22aaa:
                    standards.Add("WCAG 2.0 (A)");
                    standards.Add("WCAG 2.1 (A)");
                    standards.Add("WCAG 2.2 (A)");
                    standards.Add("WCAG 2.0 (AA)");
                    standards.Add("WCAG 2.1 (AA)");
                    standards.Add("WCAG 2.2 (AA)");
                    standards.Add("WCAG 2.0 (AAA)");
                    standards.Add("WCAG 2.1 (AAA)");
                    standards.Add("WCAG 2.2 (AAA)");
                    break;
                default:
                    break;
            }

            if (bestPractices)
            {
                standards.Add("Best Practice");
            }

            return standards;
        }

        /// <summary>
        /// Gets accessibility hints based on the selected options from the accessibility settings dialog box.
        /// </summary>
        /// <param name="axeTag">One of the selected radio buttons (A, AA, AAA etc.)</param>
        /// <param name="bestPractices">Whether "Best Practice" checkbox is checked or not.</param>
        public static List<Hint> GetAccessibilityHints(AxeTag axeTag, bool bestPractices)
        {
            // Filters the global catalogue for Hint-type accessibility hints (section matched
            // case-insensitively) that have an external id and at least one category in the chosen
            // list; with wcag2a and no best practices only "WCAG 2.0 (A)" matches.
            var listOfStandards = GetAccessibilityHintStandards(axeTag, bestPractices);

            return Hints.Where(h =>
                    h.Type == HintType.Hint &&
                    h.Section.Equals("Accessibility", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(h.ExternalId) && h.Categories is { Count: > 0 } && h.Categories.Exists(listOfStandards.Contains))
                .ToList();
        }

        /// <summary>
        /// Scorer overload: selects the subset of the supplied hints to score.
        /// </summary>
        public static List<Hint> GetAccessibilityHints(IEnumerable<Hint> hints, WebsiteAuditCrawlSettings settings)
        {
            // Uses the process-wide set of implemented Chrome rules.
            return GetAccessibilityHints(hints, settings, ChromeAccessibilityRules.Implemented);
        }

        /// <param name="chromeImplemented">The set of Chrome (DevTools AX tree) rule ids whose detector exists.
        /// Null/empty means the predicate doesn't filter (see ChromeAccessibilityRules.IsImplemented).</param>
        internal static List<Hint> GetAccessibilityHints(IEnumerable<Hint> hints, WebsiteAuditCrawlSettings settings, IReadOnlySet<string> chromeImplemented)
        {
            // Without accessibility settings nothing is scored, so an empty list is returned.
            if (settings?.AxeSettings == null)
            {
                return new List<Hint>(0);
            }

            // Fills settings.AxeSettings.Standards if it is null; this changes the caller's
            // settings object, and a Standards list already present is used as is.
            BuildAxeSettingsStandards(settings);

            // "Applies to the chosen engine": a hint either applies to a specific engine (hints.json "engines") or — with its
            // "engines" absent — to every engine. So a 'Chrome'-only hint is skipped under 'Axe', and under 'Chrome'
            // only rules with a detector are scored.
            return hints.Where(h => IsScoredAccessibilityHint(h, settings, chromeImplemented)).ToList();
        }

        /// <summary>
        /// Standards + engine predicate shared by the scorer (GetAccessibilityHints) and
        /// the scorable flag (EngineChecksAnyAccessibilityHint): the hint is an Accessibility, standard-bearing Hint whose
        /// rule carries one of the configured standards, and (under the 'Chrome' engine) is a Chrome rule with a detector.
        /// </summary>
        private static bool IsScoredAccessibilityHint(Hint hint, WebsiteAuditCrawlSettings settings, IReadOnlySet<string> chromeImplemented)
            => hint.Type == HintType.Hint
            && hint.Section.Equals("Accessibility", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(hint.ExternalId)
            && hint.Categories is { Count: > 0 }
            && hint.Categories.Exists(cat => settings.AxeSettings.Standards.Contains(cat, StringComparer.Ordinal))
            && AppliesToEngine(hint, settings.AxeSettings.Engine, chromeImplemented);

        /// <summary>
        /// Whether the configured engine scores at least one Accessibility Hint.
        /// </summary>
        internal static bool EngineChecksAnyAccessibilityHint(WebsiteAuditCrawlSettings settings, IEnumerable<Hint> hints)
            => EngineChecksAnyAccessibilityHint(settings, hints, ChromeAccessibilityRules.Implemented);

        /// <summary>
        /// Any engine other than Chrome, including null settings, returns true without looking at
        /// the hints; Chrome returns true only when some hint passes the full scoring predicate.
        /// </summary>
        internal static bool EngineChecksAnyAccessibilityHint(WebsiteAuditCrawlSettings settings, IEnumerable<Hint> hints, IReadOnlySet<string> chromeImplemented)
        {
            if (settings?.AxeSettings?.Engine != AccessibilityEngine.Chrome)
            {
                return true; // axe: every configured standard is in axe's own list
            }
            if (hints == null)
            {
                // No list to match: nothing is checked.
                return false;
            }
            // Standards must be filled before the predicate reads them; settings cannot be null on
            // this path because the engine matched Chrome.
            BuildAxeSettingsStandards(settings);
            return hints.Any(h => IsScoredAccessibilityHint(h, settings, chromeImplemented)); // Chrome: needs a scored, engine-applying hint
        }

        /// <summary>
        /// Whether a hint applies to the chosen engine (hints.json "engines"): a hint with "engines" absent applies to every
        /// engine; hint.Engines is matched against the engine name case-insensitively, and the 'Chrome'
        /// engine additionally requires a detector (chromeImplemented).
        /// </summary>
        internal static bool AppliesToEngine(Hint hint, AccessibilityEngine engine, IReadOnlySet<string> chromeImplemented)
            => (hint.Engines == null || hint.Engines.Exists(e => string.Equals(e, engine.ToString(), StringComparison.OrdinalIgnoreCase)))
            && (engine != AccessibilityEngine.Chrome || (!string.IsNullOrEmpty(hint.ExternalId) && ChromeAccessibilityRules.IsImplemented(hint.ExternalId, chromeImplemented)));

        /// <summary>
        /// Returns false when accessibility settings are missing; any exception is written to the
        /// console and also yields false.
        /// </summary>
        private static bool IncludeAccessibilityHint(Hint hint, WebsiteAuditCrawlSettings settings)
        {
            try
            {
                if (settings?.AxeSettings == null)
                {
                    return false;
                }
                BuildAxeSettingsStandards(settings);
                // Uses the same test as the scorer, so a shown accessibility hint is always one
                // that would be scored.
                return IsScoredAccessibilityHint(hint, settings, ChromeAccessibilityRules.Implemented); // same gate as the scorer; Chrome-only & unimplemented rules are skipped (see AppliesToEngine)

            } catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return false;
        }

        /// <summary>
        /// Builds the Standards list only once per settings object; later changes to Standard or
        /// BestPractices are not seen while Standards is non-null. Callers check that AxeSettings
        /// is non-null before calling.
        /// </summary>
        private static void BuildAxeSettingsStandards(WebsiteAuditCrawlSettings settings)
        {
            if(settings.AxeSettings.Standards == null)
            {
                // normalise the AxeSettings object
                var standard = settings?.AxeSettings?.Standard ?? AxeTag.wcag21a;
                // For example, a null Standard with BestPractices set gives "WCAG 2.0 (A)", "WCAG
                // 2.1 (A)" and "Best Practice".
                var bestPractices = settings.AxeSettings?.BestPractices ?? false;

                settings.AxeSettings.Standards = GetAccessibilityHintStandards(standard, bestPractices);
            }           
        }

        /// <summary>
        /// Gets columns from a hint
        /// </summary>
        public static List<string> GetHintColumns(Hint hint)
        {
            // Returns a new list, so callers can change it without touching the hint; it is empty
            // when HasItems is false for the hint's columns.
            List<string> columns = new List<string>();

            if (hint.Columns.HasItems() && hint.Columns.HasItems())
            {
                columns.AddRange(hint.Columns);
            }

            return columns;
        }

        #endregion
    }
}
