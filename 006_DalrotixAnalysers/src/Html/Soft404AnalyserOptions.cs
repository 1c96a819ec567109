/*
 * Phrases that Soft404Analyser looks for as case-insensitive substrings.
 */
namespace Dalrotix.Analysers.Html;

public sealed class Soft404AnalyserOptions
{
    public List<string> Phrases { get; set; }
}
