/*
 * Totals from ReadabilityAnalyser.Analyse. Sentiment, ReadingTime and FleschKincaidReadingEase
 * stay null when their check is off, and reading ease is also null when no words or sentences were
 * counted.
 */
namespace Dalrotix.Analysers.Html;

public sealed class ReadabilityAnalyserResults
{
    public int SentenceCount { get; set; }

    public int ParagraphCount { get; set; }

    public int SentimentNegativeWords { get; set; }

    public int SentimentPositiveWords { get; set; }

    public int SentimentWords { get; set; }

    public int SentimentScore { get; set; }

    public Sentiment? Sentiment { get; set; }

    public string ReadingTime { get; set; }

    public FleschKincaidReadingEase? FleschKincaidReadingEase { get; set; }
}
