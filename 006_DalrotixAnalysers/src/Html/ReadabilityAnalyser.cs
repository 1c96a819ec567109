/*
 * Computes readability figures for one page from its extracted text items: a paragraph count from
 * the HTML, a sentence count, a Flesch-Kincaid reading-ease band, a word-score sentiment total and
 * band, and an estimated reading time. Analyse walks the text items once and hands each kept word
 * to the syllable counter and the sentiment scorer as the options allow. It then turns the totals
 * into bands and a time stamp. The sentiment table is built once per process from an embedded
 * tab-separated resource and is shared by all instances. Any exception during analysis gives a
 * null result.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using Serilog;
using Dalrotix.Analysers.Common.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.TextExtraction;

namespace Dalrotix.Analysers.Html;

public sealed class ReadabilityAnalyser
{
    private readonly ReadabilityAnalyserOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Gates repeat warnings for the same failure; the constructor substitutes
    /// RepeatedEventLog.None when none is given.
    /// </summary>
    private readonly RepeatedEventLog _repeatedEvents;

    /// <summary>
    /// Y counts as a vowel in both cases, so "rhythm" gets its one syllable from the y.
    /// </summary>
    private static readonly char[] Vowels = ['A', 'E', 'I', 'O', 'U', 'Y', 'a', 'e', 'i', 'o', 'u', 'y'];

    private static readonly char[] SentencesSplitterCharacters = ['!', '?', '.'];

    /// <summary>
    /// A word containing any digit is dropped from word, syllable and sentiment counting alike.
    /// </summary>
    private static readonly char[] NumberCharacters = ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9'];

    internal const string AnalyseFailedTemplate = "Error parsing text for readability analysis of {Url}";

    /// <summary>
    /// Keys compare ordinally and ignore case, so "Good" and "good" share one score.
    /// </summary>
    private static readonly FrozenDictionary<string, int> SentimentWords = InitSentimentWordList().ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets a ReadOnlySpan&lt;char&gt; word be looked up without allocating a string, using the
    /// same comparer.
    /// </summary>
    private static readonly FrozenDictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> SentimentWordsLookup = SentimentWords.GetAlternateLookup<ReadOnlySpan<char>>();

    public ReadabilityAnalyser(ILogger logger, ReadabilityAnalyserOptions options) : this(logger, options, null)
    {
    }

    public ReadabilityAnalyser(ILogger logger, ReadabilityAnalyserOptions options, RepeatedEventLog repeatedEvents)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        // Tags every log event with this analyser's type as its source context.
        this._logger = logger.ForContext(this.GetType());
        this._options = options;
        this._repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    /// <summary>
    /// Returns null, not an empty result, when any step throws, so callers must check for it. On
    /// success the paragraph count is always filled, and every other figure depends on the option
    /// flags.
    /// </summary>
    public ReadabilityAnalyserResults Analyse(TextExtractorResults textExtractorResults, IQueryableHtmlDocument htmlDocument)
    {
        // Calculate Flesch Kincaid Reading Ease results
        // See https://en.wikipedia.org/wiki/Flesch%E2%80%93Kincaid_readability_tests

        var results = new ReadabilityAnalyserResults();

        try
        {
            // Counts p elements under body; a null selector result counts as zero.
            var paragraphCount = htmlDocument.QuerySelectorAll("body p")?.Length ?? 0;
            results.ParagraphCount = paragraphCount;

            var wordCount = 0;
            var syllableCount = 0;

            // Sentences are counted only inside this block, so SentenceCount stays 0 when both
            // sentiment and reading ease are off.
            if (this._options.CheckSentiment || this._options.CheckKincaidReadingEase)
            {
                var items = CollectionsMarshal.AsSpan(textExtractorResults.Text);
                for (var i = 0; i < items.Length; i++)
                {
                    var textExtractorItem = items[i];

                    // Items with no word list or fewer than three words are skipped entirely and
                    // add neither sentences nor words.
                    if (textExtractorItem.WordsAsMemory is null or { Count: < 3 })
                    {
                        continue;
                    }

                    // Adds the SplitCount of the item text split on '!', '?' and '.', even when
                    // only sentiment is enabled.
                    results.SentenceCount += textExtractorItem.TextAsMemory.SplitCount(SentencesSplitterCharacters);

                    foreach (var wordMemory in textExtractorItem.WordsAsMemory)
                    {
                        if (wordMemory.Length < 2)
                        {
                            continue;
                        }

                        var word = wordMemory.Span;
                        if (word.IndexOfAny(NumberCharacters) >= 0)
                        {
                            // Exclude words with numbers
                            continue;
                        }

                        // wordCount includes only words that passed the filters above, so it can
                        // be lower than TotalContentWords, which reading time uses.
                        if (this._options.CheckKincaidReadingEase)
                        {
                            wordCount++;
                            syllableCount += CountSyllables(word);
                        }

                        if (this._options.CheckSentiment)
                        {
                            AddSentiment(results, word);
                        }
                    }
                }
            }

            if (this._options.CheckSentiment)
            {
                results.Sentiment = GetSentiment(results.SentimentScore);
            }

            if (this._options.CheckReadingTime)
            {
                var readingTime = ReadingTimeInSeconds(textExtractorResults.TotalContentWords);
                results.ReadingTime = ReadingTimeStamp(readingTime);
            }

            if (this._options.CheckKincaidReadingEase)
            {
                // Assigns null when no word or no sentence survived the filters.
                results.FleschKincaidReadingEase = CalculateFleschKincaidReadingEaseScore(wordCount, results.SentenceCount, syllableCount);
            }

            return results;
        }
        catch (Exception ex)
        {
            // Whether or not the warning is written, control falls through and the method returns
            // null.
            if (this._repeatedEvents.ShouldLog(this._logger, AnalyseFailedTemplate, ex))
            {
                this._logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
            }
        }

        return null;
    }

    private static void AddSentiment(ReadabilityAnalyserResults results, ReadOnlySpan<char> word)
    {
        // Stop words for "en" are never scored, even if the table lists them, and words missing
        // from the table are ignored.
        if (StopWords.Instance.StopWord(word, "en") || !SentimentWordsLookup.TryGetValue(word, out var value))
        {
            return;
        }

        results.SentimentScore += value;

        if (value < 0)
        {
            results.SentimentNegativeWords++;
        }
        else if (value > 0)
        {
            results.SentimentPositiveWords++;
        }

        // A word scored zero still counts here but adds to neither the positive nor the negative
        // tally.
        results.SentimentWords++;
    }

    private static FleschKincaidReadingEase? CalculateFleschKincaidReadingEaseScore(int wordCount, int sentenceCount, int syllableCount)
    {
        if (wordCount == 0 || sentenceCount == 0)
        {
            return null;
        }

        // Example: 100 words, 5 sentences and 150 syllables give 1.015 × 20 = 20.3 and 84.6 × 1.5
        // = 126.9. The score is 206.835 − 20.3 − 126.9 = 59.635, which is banded as
        // FairlyDifficult.
        var scorePart1 = 1.015M * (wordCount / (decimal)sentenceCount);
        var scorePart2 = 84.6M * (syllableCount / (decimal)wordCount);
        var frkeScore = 206.835M - scorePart1 - scorePart2;

        return GetFleschKincaidReadingEase(frkeScore);
    }

    private static FleschKincaidReadingEase GetFleschKincaidReadingEase(decimal score)
    {
        // Arms are tried top down, so negative scores land in VeryDifficult and anything from 90
        // up, including values over 100, is VeryEasy.
        return score switch
        {
            < 30 => FleschKincaidReadingEase.VeryDifficult,
            < 50 => FleschKincaidReadingEase.Difficult,
            < 60 => FleschKincaidReadingEase.FairlyDifficult,
            < 70 => FleschKincaidReadingEase.Standard,
            < 80 => FleschKincaidReadingEase.FairlyEasy,
            < 90 => FleschKincaidReadingEase.Easy,
            < 100 => FleschKincaidReadingEase.VeryEasy,
            _ => FleschKincaidReadingEase.VeryEasy,
        };
    }

    /// <summary>
    /// Counts runs of consecutive vowels, then removes one for a trailing "e" or "ed" unless the
    /// word ends in "le". "make" gives 2 − 1 = 1, "table" stays at 2, "jumped" gives 2 − 1 = 1, and
    /// "the" gives 0.
    /// </summary>
    private static int CountSyllables(ReadOnlySpan<char> word)
    {
        bool vowel = false;
        var count = 0;

        foreach (var c in word)
        {
            if (ReadabilityAnalyser.Vowels.Contains(c))
            {
                if (!vowel)
                {
                    count++;
                }

                vowel = true;
            }
            else
            {
                vowel = false;
            }
        }

        if (word.EndsWith("e", StringComparison.OrdinalIgnoreCase)
            || word.EndsWith("ed", StringComparison.OrdinalIgnoreCase)
            || word.EndsWith("ed", StringComparison.OrdinalIgnoreCase)
            )
        {
            if (!word.EndsWith("le", StringComparison.OrdinalIgnoreCase)) // E.g. "little"
            {
                count--;
            }
        }

        return count;
    }

    private static Sentiment GetSentiment(int sentimentScore)
    {
        // Bands: −102 and below VeryNegative, −101 to −12 Negative, −11 to 11 Neutral, 12 to 100
        // Positive, 101 and above VeryPositive.
        return sentimentScore switch
        {
            < -101 => Sentiment.VeryNegative,
            < -11 => Sentiment.Negative,
            > 100 => Sentiment.VeryPositive,
            > 11 => Sentiment.Positive,
            _ => Sentiment.Neutral,
        };
    }

    private static decimal ReadingTimeInSeconds(int wordCount)
    {
        if (wordCount == 0)
        {
            return 0;
        }

        // Assume average adult reading level.
        // See https://en.wikipedia.org/wiki/Words_per_minute "The speed of skimming for new information generally ranges from 200 to 400 words per minute."
        // We'll assume 200wpm
        var minutes = wordCount / (decimal)200;

        // Example: 450 words give 2.25 minutes, which is 135 seconds.
        return minutes * 60;
    }

    private static string ReadingTimeStamp(decimal readingTime)
    {
        // Zero returns the literal "0:00". Other values round half away from zero to whole seconds
        // and are shown as two-digit minutes and seconds, so 135 becomes "02:15".
        if (readingTime == 0)
        {
            return "0:00";
        }

        var rounded = Math.Round(readingTime, MidpointRounding.AwayFromZero);

        return TimeSpan.FromSeconds((int)rounded).ToString(@"mm\:ss");
    }

    private static Dictionary<string, int> InitSentimentWordList()
    {
        var data = EmbeddedResourceExtensions.EmbeddedResourceToString("Dalrotix.Analysers.Html.Resources.AFINN111.txt", typeof(TextAnalyser).Assembly);

        // Splits on CRLF first; if that yields one entry, the text is split again on bare LF.
        // Empty lines are dropped either way.
        var split = data.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 1)
        {
            split = data.Split(["\n"], StringSplitOptions.RemoveEmptyEntries);
        }

        var results = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in split)
        {
            // Each row must be a word, a tab and an integer. A row without a tab, a score that
            // isn't an integer, or a word repeated in any casing throws, which fails the class's
            // static initialisation.
            var bits = row.Trim().Split('\u0009');
            results.Add(bits[0], int.Parse(bits[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture));
        }

        return results;
    }
}
