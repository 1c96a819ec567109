/*
 * Holds the result of a keyword analysis: the analysed text, its word count, ranked keywords,
 * titles, and the text split into paragraphs of sentences of words, with each word stored beside
 * its stem.
 */
using System.Collections.Generic;
using Dalrotix.Core.Content;

namespace Dalrotix.Core.Extraction.Keywords
{
    public class KeywordAnalysis
    {
        public string Content { get; set; }

        public int WordCount { get; set; }

        public IEnumerable<Keyword> Keywords { get; set; }
    
        public List<Paragraph> Paragraphs { get; set; }

        public IEnumerable<Title> Titles { get; set; }
    }

    public class Keyword
    {
        public string Word { get; set; }

        public decimal Rank { get; set; }
    }

    public class Word
    {
        public string Text { get; set; }

        public string Stem { get; set; }
    }

    public class Sentence
    {
        public List<Word> Words { get; set; }
        /// <summary>
        /// Starts with an empty list, so callers can add words at once without a null check.
        /// </summary>
        public Sentence() => Words = new List<Word>();
    }

    public class Paragraph
    {
        public List<Sentence> Sentences { get; set; }
        /// <summary>
        /// Starts with an empty list, so sentences can be added straight away.
        /// </summary>
        public Paragraph() => Sentences = new List<Sentence>();
    }
}
