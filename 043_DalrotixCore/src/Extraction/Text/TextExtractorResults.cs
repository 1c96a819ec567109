/*
 * Holds the output of a text extraction: builders for the HTML and plain text, CsQuery selections
 * grouped by element kind, and a content word count. The constructor creates only the two
 * builders, so every CQ property is null until assigned. Clear empties all of them in place, skips
 * any that are null, and leaves ContentWordCount unchanged.
 */
using System.Text;
using CsQuery;

namespace Dalrotix.Core.Extraction.Text
{
    public class TextExtractorResults
    {
        public StringBuilder Html { get; set; }
        public StringBuilder Text { get; set; }

        public CQ Paragraphs { get; set; }

        public CQ Header1s { get; set; }
        public CQ Header2s { get; set; }
        public CQ Header3s { get; set; }
        public CQ Header4s { get; set; }
        public CQ Header5s { get; set; }
        public CQ Header6s { get; set; }

        public CQ ListItems { get; set; }
        public CQ TableCells { get; set; }

        public int ContentWordCount { get; set; }

        public TextExtractorResults()
        {
            Html = new StringBuilder();
            Text = new StringBuilder();
        }

        public void Clear()
        {
            Html?.Clear();
            Text?.Clear();
            Paragraphs?.Clear();
            Header1s?.Clear();
            Header2s?.Clear();
            Header3s?.Clear();
            Header4s?.Clear();
            Header5s?.Clear();
            Header6s?.Clear();
            ListItems?.Clear();
            TableCells?.Clear();
        }
    }
}
