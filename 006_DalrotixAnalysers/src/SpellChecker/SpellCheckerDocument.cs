/*
 * Holds the input for spell checking as settable properties: a language code, a list of extracted
 * text items, a title and a meta description.
 */
using System.Collections.Generic;
using Dalrotix.HtmlParser.Abstractions.TextExtraction;

namespace Dalrotix.Analysers.SpellChecker;

public sealed class SpellCheckerDocument
{
    public string LanguageCode { get; set; }

    public List<TextExtractorItem> Text { get; set; }

    public string Title { get; set; }

    public string MetaDescription { get; set; }
}
