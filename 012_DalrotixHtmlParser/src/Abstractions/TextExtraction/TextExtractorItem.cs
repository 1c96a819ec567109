namespace Dalrotix.HtmlParser.Abstractions.TextExtraction;

/// <summary>
/// One block of page text (a paragraph, heading, list item, cell ...) with white space collapsed,
/// and its words.
/// </summary>
public sealed class TextExtractorItem
{
    public TextExtractorItem(string text)
    {
        TextAsMemory = text.AsMemory();
        WordsAsMemory = TextAsMemory.SplitIntoWords();
    }

    public ReadOnlyMemory<char> TextAsMemory { get; }

    /// <summary>
    /// The white-space separated tokens of the text, punctuation kept ("word," is one token).
    /// </summary>
    public List<ReadOnlyMemory<char>> WordsAsMemory { get; }
}

public static class TextSplitExtensions
{
    /// <summary>
    /// Splits text at white space into slices of the same memory; no empty entries.
    /// </summary>
    public static List<ReadOnlyMemory<char>> SplitIntoWords(this ReadOnlyMemory<char> text)
    {
        var words = new List<ReadOnlyMemory<char>>();
        var span = text.Span;
        var start = -1;
        for (var i = 0; i < span.Length; i++)
        {
            if (char.IsWhiteSpace(span[i]))
            {
                if (start >= 0)
                {
                    words.Add(text[start..i]);
                    start = -1;
                }
            }
            else if (start < 0)
            {
                start = i;
            }
        }

        if (start >= 0)
        {
            words.Add(text[start..]);
        }

        return words;
    }
}
