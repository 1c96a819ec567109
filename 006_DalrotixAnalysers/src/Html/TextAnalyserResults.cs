/*
 * Output of TextAnalyser.Analyse, where a null member means it was never set.
 * Header1FoundMoreThanOnce is only ever true or null. ContainsSoft404Found stays null without
 * soft-404 phrases, and ContainsLoremIpsum stays null when there are no text items.
 */
namespace Dalrotix.Analysers.Html;

public sealed class TextAnalyserResults
{
    // Headers
    public int HeaderCount { get; set; }

    public string Header1 { get; set; }

    public string Header1Second { get; set; }

    public int? Header1Length { get; set; }

    public int? Header1WordCount { get; set; }

    public int? Header1Count { get; set; }

    public bool? Header1FoundMoreThanOnce { get; set; }

    public string Header2 { get; set; }

    public string Header2Second { get; set; }

    public int? Header2Count { get; set; }

    public int? Header3Count { get; set; }

    public int? Header4Count { get; set; }

    public int? Header5Count { get; set; }

    public int? Header6Count { get; set; }
    public bool? ContainsLoremIpsum { get; set; }
    public bool? ContainsSoft404Found { get; set; }
}
