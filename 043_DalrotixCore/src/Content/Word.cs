/*
 * Word pairs a word's text with its stem. Sentence holds its words in order plus a WordList
 * dictionary keyed by string, and both start empty.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Content
{
	internal class Word
	{
		public string Text { get; set; }

		public string Stem { get; set; }
	}

	internal class Sentence
	{
		public List<Word> Words { get; set; }

		public Dictionary<string, byte> WordList { get; set; }

		public Sentence()
		{
			WordList = new Dictionary<string, byte>();
			Words = new List<Word>();
		}
	}
}
