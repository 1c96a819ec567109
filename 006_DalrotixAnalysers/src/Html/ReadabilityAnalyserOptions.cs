/*
 * Switches for ReadabilityAnalyser.Analyse; all default to false, which leaves only the paragraph
 * count.
 */
namespace Dalrotix.Analysers.Html;

public sealed class ReadabilityAnalyserOptions
{
    public bool CheckKincaidReadingEase { get; set; }

    public bool CheckSentiment { get; set; }

    public bool CheckReadingTime { get; set; }
}
