/*
 * Reports whether extracted page text contains any configured soft-404 phrase, using an ordinal
 * case-insensitive substring match that stops at the first hit. One overload scans a list of items
 * and the other a single item, which TextAnalyser calls once per item. Both catch every exception,
 * log it as a warning when the repeated-event gate allows, and report false.
 */
using System.Runtime.InteropServices;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions.TextExtraction;

namespace Dalrotix.Analysers.Html;

public class Soft404Analyser
{
    internal const string CheckFailedTemplate = "Error while parsing text for soft 404 phrases";

    private readonly ILogger _logger;
    private readonly Soft404AnalyserOptions _options;
    private readonly RepeatedEventLog _repeatedEvents;

    public Soft404Analyser(ILogger logger, Soft404AnalyserOptions options, RepeatedEventLog repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        this._logger = logger.ForContext(this.GetType());
        this._options = options;
        this._repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    /// <summary>
    /// Null or empty input, or an empty phrase list, returns false before any scan; items form the
    /// outer loop and phrases the inner one.
    /// </summary>
    public bool ContainsSoft404Phrase(List<TextExtractorItem> textExtractorItems)
    {
        try
        {
            if (textExtractorItems == null || textExtractorItems.Count == 0 || _options.Phrases.Count == 0)
            {
                return false;
            }

            var phrases = CollectionsMarshal.AsSpan(this._options.Phrases);
            var items = CollectionsMarshal.AsSpan(textExtractorItems);

            for (var i = 0; i < items.Length; i++)
            {
                var tei = items[i];
                for (var j = 0; j < phrases.Length; j++)
                {
                    var phrase = phrases[j];
                    // Text shorter than the phrase cannot contain it, so the length test avoids
                    // the search.
                    if (tei.TextAsMemory.Length >= phrase.Length
                        && tei.TextAsMemory.Span.Contains(phrase, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (this._repeatedEvents.ShouldLog(this._logger, CheckFailedTemplate, ex))
            {
                this._logger.Warning(ex, CheckFailedTemplate);
            }
        }

        return false;
    }

    /// <summary>
    /// A null or empty phrase list returns false without searching. For example, the phrase "page
    /// not found" matches the item text "Sorry, Page Not Found".
    /// </summary>
    public bool ContainsSoft404Phrase(TextExtractorItem textExtractorItem)
    {
        if (this._options.Phrases == null || this._options.Phrases.Count == 0)
        {
            return false;
        }

        try
        {
            foreach (var phrase in _options.Phrases)
            {
                if (textExtractorItem.TextAsMemory.Span.Contains(phrase, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            if (this._repeatedEvents.ShouldLog(this._logger, CheckFailedTemplate, ex))
            {
                this._logger.Warning(ex, CheckFailedTemplate);
            }
        }

        return false;
    }
}
