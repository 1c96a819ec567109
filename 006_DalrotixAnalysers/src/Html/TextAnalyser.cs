/*
 * Scans a page's extracted text items for a lorem ipsum placeholder and, when soft-404 phrases are
 * configured, for those phrases too. It also copies header counts and the first two H1 and H2
 * texts into a TextAnalyserResults. The constructor builds an inner Soft404Analyser only when
 * phrases exist, sharing this logger and repeated-event gate, and whether that analyser exists
 * decides if soft-404 checking runs. Analyse runs the phrase scan before the header copy, and any
 * exception turns the whole result into null.
 */
using System.Runtime.InteropServices;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.TextExtraction;

namespace Dalrotix.Analysers.Html;

public sealed class TextAnalyser
{
    private const string LoremIpsumPhrase = "Lorem ipsum";

    internal const string AnalyseFailedTemplate = "Error analysing extracted text for {Url}";

    private readonly ILogger _logger;
    private readonly TextAnalyserOptions _options;
    private readonly RepeatedEventLog _repeatedEvents;
    /// <summary>
    /// Set only by InitSoft404Analyser during construction; null means ContainsSoft404Found stays
    /// null.
    /// </summary>
    private Soft404Analyser _soft404Analyser;

    public TextAnalyser(ILogger logger, TextAnalyserOptions options, RepeatedEventLog repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        this._logger = logger.ForContext(this.GetType());
        this._options = options;
        this._repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

        this.InitSoft404Analyser();
    }

    /// <summary>
    /// url is used only in the failure warning and may be null.
    /// </summary>
    public TextAnalyserResults Analyse(TextExtractorResults textExtractorResults, Uri url = null)
    {
        var results = new TextAnalyserResults();

        try
        {
            AnalyseTextPhrases(results, textExtractorResults);

            AddHeaderData(results, textExtractorResults);

            return results;
        }
        catch (Exception ex)
        {
            if (this._repeatedEvents.ShouldLog(this._logger, AnalyseFailedTemplate, ex))
            {
                this._logger.Warning(ex, AnalyseFailedTemplate, url);
            }
        }

        return null;
    }

    private static void AddHeaderData(TextAnalyserResults results, TextExtractorResults textExtractorResults)
    {
        // Add header data
        results.Header1Count = textExtractorResults.Header1Count;
        // HeaderCount starts at 0 on a new result and ends as the sum of the six level counts,
        // e.g. 1 + 3 + 2 + 0 + 0 + 0 = 6.
        results.HeaderCount += textExtractorResults.Header1Count;

        results.Header2Count = textExtractorResults.Header2Count;
        results.HeaderCount += textExtractorResults.Header2Count;

        results.Header3Count = textExtractorResults.Header3Count;
        results.HeaderCount += textExtractorResults.Header3Count;

        results.Header4Count = textExtractorResults.Header4Count;
        results.HeaderCount += textExtractorResults.Header4Count;

        results.Header5Count = textExtractorResults.Header5Count;
        results.HeaderCount += textExtractorResults.Header5Count;

        results.Header6Count = textExtractorResults.Header6Count;
        results.HeaderCount += textExtractorResults.Header6Count;

        if (textExtractorResults is not null and { Header1Count: > 0 })
        {
            // Header text is taken only when both the count and the HeaderOnes list show an entry;
            // the word count falls back to 0 when the item has no word list.
            if (textExtractorResults.HeaderOnes is { Count: > 0 })
            {
                var tei = textExtractorResults.HeaderOnes[0];
                results.Header1 = tei.TextAsMemory.ToString();
                results.Header1Length = tei.TextAsMemory.Length;
                results.Header1WordCount = tei.WordsAsMemory?.Count ?? 0;
            }
        }

        if (textExtractorResults is not null and { Header1Count: > 1 })
        {
            if (textExtractorResults.HeaderOnes is { Count: > 1 })
            {
                // Only ever set to true; with a single H1 it stays null rather than false.
                results.Header1FoundMoreThanOnce = true;
                results.Header1Second = textExtractorResults.HeaderOnes[1].TextAsMemory.ToString();
            }
        }

        if (textExtractorResults is not null and { Header2Count: > 0 })
        {
            if (textExtractorResults.HeaderTwos is { Count: > 0 })
            {
                results.Header2 = textExtractorResults.HeaderTwos[0].TextAsMemory.ToString();
            }
        }

        if (textExtractorResults is not null and { Header2Count: > 1 })
        {
            if (textExtractorResults.HeaderTwos is { Count: > 1 })
            {
                results.Header2Second = textExtractorResults.HeaderTwos[1].TextAsMemory.ToString();
            }
        }
    }

    private void AnalyseTextPhrases(TextAnalyserResults results, TextExtractorResults textExtractorResults)
    {
        var loremPhrase = LoremIpsumPhrase.AsSpan();

        // True when no inner analyser was created, so the soft-404 branch below runs only when one
        // exists.
        var includeSoft404 = this._soft404Analyser is null;

        var items = CollectionsMarshal.AsSpan(textExtractorResults.Text);
        for (var i = 0; i < items.Length; i++)
        {
            var textExtractorItem = items[i];

            if (!includeSoft404 && this._soft404Analyser is not null)
            {
                // Both flags are sticky: once true, later items are not checked, so a non-matching
                // item cannot reset them.
                if (results.ContainsSoft404Found is not true)
                {
                    results.ContainsSoft404Found = this._soft404Analyser.ContainsSoft404Phrase(textExtractorItem);
                }
            }

            if (results.ContainsLoremIpsum is not true)
            {
                results.ContainsLoremIpsum = textExtractorItem.TextAsMemory.Span.Contains(loremPhrase, StringComparison.OrdinalIgnoreCase);
            }

            // With an analyser present and no lorem ipsum found, neither break fires and every
            // item is scanned.
            if (this._soft404Analyser is null && results.ContainsLoremIpsum == true)
            {
                // breaks if:
                // - Lorem phrase found
                // - Don't need to worry about Soft404Found because it's not being checked.
                break;
            }

            if (results is { ContainsLoremIpsum: true, ContainsSoft404Found: true })
            {
                // breaks if:
                // - Lorem phrase found
                // - Soft404Found found
                // - Both being checked
                break;
            }
        }
    }

    private void InitSoft404Analyser()
    {
        // Null or empty phrases leave _soft404Analyser null. The list is shared by reference, so
        // later changes to it reach the inner analyser.
        if (this._options.Soft404Phrases is null || this._options.Soft404Phrases.Count == 0)
        {
            return;
        }

        var s404Options = new Soft404AnalyserOptions
        {
            Phrases = this._options.Soft404Phrases
        };

        this._soft404Analyser = new Soft404Analyser(this._logger, s404Options, this._repeatedEvents);
    }
}
