/*
 * Computes a bitfield per crawled URL that marks which hints and insights fire, and keeps running
 * counts for the whole audit and for each stored HTML template. Construction loads the crawl's
 * hint cache and sizes the counters from HintIndexManager.MaxIndex. When a database session
 * exists, it also loads templates. SetUrlHints is then called once per URL: each triggered hint
 * sets a bit in the returned bytes and increments the audit counts. For URLs with a tracked
 * template, it also updates that template's own counts and bitfield. Afterwards
 * BuildAuditHintStatistics and BuildHtmlTemplateHintStatisticsAndScores turn the accumulated
 * counts into HintStatistics, and the latter also scores and persists templates.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Hints.Analysis;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
namespace Dalrotix.Core.Hints.Urls;
/// <summary>
/// Holds mutable per-crawl counters, so one instance serves one crawl and its calls accumulate
/// state; the shown code takes no locks.
/// </summary>
public sealed class UrlHintsService
{
    /// <summary>
    /// Each template is also passed to RepeatedEventLog.ShouldLog with the exception, so repeated
    /// failures of one kind can be kept out of the log.
    /// </summary>
    internal const string HtmlTemplatesUnreadableTemplate = "HTML templates could not be read for {WebsiteAuditCrawlId}; template hint statistics will be skipped";
    internal const string TemplateStatisticsFailedTemplate = "Error building HTML template hint statistics and scores for {WebsiteAuditCrawlId}";
    internal const string HintStatisticFailedTemplate = "Error building hint statistics for {HintId} in {WebsiteAuditCrawlId}";
    internal const string UrlHintsFailedTemplate = "An error occurred whilst building URL hints bitfield: {Url}";
    internal const string UrlTemplateHintsFailedTemplate = "Error setting HTML template {TemplateNumber} for {Url}";

    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IProcessDatabaseSession? _databaseSession;
    private readonly ILogger _logger;
    private readonly ArrayPool<byte> _arrayPool;
    private readonly RepeatedEventLog _repeatedEvents;

    /// <summary>
    /// Only the Hint and Insight types from the cache; set in Init and left unset if Init fails
    /// before reaching it.
    /// </summary>
    private ReadOnlyCollection<Hint> _hints;
    /// <summary>
    /// Bytes per bitfield: one bit per hint index, rounded up to whole bytes.
    /// </summary>
    private int _byteCount;
    /// <summary>
    /// Audit-wide number of URLs that triggered each hint index, indexed by HintIndex.
    /// </summary>
    private int[] _hintCounts;
    private Hint _internalUrlsHint;
    /// <summary>
    /// Keyed by TemplateNumber; each template carries its own counts and triggered-hint bitfield,
    /// which SetUrlHints updates in place.
    /// </summary>
    private readonly Dictionary<long, HtmlTemplate> _htmlTemplates = new();

    private int _hintCount;
    public int ByteCount => _byteCount;

    /// <summary>
    /// When repeatedEvents is null, RepeatedEventLog.None is used; Init runs here, so the instance
    /// is ready for SetUrlHints when construction returns.
    /// </summary>
    public UrlHintsService(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession? databaseSession, ILogger logger, RepeatedEventLog? repeatedEvents = null)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _databaseSession = databaseSession;
        _logger = logger.ForContext(GetType());
        _arrayPool = ArrayPool<byte>.Shared;
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

        Init();
    }

    private void Init()
    {
        // Exceptions are logged and not rethrown, so the constructor completes even when loading
        // fails, and any fields not yet assigned keep their defaults.
        try
        {
            HintsClient.LoadCache(_websiteAuditCrawl, _databaseSession, LicenseType.Free);
            _hints = HintsClient.FetchAll(_websiteAuditCrawl.Id).Where(hint => hint.Type is HintType.Hint or HintType.Insight).ToArray().AsReadOnly();

            // First throws when no IndexableHtmlUrls hint is present, which sends control to the
            // catch below before any counters are sized.
            _ = _hints.First(h => string.Equals(h.Id, "IndexableHtmlUrls", StringComparison.Ordinal));

            // Its predicates decide, per URL, whether the Indexable and NotIndexable variant bits
            // are considered at all.
            _internalUrlsHint = _hints.First(h => string.Equals(h.Id, "InternalUrls", StringComparison.Ordinal));

            // Sized from the highest index rather than the number of hints, so every index from 0
            // to MaxIndex has a slot; for example, MaxIndex 20 gives 21 counters and 3 bytes.
            _hintCount = HintIndexManager.MaxIndex + 1;
            _byteCount = GetByteCount(_hintCount);
            _hintCounts = new int[_hintCount];

            FetchHtmlTemplates();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An error occurred whilst initializing UrlHintBitfieldHelper for {WebsiteAuditCrawlId}",
                _websiteAuditCrawl.Id);
        }
    }

    private void FetchHtmlTemplates()
    {
        // Without a session no templates are loaded, so the template paths in SetUrlHints and
        // BuildHtmlTemplateHintStatisticsAndScores do nothing.
        if (_databaseSession is null)
        {
            return;
        }

        var results = _databaseSession.Query(new FetchTop100HtmlTemplatesQuery());
        if (results is null)
        {
            // If this returns null the template hint statistics will be
            // skipped for the crawl. Surface it at Warning so it isn't mistaken
            // for a fully-populated run.
            _logger.Warning(HtmlTemplatesUnreadableTemplate, _websiteAuditCrawl.Id);
            return;
        }

        foreach (var result in results)
        {
            // When two results share a TemplateNumber, the first one is kept.
            if (!_htmlTemplates.ContainsKey(result.TemplateNumber))
            {
                // Counts and bitfield are allocated at this crawl's sizes before Deserialize runs,
                // so every template uses the same index range as the audit-wide counters.
                result.HintCounts = new int[_hintCount];
                result.TriggeredHints = new byte[_byteCount];
                result.Deserialize();
                _htmlTemplates.Add(result.TemplateNumber, result);
            }
        }
    }

    /// <summary>
    /// Call this after every URL has been through SetUrlHints, because it reads the template counts
    /// those calls accumulate.
    /// </summary>
    public void BuildHtmlTemplateHintStatisticsAndScores()
    {
        if (_htmlTemplates.Count > 0)
        {
            var changedHtmlTemplates = new List<HtmlTemplate>();
            // A failure on one template is logged, or suppressed as a repeat, and only that
            // template is left out of the update.
            foreach (var item in _htmlTemplates)
            {
                var htmlTemplate = item.Value;

                if (htmlTemplate is null) continue;

                try
                {
                    htmlTemplate.HintStatistics = BuildHintStatistics(htmlTemplate.HintCounts);
                    HintStatisticsClient.BuildCoverages(htmlTemplate.HintStatistics);
                    HintScoreCalculator.Scores(_logger, _websiteAuditCrawl, htmlTemplate.HintStatistics,
                        _websiteAuditCrawl.Settings, true);

                    htmlTemplate.Serialize();
                    changedHtmlTemplates.Add(htmlTemplate);
                }
                catch (Exception ex)
                {
                    if (!_repeatedEvents.ShouldLog(_logger, TemplateStatisticsFailedTemplate, ex))
                    {
                        continue;
                    }

                    _logger.Error(ex, TemplateStatisticsFailedTemplate, _websiteAuditCrawl.Id);
                }
            }

            if (changedHtmlTemplates.Count > 0)
            {
                // The non-null assertion holds because templates are loaded only when a session
                // exists; all changed templates go out in one command.
                _databaseSession!.ExecuteCommand(new UpdateHtmlTemplateHintStatisticsCommand(changedHtmlTemplates));
            }
        }
    }

    public HintStatistics BuildHintStatistics(int[] hintCounts)
    {
        return BuildAndCalculateHintStatistics(hintCounts);
    }

    public HintStatistics BuildAuditHintStatistics()
    {
        return BuildAndCalculateHintStatistics(_hintCounts);
    }

    /// <summary>
    /// Maps each named index from HintIndexManager to the public instance property of the same name
    /// and writes its count by reflection. Names without a matching property are skipped. Negative
    /// indexes and counts below one leave the property at its default.
    /// </summary>
    private HintStatistics BuildAndCalculateHintStatistics(int[] hintCounts)
    {
        var hintStatistics = new HintStatistics();
        var hintStatisticsType = hintStatistics.GetType();

        foreach (var item in HintIndexManager.GetAllIndexes())
        {
            var value = item.Value;
            // Each index is guarded separately, so an index outside hintCounts loses only that one
            // statistic.
            try
            {
                if (value < 0) continue;

                var totalCount = hintCounts[value];
                if (totalCount < 1) continue;

                var propertyInfo = hintStatisticsType.GetProperty(item.Key, BindingFlags.Public | BindingFlags.Instance);
                propertyInfo?.SetValue(hintStatistics, totalCount);
            }
            catch (Exception ex)
            {
                if (!_repeatedEvents.ShouldLog(_logger, HintStatisticFailedTemplate, ex))
                {
                    continue;
                }

                _logger.Error(ex, HintStatisticFailedTemplate, item.Key, _websiteAuditCrawl.Id);
            }
        }
        return hintStatistics;
    }

    public void PrintTriggeredHints(byte[] hints)
    {
        foreach (var hint in HintsTriggered(hints))
        {
            _logger.Debug("Hint triggered {TriggeredHintId}", hint.Id);
        }
    }

    /// <summary>
    /// Reads the bitfield back against the cached hints, in cache order; a null array gives an
    /// empty list, and bits past the array's end read as not set.
    /// </summary>
    public List<Hint> HintsTriggered(byte[] triggeredHints)
    {
        if (triggeredHints is null) return new List<Hint>();

        var triggeredHintsList = new List<Hint>();
        var span = triggeredHints.AsSpan();
        foreach (var hint in _hints)
        {
            if (IsHintSet(span, hint.HintIndex!.Value))
            {
                triggeredHintsList.Add(hint);
            }
        }

        return triggeredHintsList;
    }

    /// <summary>
    /// Returns a copy of the hint bits, built in a pooled buffer that is handed back in finally.
    /// Also increments audit and template
    /// counts as a side effect, so calling it twice for one URL double-counts.
    /// </summary>
    public ReadOnlySpan<byte> SetUrlHints(UrlResource url)
    {
        // A URL with no UrlType gets an empty result and adds nothing to any count.
        if (url.UrlType is null) return default;

        // The pool may hand back a longer array, so only the first _byteCount bytes are cleared
        // and later copied.
        var buffer = _arrayPool.Rent(_byteCount);
        var stopwatch = ValueStopwatch.StartNew();

        try
        {
            Array.Clear(buffer, 0, _byteCount);
            var span = buffer.AsSpan();

            // Evaluated once per URL: whether the URL matches the InternalUrls hint's predicates,
            // which gates the indexability variants for every hint below.
            var hasIndexableFlag = PredicateMatcherOptimized.IsTriggered(url, _internalUrlsHint.Predicates);

            foreach (var hint in _hints)
            {
                if (!hint.HintIndex.HasValue) continue;

                // A missing or empty UrlTypes list means the hint applies to every URL type.
                if (hint.UrlTypes is not null && hint.UrlTypes.Count > 0 && url.UrlType.HasValue)
                {
                    var urlType = url.UrlType.Value;
                    if (!hint.UrlTypes.Contains(urlType))
                        continue;
                }

                if (!PredicateMatcherOptimized.IsTriggered(url, hint.Predicates)) continue;

                var triggeredHintIndex = hint.HintIndex.Value;
                // Set both sets the bit and increments the audit count for this index.
                Set(ref triggeredHintIndex, ref span);

                var triggeredIndexableHint = -1;
                var notTriggeredIndexableHint = -1;

                // Variants are considered only when the URL matched InternalUrls and the hint has
                // ShowIndexable. Then at most one variant bit is set, chosen by whether
                // IndexableStatus is Indexable. For a hint with Id X, the indexes are looked up as
                // XIndexable and XNotIndexable, and a negative index means that variant has no
                // slot.
                var isIndexable = hasIndexableFlag && hint.ShowIndexable;
                if (isIndexable)
                {
                    triggeredIndexableHint = HintIndexManager.GetIndex(hint.Id + "Indexable");

                    if (triggeredIndexableHint > -1 && url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        Set(ref triggeredIndexableHint, ref span);
                    }

                    notTriggeredIndexableHint = HintIndexManager.GetIndex(hint.Id + "NotIndexable");
                    if (notTriggeredIndexableHint > -1 && url.IndexableStatus != IndexableStatus.Indexable)
                    {
                        Set(ref notTriggeredIndexableHint, ref span);
                    }
                }

                // Passes the indexes worked out above so the same bits are mirrored into the URL's
                // template; the -1 defaults mean no variant was chosen.
                SetHtmlTemplateTriggeredHints(url, ref triggeredHintIndex, ref isIndexable, ref triggeredIndexableHint, ref notTriggeredIndexableHint);
            }

            // The copy is taken before finally returns the buffer to the pool, so the caller's
            // bytes do not share pooled memory.
            return span[..ByteCount].ToArray();
        }
        catch (Exception ex)
        {
            // Prevent noisy logging from slow / dodgy urls.
            if (_repeatedEvents.ShouldLog(_logger, UrlHintsFailedTemplate, ex))
            {
                _logger.Warning(ex, UrlHintsFailedTemplate, url.Url);
            }
        }
        finally
        {
            // Slow URLs are reported whether processing succeeded or threw.
            var elapsedMs = stopwatch.GetElapsedTime().TotalMilliseconds;
            if (elapsedMs > 1000)
            {
                _logger.Warning("Processing URL hints took {ElapsedMs}ms for {Url}", (long)elapsedMs, url.Url);
            }

            _arrayPool.Return(buffer);
        }

        // Reached only after an exception, so a failed URL yields an empty result, while counts
        // already incremented before the failure remain.
        return default;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void SetHtmlTemplateTriggeredHints(UrlResource url, ref int triggeredHintIndex, ref bool triggeredIndexableHint, ref int indexableHintIndex, ref int notIndexableHintIndex)
    {
        // A null template number, zero or the classifier's default number is not tracked, so such
        // URLs touch only the audit-wide counts.
        if (url.TemplateNumber is null) return;
        if (url.TemplateNumber.Value == 0) return;
        if (url.TemplateNumber.Value == HtmlTemplateClassifier.DefaultTemplateNumber) return;

        if (!_htmlTemplates.TryGetValue(url.TemplateNumber.Value, out var template) || template is null || template.TriggeredHints is null)
        {
            return;
        }

        try
        {
            var templateSpan = template.TriggeredHints.AsSpan();
            // Writes into the template's own bitfield, so across URLs it becomes the union of
            // hints seen on any page with that template, while HintCounts counts the URLs.
            SetHtmlTemplate(ref triggeredHintIndex, ref templateSpan, template.HintCounts);

            if (triggeredIndexableHint)
            {
                if (indexableHintIndex > -1 && url.IndexableStatus == IndexableStatus.Indexable)
                {
                    SetHtmlTemplate(ref indexableHintIndex, ref templateSpan, template.HintCounts);
                }

                if (notIndexableHintIndex > -1 && url.IndexableStatus != IndexableStatus.Indexable)
                {
                    SetHtmlTemplate(ref notIndexableHintIndex, ref templateSpan, template.HintCounts);
                }
            }
        }
        catch (Exception ex)
        {
            if (!_repeatedEvents.ShouldLog(_logger, UrlTemplateHintsFailedTemplate, ex))
            {
                return;
            }

            _logger.Warning(ex, UrlTemplateHintsFailedTemplate, url.TemplateNumber, url.Url);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Set(ref int triggeredHintIndex, ref System.Span<byte> buffer)
    {
        UpdateHintStatistics(triggeredHintIndex);
        SetHint(buffer, triggeredHintIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void SetHtmlTemplate(ref int triggeredHintIndex, ref System.Span<byte> buffer, int[] hintCounts)
    {
        UpdateHtmlTemplateHintStatistics(triggeredHintIndex, hintCounts);
        SetHint(buffer, triggeredHintIndex);
    }

    /// <summary>
    /// Rounds up to whole bytes: 16 hints need 2 bytes, 17 need 3.
    /// </summary>
    private static int GetByteCount(int totalHints)
    {
        return (totalHints + 7) / 8;
    }

    /// <summary>
    /// Bit n lives in byte n/8 at position n%8, least significant first; for example, index 10 ORs
    /// mask 4 into byte 1. Negative or out-of-range indexes are ignored.
    /// </summary>
    public static void SetHint(Span<byte> buffer, int hintIndex)
    {
        if (hintIndex < 0) return;
        var bytePos = hintIndex / 8;
        if (bytePos >= buffer.Length) return;
        var bytes = buffer[bytePos];
        buffer[bytePos] = (byte)(bytes | (byte)(1 << hintIndex % 8));
    }

    /// <summary>
    /// Uses the same layout as SetHint and returns false for negative indexes or bytes past the end
    /// of the buffer.
    /// </summary>
    public static bool IsHintSet(ReadOnlySpan<byte> buffer, int hintIndex, ILogger? logger = null)
    {
        if (hintIndex < 0) return false;

        var bytePos = hintIndex / 8;
        var bitPos = hintIndex % 8;
        var byteMask = (byte)(1 << bitPos);

        if (bytePos >= buffer.Length)
        {
            return false;
        }

        var b = buffer[bytePos];
        return (b & byteMask) != 0;
    }

    /// <summary>
    /// Indexes past the counter array are dropped rather than counted.
    /// </summary>
    private void UpdateHintStatistics(int triggeredHintIndex)
    {
        if (triggeredHintIndex >= _hintCounts.Length) return;
        _hintCounts[triggeredHintIndex]++;
    }

    private static void UpdateHtmlTemplateHintStatistics(int triggeredHintIndex, int[] hintCounts)
    {
        if (triggeredHintIndex >= hintCounts.Length) return;
        hintCounts[triggeredHintIndex]++;
    }

    /// <summary>
    /// Pairs come in ascending index order, and only nonzero counts are included.
    /// </summary>
    public IReadOnlyList<(int Index, int Count)> GetHintCounts()
    {
        return _hintCounts
            .Select((count, index) => (index, count))
            .Where(x => x.count > 0)
            .ToList();
    }

    /// <summary>
    /// Loads the URL through the database session, which this overload requires.
    /// </summary>
    public SectionHintsResponse HintsBySection(long urlResourceId)
    {
        var url = _databaseSession!.Query(new GetUrlResourceQuery(urlResourceId));
        return HintsBySection(url);
    }

    /// <summary>
    /// Reloads the cache, keeps only HintType.Hint without insights, and orders by title ignoring
    /// case before grouping.
    /// </summary>
    public SectionHintsResponse HintsBySection(UrlResource urlResource)
    {
        HintsClient.LoadCache(_websiteAuditCrawl, _databaseSession, LicenseType.Free);

        var hints = HintsClient.FetchAll(_websiteAuditCrawl.Id)
            .Where(h => h.Type == HintType.Hint)
            .OrderBy(h => h.Title, StringComparer.OrdinalIgnoreCase);

        return BuildTriggeredHintsBySections(_websiteAuditCrawl, urlResource, hints);
    }

    /// <summary>
    /// Evaluates predicates directly against the URL instead of reading a stored bitfield, so no
    /// earlier SetUrlHints call is needed. A null URL yields a response with no sections.
    /// </summary>
    private static SectionHintsResponse BuildTriggeredHintsBySections(WebsiteAuditCrawl websiteAuditCrawl, UrlResource url, IEnumerable<Hint> hints)
    {
        var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

        if (url is not null)
        {
            foreach (var hint in hints)
            {
                // Hints excluded by the crawl's settings and statistics are dropped before their
                // predicates are evaluated.
                if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint, false))
                {
                    continue;
                }

                if (!PredicateMatcherOptimized.IsTriggered(url, hint.Predicates))
                {
                    continue;
                }

                // Writes the placeholder title onto the cached Hint object itself.
                if (hint.Title.IsNullOrEmpty()) hint.Title = $"NO TITLE FOR {hint.Id}";

                if (!sections.TryGetValue(hint.Section, out var hintsList))
                {
                    hintsList = new List<Hint>();
                    sections.Add(hint.Section, hintsList);
                }

                hintsList.Add(hint);
            }
        }

        var response = new SectionHintsResponse();
        foreach (var item in sections)
        {
            // Within a section, hints are ordered by Importance, highest first, then by title
            // compared ordinally.
            response.SectionHints.Add(new SectionHint
            {
                Name = item.Key,
                Hints = item.Value.OrderByDescending(h => h.Importance).ThenBy(h => h.Title, StringComparer.Ordinal).ToList()
            });
        }
        return response;
    }
}
