/*
 * A null or empty Soft404Phrases turns off soft-404 checking in TextAnalyser.
 */
namespace Dalrotix.Analysers.Html;

public sealed class TextAnalyserOptions
{
    public bool CheckReadability { get; set; }

    public List<string> Soft404Phrases { get; set; }
}
