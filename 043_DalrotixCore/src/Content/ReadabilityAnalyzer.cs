/*
 * Computes per-page text statistics for a crawled URL and writes them onto a UrlResource: header
 * counts and texts, word, sentence and paragraph counts, reading time, sentiment tallies and
 * Flesch-based readability. Analyze drives the work. It counts every whitespace-separated token in
 * the page body, resets the instance sentiment totals, and runs ParseHeaders and then
 * ParseParagraphs to fill a fresh ReadabilityAnalyzerResults. When readability is enabled it
 * derives scores from those totals. It then copies everything onto the resource, including the
 * share of the page's words that lies outside the analysed headers and paragraphs. The stop-word,
 * sentiment, HTML-entity and easy-word lists are static, loaded once by the static constructor and
 * shared by every instance. The remaining helpers count one-, two- and three-word stem terms
 * across Paragraph, Sentence and Word objects and turn those counts into term probabilities and
 * co-occurrence ratios.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CsQuery;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Extraction.Text;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Content
{
	/// <summary>
	/// Holds per-call state on the instance: the sentiment properties and the Words dictionary.
	/// Concurrent Analyze calls on one instance would share and mix these totals. The word lists
	/// are static, so every instance reads the same lists after the static constructor has filled
	/// them.
	/// </summary>
	internal class ReadabilityAnalyzer
	{
		/// <summary>
		/// Sentinel meaning "no reading-ease score". FleschKincaidReadingEaseScore returns it when
		/// there are no words or no sentences. Analyze stores a score only when it is strictly
		/// above this value, and GetFleschKincaidReadingEase uses it as the exclusive lower bound
		/// of the VeryDifficult band. A real score of 0 therefore stays distinguishable from "not
		/// computed".
		/// </summary>
		private const int FleschKincaidReadingEaseScoreNotSet = -9999;

		/// <summary>
		/// Matches the whitespace after '.', '!' or '?' when the next character is in the Unicode
		/// titlecase category (\p{Lt}). That category is separate from uppercase (Lu), so ordinary
		/// capitals A to Z do not satisfy this lookahead. Both sides are lookarounds, so a split
		/// keeps the punctuation and the following letter inside the pieces.
		/// </summary>
		private static readonly Regex SentencePattern = new Regex(@"(?<=[.!?])\s+(?=\p{Lt})", RegexOptions.Compiled);
		/// <summary>
		/// Same split point as the pattern above, but the next character must be an ASCII capital.
		/// For example, "Hi. There" splits into "Hi." and "There", while "Hi. there" is not split.
		/// </summary>
		private static readonly Regex SentencePattern2 = new Regex(@"(?<=[.!?])\s+(?=[A-Z])", RegexOptions.Compiled);
		/// <summary>
		/// Requires a quote, apostrophe, ASCII letter or digit just before the closing punctuation,
		/// and any word character after the whitespace. Lower-case sentence starts therefore split
		/// too: "ok. fine" gives "ok." and "fine".
		/// </summary>
		private static readonly Regex SentencePattern3 = new Regex(@"(?<=['""A-Za-z0-9][\.\!\?])\s+(?=\w)", RegexOptions.Compiled);

		private readonly CancellationToken _cancellationToken;
		/// <summary>
		/// Maps each word from the sentiment resource to its integer value. Keys compare with the
		/// default case-sensitive comparer, and CreateParagraph looks them up with lower-cased
		/// words.
		/// </summary>
		private static Dictionary<string, int> _sentimentWords;
		/// <summary>
		/// Entity strings read one per line from the resource. CreateParagraph removes each of them
		/// from every word by plain substring replacement before the word is counted.
		/// </summary>
		private static HashSet<string> _htmlEntities;
		/// <summary>
		/// Words that still count toward word, syllable and sample totals in CreateParagraph but
		/// skip the sentiment and easy-word checks.
		/// </summary>
		private static HashSet<string> _stopWords;
		/// <summary>
		/// Created empty by the constructor, then emptied and set to null by Clear at the end of
		/// every Analyze call. Clear uses a null-conditional, so later Analyze calls on the same
		/// instance do not throw.
		/// </summary>
		private Dictionary<string, int> Words;

		/// <summary>
		/// These sentiment totals live on the instance. Analyze sets them to zero before each page,
		/// and CreateParagraph adds to them.
		/// </summary>
		internal int SentimentScore { get; set; }
		internal int SentimentNegativeWords { get; set; }
		internal int SentimentPositiveWords { get; set; }
		internal int SentimentWords { get; set; }
		/// <summary>
		/// Easy-word membership list filled by BuildEasyWords. Only the keys matter, since every
		/// value is 0, and CreateParagraph matches them exactly and case-sensitively.
		/// </summary>
		private static Dictionary<string, int> EasyWordList { get; set; }

		/// <summary>
		/// Runs once, before the first use of the type, and fills all four static lists that every
		/// instance then only reads. The builders do not depend on each other, so their order does
		/// not matter. Any exception thrown here, such as a malformed sentiment line or a duplicate
		/// dictionary key, surfaces as a TypeInitializationException and leaves the type unusable
		/// for the rest of the process.
		/// </summary>
		static ReadabilityAnalyzer()
		{
			BuildEasyWords();
			BuildSentimentWordList();
			BuildStopWordList();
			BuildHtmlEntities();
		}

		public ReadabilityAnalyzer(CancellationToken cancellationToken)
		{
			_cancellationToken = cancellationToken;
			Words = new Dictionary<string, int>();
		}

		/// <summary>
		/// Reads the stop-word resource, one word per line. Lines are not trimmed, so trailing
		/// spaces stay part of an entry. The HashSet silently ignores repeated lines.
		/// </summary>
		private static void BuildStopWordList()
		{
			string wordsString = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToString(@"Dalrotix.Core.WebsiteAuditor.Resources.StopWords.txt", typeof(ReadabilityAnalyzer).Assembly);
			string[] wordsList = wordsString.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			// If splitting on CRLF leaves exactly one entry, the text is split again on LF alone,
			// so a resource saved with Unix line endings still yields one entry per line. A
			// genuinely single-line file just splits to the same single entry, and an empty
			// resource gives zero entries with no second split.
			if (wordsList.Length == 1)
			{
				wordsList = wordsString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
			}

			_stopWords = new HashSet<string>();
			for (int i = 0; i < wordsList.Length; i++)
			{
				_stopWords.Add(wordsList[i]);
			}
		}

		/// <summary>
		/// Loads the sentiment resource into _sentimentWords, expecting one word and one integer
		/// value per line separated by a tab. It uses the same CRLF-then-LF line splitting as the
		/// stop-word list.
		/// </summary>
		private static void BuildSentimentWordList()
		{
			string wordsString = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToString(@"Dalrotix.Core.WebsiteAuditor.Resources.AFINN111.txt", typeof(ReadabilityAnalyzer).Assembly);
			string[] wordsList = wordsString.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (wordsList.Length == 1)
			{
				wordsList = wordsString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
			}

			_sentimentWords = new Dictionary<string, int>();
			for (int i = 0; i < wordsList.Length; i++)
			{
				// Each line is trimmed before splitting on a tab, so outer whitespace is ignored.
				// A line with no tab leaves components with one element, and reading components[1]
				// then throws IndexOutOfRangeException.
				string[] components = wordsList[i].Trim().Split('\t');
				// Dictionary.Add throws on a repeated word and Int32.Parse throws on a non-integer
				// value. Either failure aborts the static constructor.
				_sentimentWords.Add(components[0], Int32.Parse(components[1]));
			}
		}

		/// <summary>
		/// Loads the HTML-entity strings, one per line, with the same line splitting as the stop
		/// words. They are kept untrimmed and duplicates are ignored.
		/// </summary>
		private static void BuildHtmlEntities()
		{
			string wordsString = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToString(@"Dalrotix.Core.WebsiteAuditor.Resources.HtmlEntities.txt", typeof(ReadabilityAnalyzer).Assembly);
			string[] wordsList = wordsString.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (wordsList.Length == 1)
			{
				wordsList = wordsString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
			}

			_htmlEntities = new HashSet<string>();
			for (int i = 0; i < wordsList.Length; i++)
			{
				_htmlEntities.Add(wordsList[i]);
			}
		}

		/// <summary>
		/// Fills urlResource from three sources: body for the raw total word count,
		/// contentExtractorResults for headers and paragraphs, and configuration for whether
		/// readability work is done. If contentExtractorResults is null, or the first body element
		/// has empty text, the method returns before writing anything. configuration, urlResource
		/// and body are dereferenced without null checks. A fresh results object is built on each
		/// call, and only the sentiment totals live on the instance.
		/// </summary>
		public void Analyze(IWebsiteAuditorConfiguration configuration, UrlResource urlResource, TextExtractorResults contentExtractorResults, CQ body)
		{
			// The template percentage reported when no analysed words were found, meaning the
			// whole page is treated as template text.
			int max = 100;
			ReadabilityAnalyzerResults readabilityAnalyzerResults = new ReadabilityAnalyzerResults();

			// This check runs before body is touched, so a null extractor result leaves
			// urlResource entirely unchanged.
			if (contentExtractorResults == null) { return; }

			if (body.Length > 0)
			{
				// Only the first element of the body selection is read; any further elements are
				// ignored.
				string plainText = body[0].InnerText;

				// Returning here also skips the sentiment reset below, so the instance totals keep
				// whatever the previous call left in them.
				if (plainText.IsNullOrEmpty()) { return; }

				// Splits on any whitespace, so tabs and line breaks separate words as spaces do.
				// With an empty body collection this line is skipped and TotalWordCount keeps its
				// earlier value.
				urlResource.TotalWordCount = CountWords(plainText);
			}

			// Resets the totals because CreateParagraph only adds to them; without this, counts
			// from the previous page would carry over.
			SentimentScore = 0;
			SentimentNegativeWords = 0;
			SentimentPositiveWords = 0;
			SentimentWords = 0;

			// Fills header and paragraph statistics into readabilityAnalyzerResults. It must run
			// before the scores below, which read its counts.
			ParseText(configuration, readabilityAnalyzerResults, contentExtractorResults);

			if (configuration.DoReadability)
			{
				// Example: 100 words, 5 sentences and 150 syllables give 0.39×20 + 11.8×1.5 −
				// 15.59 = 9.91.
				readabilityAnalyzerResults.FleschKincaidGradeLevel = FleschKincaidGradeLevel(readabilityAnalyzerResults);
				// Only set on this branch, so ReadingTime stays without a value when readability
				// is off, and the "00:00" branch below is taken.
				readabilityAnalyzerResults.ReadingTime = ReadingTimeInSeconds(readabilityAnalyzerResults);

				// Copies the instance-level sentiment totals, which cover this page only.
				readabilityAnalyzerResults.SentimentNegativeWords = SentimentNegativeWords;
				readabilityAnalyzerResults.SentimentPositiveWords = SentimentPositiveWords;
				readabilityAnalyzerResults.SentimentScore = SentimentScore;
				readabilityAnalyzerResults.SentimentWords = SentimentWords;

				// With no words or no sentences this returns the sentinel, and both the score and
				// its band are then left unset on the results object.
				decimal fromReadingEaseScore = FleschKincaidReadingEaseScore(readabilityAnalyzerResults);
				if (fromReadingEaseScore > FleschKincaidReadingEaseScoreNotSet)
				{
					readabilityAnalyzerResults.FleschKincaidReadingEaseScore = fromReadingEaseScore;
					readabilityAnalyzerResults.FleschKincaidReadingEase = GetFleschKincaidReadingEase(readabilityAnalyzerResults);
				}

			}

			// Runs after all scores are computed. It only touches Words, not the results object or
			// the sentiment totals.
			Clear();

			if (readabilityAnalyzerResults.ReadingTime.HasValue)
			{
				// MidpointRounding.AwayFromZero rounds halves up. For example, 55 words give 16.5
				// seconds, which becomes 17, whereas the default to-even rounding would give 16.
				int seconds = (int)Math.Round(readabilityAnalyzerResults.ReadingTime.Value, MidpointRounding.AwayFromZero);
				// ReadingTimeStamp shows only the minutes and seconds components, and a value of
				// exactly 0 seconds yields "0:00", not the "00:00" written below.
				urlResource.ReadingTime = ReadingTimeStamp(seconds);
			}
			else
			{
				// Reached whenever readability is disabled, because ReadingTime is assigned only
				// inside the DoReadability block.
				urlResource.ReadingTime = "00:00";
			}
			urlResource.HeaderCount = readabilityAnalyzerResults.HeaderCount;

			if (readabilityAnalyzerResults.Header1.IsNotNullOrEmpty())
			{
				// Header1Hash, Header1Length and Header1WordCount were computed in BuildHeaderOnes
				// from the text before this HtmlDecode call. When the header holds entities, they
				// describe the undecoded form, not the decoded string stored here.
				urlResource.Header1 = System.Web.HttpUtility.HtmlDecode(readabilityAnalyzerResults.Header1);
				urlResource.Header1Hash = readabilityAnalyzerResults.Header1Hash;
				urlResource.Header1Length = readabilityAnalyzerResults.Header1Length;
				urlResource.Header1WordCount = readabilityAnalyzerResults.Header1WordCount;
			}
			if (readabilityAnalyzerResults.Header1Second.IsNotNullOrEmpty())
			{
				urlResource.Header1Second = System.Web.HttpUtility.HtmlDecode(readabilityAnalyzerResults.Header1Second);
			}
			// Counts are copied unconditionally, so a page without h1 elements writes the results
			// object's initial count rather than keeping an older value.
			urlResource.Header1Count = readabilityAnalyzerResults.Header1Count;
			urlResource.Header1FoundMoreThanOnce = readabilityAnalyzerResults.Header1FoundMoreThanOnce;
			urlResource.Header2Count = readabilityAnalyzerResults.Header2Count;
			urlResource.Header3Count = readabilityAnalyzerResults.Header3Count;
			urlResource.Header4Count = readabilityAnalyzerResults.Header4Count;
			urlResource.Header5Count = readabilityAnalyzerResults.Header5Count;
			urlResource.Header6Count = readabilityAnalyzerResults.Header6Count;
			if (readabilityAnalyzerResults.Header2.IsNotNullOrEmpty())
			{
				urlResource.Header2 = System.Web.HttpUtility.HtmlDecode(readabilityAnalyzerResults.Header2);
			}
			if (readabilityAnalyzerResults.Header2Second.IsNotNullOrEmpty())
			{
				urlResource.Header2Second = System.Web.HttpUtility.HtmlDecode(readabilityAnalyzerResults.Header2Second);
			}

			// This WordCount combines header words from ParseHeaders with paragraph words from
			// CreateParagraph, and the two are split differently from the body count in
			// CountWords.
			urlResource.WordCount = readabilityAnalyzerResults.WordCount;
			urlResource.SentenceCount = readabilityAnalyzerResults.SentenceCount;
			urlResource.ParagraphCount = readabilityAnalyzerResults.ParagraphCount;
			urlResource.Sentiment = readabilityAnalyzerResults.Sentiment;
			urlResource.FleschKincaidReadingEase = readabilityAnalyzerResults.FleschKincaidReadingEase;

			// No analysed words means all body text counts as template. The template word count
			// takes TotalWordCount, which can be an earlier value if body had no elements, and the
			// percentage is set to 100.
			if (readabilityAnalyzerResults.WordCount == 0)
			{
				urlResource.HtmlTemplateWordCount = urlResource.TotalWordCount;
				urlResource.HtmlTemplateTextPercentage = (decimal)max;
			}
			else if (readabilityAnalyzerResults.WordCount > 0)
			{
				// If TotalWordCount is null or 0, the template fields are left unchanged. This
				// also avoids dividing by zero below.
				if (urlResource.TotalWordCount > 0)
				{
					// Casts to decimal before dividing so no integer truncation occurs. Example:
					// 300 analysed words of 1,200 total give 25, so the template percentage is
					// 75.0 and the template word count is 900.
					decimal textPercentage = (decimal)readabilityAnalyzerResults.WordCount / (decimal)urlResource.TotalWordCount.Value * 100;
					// Math.Round on decimal with one digit uses to-even rounding. For example, 300
					// of 900 words gives 33.333…, and the result is 66.7.
					urlResource.HtmlTemplateTextPercentage = Math.Round(100 - textPercentage, 1);
					urlResource.HtmlTemplateWordCount = urlResource.TotalWordCount - readabilityAnalyzerResults.WordCount;
				}
			}
		}

		/// <summary>
		/// Empties and drops Words. The null-conditional keeps a second call on the same instance
		/// from throwing after Words has already been set to null.
		/// </summary>
		private void Clear()
		{
			Words?.Clear();
			Words = null;
		}

		/// <summary>
		/// Headers are parsed first, so WordCount already holds header words when paragraph words
		/// are added. The readability formulas later divide this combined count by SentenceCount,
		/// which counts paragraph sentences only.
		/// </summary>
		private void ParseText(IWebsiteAuditorConfiguration configuration, ReadabilityAnalyzerResults readabilityAnalyzerResults, TextExtractorResults contentExtractorResults)
		{
			ParseHeaders(readabilityAnalyzerResults, contentExtractorResults);
			ParseParagraphs(configuration, readabilityAnalyzerResults, contentExtractorResults);
		}

		/// <summary>
		/// Records the h1 count, then keeps the first and second h1 elements whose text is
		/// non-empty. Example: texts ["", "Welcome", "", "About"] give Header1 "Welcome" and
		/// Header1Second "About". With no h1 elements, every h1 field keeps its initial value.
		/// </summary>
		private void BuildHeaderOnes(ReadabilityAnalyzerResults readabilityAnalyzerResults, TextExtractorResults contentExtractorResults)
		{
			if (contentExtractorResults.Header1s.Length == 0)
			{
				return;
			}

			readabilityAnalyzerResults.Header1Count = contentExtractorResults.Header1s.Length;
			// True for two or more h1 elements, even when some of them have empty text.
			readabilityAnalyzerResults.Header1FoundMoreThanOnce = readabilityAnalyzerResults.Header1Count > 1;

			for (int i = 0; i < contentExtractorResults.Header1s.Length; i++)
			{
				string header1 = contentExtractorResults.Header1s[i].InnerText;

				// Empty headers are skipped, so the first non-empty h1 becomes Header1 even if it
				// is not the first element.
				if (header1.IsNullOrEmpty()) { continue; }

				// Hash, word count and length are computed only for the first kept header.
				// CountWords splits on any whitespace here, unlike the space-only split used in
				// BuildHeaderWordCount.
				if (readabilityAnalyzerResults.Header1.IsNullOrEmpty())
				{
					readabilityAnalyzerResults.Header1 = header1;
					readabilityAnalyzerResults.Header1Hash = Dalrotix.Common.Extensions.StringExtensions.GetInt64HashCode(header1);
					readabilityAnalyzerResults.Header1WordCount = CountWords(header1);
					readabilityAnalyzerResults.Header1Length = header1.Length;
				}
				else
				{
					// Stops at the second non-empty header, so any later h1 text is never read.
					readabilityAnalyzerResults.Header1Second = header1;
					break;
				}
			}
		}

		/// <summary>
		/// Stores the h2 count and the text of the first two h2 elements as they are, empty text
		/// included, unlike the h1 handling, which skips empties.
		/// </summary>
		private void BuildHeaderTwos(ReadabilityAnalyzerResults readabilityAnalyzerResults, TextExtractorResults contentExtractorResults)
		{
			if (contentExtractorResults.Header2s.Length == 0)
			{
				return;
			}

			readabilityAnalyzerResults.Header2Count = contentExtractorResults.Header2s.Length;
			// Safe to index [0] because the zero-length case returned above; [1] is read only when
			// a second element exists.
			readabilityAnalyzerResults.Header2 = contentExtractorResults.Header2s[0]?.InnerText;

			if (contentExtractorResults.Header2s.Length > 1)
			{
				readabilityAnalyzerResults.Header2Second = contentExtractorResults.Header2s[1]?.InnerText;
			}
		}

		/// <summary>
		/// Adds the number of space-separated pieces in each header to WordCount. Only the space
		/// character separates words here, so "our\nteam" counts as one word. Lower-casing does not
		/// change the count. Null or empty header text adds nothing.
		/// </summary>
		private void BuildHeaderWordCount(ReadabilityAnalyzerResults readabilityAnalyzerResults, CQ headers)
		{
			for (int i = 0; i < headers.Length; i++)
			{
				string header = headers[i].InnerText?.ToLower();
				if (header.IsNotNullOrEmpty())
				{
					// RemoveEmptyEntries keeps runs of spaces from producing empty words: "our
					// team" counts as 2.
					var components = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					readabilityAnalyzerResults.WordCount = readabilityAnalyzerResults.WordCount + components.Length;
				}
			}
		}

		/// <summary>
		/// Collects header texts, per-level counts, header words and the overall header count.
		/// </summary>
		private void ParseHeaders(ReadabilityAnalyzerResults readabilityAnalyzerResults, TextExtractorResults contentExtractorResults)
		{
			BuildHeaderOnes(readabilityAnalyzerResults, contentExtractorResults);
			BuildHeaderTwos(readabilityAnalyzerResults, contentExtractorResults);

			readabilityAnalyzerResults.Header3Count = contentExtractorResults.Header3s.Length;
			readabilityAnalyzerResults.Header4Count = contentExtractorResults.Header4s.Length;
			readabilityAnalyzerResults.Header5Count = contentExtractorResults.Header5s.Length;
			readabilityAnalyzerResults.Header6Count = contentExtractorResults.Header6s.Length;

			// Header words are added whether or not DoReadability is set, while paragraph words
			// are added only when it is. WordCount therefore holds just header words when
			// readability is off.
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header1s);
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header2s);
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header3s);
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header4s);
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header5s);
			BuildHeaderWordCount(readabilityAnalyzerResults, contentExtractorResults.Header6s);

			// Counts elements, not non-empty texts, across all six levels.
			readabilityAnalyzerResults.HeaderCount = contentExtractorResults.Header1s.Length
				+ contentExtractorResults.Header2s.Length
				+ contentExtractorResults.Header3s.Length
				+ contentExtractorResults.Header4s.Length
				+ contentExtractorResults.Header5s.Length
				+ contentExtractorResults.Header6s.Length;
		}

		/// <summary>
		/// Always records the paragraph count, but runs the word, sentence, syllable and sentiment
		/// analysis only when readability is enabled.
		/// </summary>
		private void ParseParagraphs(IWebsiteAuditorConfiguration configuration, ReadabilityAnalyzerResults readabilityAnalyzerResults, TextExtractorResults contentExtractorResults)
		{
			// Set before the DoReadability check, so ParagraphCount is reported even when
			// readability is off.
			readabilityAnalyzerResults.ParagraphCount = contentExtractorResults.Paragraphs.Length;

			if (!configuration.DoReadability) { return; }

			for (int i = 0; i < contentExtractorResults.Paragraphs.Length; i++)
			{
				// Lower-cases each paragraph because IsVowel, the stop and sentiment lookups and
				// the lower-case easy-word entries all match lower-case text only.
				var paragraphText = contentExtractorResults.Paragraphs[i].InnerText?.ToLower();

				if (paragraphText.IsNotNullOrEmpty())
				{
					CreateParagraph(readabilityAnalyzerResults, paragraphText);
				}
			}
		}

		/// <summary>
		/// Splits a lower-cased paragraph into sentences and space-separated words. It updates the
		/// results' word, syllable, complex-word, easy-word and sentence counters, the reading-ease
		/// sample counters and the instance sentiment totals. Every call adds to running totals, so
		/// the results object collects all paragraphs of the page.
		/// </summary>
		private void CreateParagraph(ReadabilityAnalyzerResults readabilityAnalyzerResults, string text)
		{
			// Every '.', '!' and '?' ends a sentence, so decimals and abbreviations split too. For
			// example, "it costs 3.50 now." becomes "it costs 3" and "50 now".
			string[] sentences = SplitTextIntoSentences(text);

			// A paragraph made only of sentence punctuation yields no sentences, because empty
			// entries are removed.
			if (sentences.Length == 0) { return; }

			for (int i = 0; i < sentences.Length; i++)
			{
				// Words are split on the space character only, so tabs and line breaks stay inside
				// a token.
				string[] words = sentences[i]?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

				// A sentence made only of spaces has no tokens and is skipped without being
				// counted as a sentence.
				if (words == null || words.Length == 0) { continue; }

				// The sample sentence counter advances for every sentence that starts while the
				// sample word count is 100 or less. Together with the word guard below, the sample
				// stops after at most 101 words. These counters feed
				// FleschKincaidReadingEaseScore2.
				if (readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount <= 100)
				{
					readabilityAnalyzerResults.FleschKincaidReadingEaseSentenceCount++;
				}
				for (int j = 0; j < words.Length; j++)
				{
					var word = words[j];
					// Removes each entity string from the word in the set's enumeration order. A
					// word made only of entity text becomes empty and is dropped by the next
					// check.
					word = _htmlEntities.Aggregate(word, (current, entity) => current.Replace(entity, string.Empty));

					// Drops empty, one-character and numeric tokens. For example, "a", "42",
					// "1,000" and "(7)" are all skipped, so one-character words never reach the
					// stop, sentiment or easy-word checks.
					if (string.IsNullOrEmpty(word) || word.Length == 1 || IsNumeric(word))
					{
						continue;
					}

					// Counted before the stop-word check, so stop words still add to WordCount,
					// syllables and the sample totals. Attached punctuation such as a trailing
					// comma stays part of the word.
					readabilityAnalyzerResults.WordCount++;
					int numberOfSyllables = NumberOfSyllables(word);
					// More than two syllables makes a word complex. For example, "beautiful" has
					// vowel runs "eau", "i" and "u", giving 3.
					if (numberOfSyllables > 2)
					{
						readabilityAnalyzerResults.ComplexWordCount++;
					}

					readabilityAnalyzerResults.SyllableCount += numberOfSyllables;

					// The same guard as the sample sentence counter. The last increment takes the
					// sample from 100 to 101 words, and after that no more words or syllables are
					// sampled.
					if (readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount <= 100)
					{
						readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount++;
						readabilityAnalyzerResults.FleschKincaidReadingEaseSyllableCount += numberOfSyllables;
					}

					// Stop words skip only the sentiment and easy-word checks below. Their counts
					// above have already been taken.
					if (_stopWords.Contains(word)) { continue; }

					// Lookups need an exact, case-sensitive key, so "good," with its comma does
					// not match "good". Example: words valued +3 and −2 bring SentimentScore to 1
					// and SentimentWords to 2.
					if (_sentimentWords.ContainsKey(word))
					{
						int sentimentValue = _sentimentWords[word];
						SentimentScore += sentimentValue;
						if (sentimentValue < 0)
						{
							SentimentNegativeWords--;
						}
						if (sentimentValue > 0)
						{
							SentimentPositiveWords++;
						}
						SentimentWords++;
					}

					// Exact key match against the case-sensitive easy-word list, looked up with
					// the lower-cased word.
					if (EasyWordList.ContainsKey(word))
					{
						readabilityAnalyzerResults.EasyWordCount++;
					}
				}

				// Runs for every sentence with at least one token, even when all tokens were
				// filtered out. A sentence reading just "42" is counted but adds no words.
				readabilityAnalyzerResults.SentenceCount++;
			}
		}

		private void BuildReadabilityStatistics()
		{
		}

		/// <summary>
		/// NumberStyles.Any with the invariant culture accepts signs, thousands separators,
		/// parentheses, exponents and surrounding whitespace. For example, "-5", "1e3", "(7)" and
		/// "1,000" count as numeric, while "abc" does not.
		/// </summary>
		private static bool IsNumeric(string expression)
		{
			double number;
			return Double.TryParse(expression, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out number);
		}

		/// <summary>
		/// Strips the listed punctuation only from both ends and keeps inner characters. For
		/// example, "(hello)," becomes "hello" and "don't" stays unchanged.
		/// </summary>
		private static string Trim(string word)
		{
			return word.Trim(new[] { ' ', '.', '\'', '?', '/', '>', '<', '$', '!', '@', '%', '^', '*', '&', '+', ',', ';', ':', '"', '(', ')', '{', '}', '[', ']', '|', '-', '#' });
		}

		/// <summary>
		/// Splits on each of the three characters and drops empty pieces, so "wait... what?!" gives
		/// "wait" and " what". Leading spaces stay and are removed later by the word split.
		/// </summary>
		private string[] SplitTextIntoSentences(string text)
		{
			return text.Split(new []{'!', '?', '.'}, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Estimates syllables by first simplifying some letter groups, then counting runs of
		/// vowels, then adjusting for common endings. The result is never below 1. Example: "being"
		/// has one vowel run "ei", and the "ing" rule adds one because 'e' precedes "ing", giving
		/// 2.
		/// </summary>
		private int NumberOfSyllables(string word)
		{
			int total = 0;

			bool letterHit = false;
			// The replacements run in this order over the whole word, each on the previous result.
			// For example, "time" becomes "tim" and "home" becomes "hum", and "lovely" becomes
			// "lovly", which has vowel runs "o" and "y", giving 2.
			string testWord = word
				.Replace("ome", "um")
				.Replace("ime", "im")
				.Replace("imn", "imen")
				.Replace("ine", "in")
				.Replace("ely", "ly")
				.Replace("ure", "ur")
				.Replace("ery", "ry");

			// Counts each maximal run of vowels once. For example, "beauty" has the runs "eau" and
			// "y", giving 2.
			for (int i = 0; i < testWord.Length; i++)
			{
				if (IsVowel(testWord[i]))
				{
					if (!letterHit)
					{
						total++;
					}
					letterHit = true;
				}
				else
				{
					letterHit = false;
				}
			}

			// Only one ending rule applies, because these branches are else-if. The checks for "e"
			// and "es" come before "e's" and "ed".
			if (testWord.EndsWith("ing") || testWord.EndsWith("ings"))
			{
				if (testWord.Length > 4 && IsVowel(testWord[testWord.Length - 4]))
				{
					total++;
				}
			}
			else if (testWord.EndsWith("e") && !testWord.EndsWith("le"))
			{
				// A final "e" is treated as silent unless the word ends in "le". For example,
				// "make" drops from 2 to 1, while "table" stays at 2.
				total--;
			}
			else if (testWord.EndsWith("es"))
			{
				// Example: "hopes" has vowel runs "o" and "e", giving 2. It is longer than 4 and
				// 'o' sits fourth from the end, so the count drops to 1.
				if (testWord.Length > 4 && IsVowel(testWord[testWord.Length - 4]))
				{
					total--;
				}
			}
			else if (testWord.EndsWith("e's"))
			{
				// Example: "name's" has runs "a" and "e", giving 2. It is longer than 5 and 'a'
				// sits fifth from the end, so the count drops to 1.
				if (testWord.Length > 5 && IsVowel(testWord[testWord.Length - 5]))
				{
					total--;
				}
			}
			else if (testWord.EndsWith("ed"))
			{
				// Treats "ed" as silent except after 't' or 'd'. For example, "jumped" becomes 1,
				// while "wanted" stays at 2.
				if (!(testWord.EndsWith("ted") || testWord.EndsWith("ded"))) // tested||needed
				{
					total--;
				}
			}

			// Floors the result at 1. For example, "the" counts 1 run, the silent-e rule takes it
			// to 0, and 1 is returned.
			return total <= 0 ? 1 : total;
		}

		/// <summary>
		/// An alternative vowel-run counter: each run of a, e, i, o, u or y counts once, then a
		/// final "es" (in words longer than 2) or a final "e" (in words longer than 1) removes one.
		/// Unlike NumberOfSyllables it has no floor, so "the" returns 0, while "cake" returns 1.
		/// </summary>
		private int CountSyllables(string word)
		{
			char[] vowels = { 'a', 'e', 'i', 'o','u', 'y'};
			string currentWord = word;
			int numVowels = 0;
			bool lastWasVowel = false;
			foreach (char wc in currentWord)
			{
				bool foundVowel = false;
				foreach (char v in vowels)
				{
					//don't count diphthongs
					if (v == wc && lastWasVowel)
					{
						foundVowel = true;
						lastWasVowel = true;
						break;
					}
					else if (v == wc && !lastWasVowel)
					{
						numVowels++;
						foundVowel = true;
						lastWasVowel = true;
						break;
					}
				}

				// If full cycle and no vowel found, set lastWasVowel to false;
				if (!foundVowel)
				{
					lastWasVowel = false;
				}
			}

			// Remove es, it's usually silent
			if (currentWord.Length > 2 && currentWord.Substring(currentWord.Length - 2) == "es")
			{
				// The "es" test comes first, so a word ending in "es" loses one count, and the
				// plain "e" rule is not applied to it as well.
				numVowels--;
			}
			// remove silent e
			else if (currentWord.Length > 1 && currentWord.Substring(currentWord.Length - 1) == "e")
			{
				numVowels--;
			}

			return numVowels;
		}

		/// <summary>
		/// Only lower-case letters count, with 'y' included. Upper-case input is treated as
		/// consonants, which is why paragraph text is lower-cased before analysis.
		/// </summary>
		private bool IsVowel(char c)
		{
			switch (c)
			{
				case 'a':
				case 'e':
				case 'i':
				case 'o':
				case 'u':
				case 'y':
					return true;
			}
			return false;
		}

		/// <summary>
		/// Maps a reading-ease score to a band by testing ranges in order and returning the first
		/// match. Neighbouring ranges share a one-point seam (49–50, 59–60, 69–70, 79–80, 89–90),
		/// and the earlier test wins. For example, 49.5 gives Difficult, 59.2 gives
		/// FairlyDifficult, 89.5 gives Easy and 90 gives VeryEasy.
		/// </summary>
		private FleschKincaidReadingEase GetFleschKincaidReadingEase(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			int veryDifficult = FleschKincaidReadingEaseScoreNotSet;
			int difficult = 30;
			int fairlyDifficult = 50;
			int fairlyDifficult2 = 49;
			int standard = 60;
			int standard2 = 59;
			int fairlyEasy = 70;
			int fairlyEasy2 = 69;
			int easy = 80;
			int easy2 = 79;
			int veryEasy = 90;
			int veryEasy2 = 89;

			// The lower bound is exclusive at the sentinel, so a score equal to the sentinel
			// matches no band and falls through to Unknown.
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore > veryDifficult && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < difficult)
			{
				return FleschKincaidReadingEase.VeryDifficult;
			}
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= difficult && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < fairlyDifficult)
			{
				return FleschKincaidReadingEase.Difficult;
			}
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= fairlyDifficult2 && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < standard)
			{
				return FleschKincaidReadingEase.FairlyDifficult;
			}
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= standard2 && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < fairlyEasy)
			{
				return FleschKincaidReadingEase.Standard;
			}
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= fairlyEasy2 && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < easy)
			{
				return FleschKincaidReadingEase.FairlyEasy;
			}
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= easy2 && readabilityAnalyzerResults.FleschKincaidReadingEaseScore < veryEasy)
			{
				return FleschKincaidReadingEase.Easy;
			}
			// The open-ended top band is reached only by scores of 90 or more, because scores from
			// 89 to just under 90 already matched Easy.
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseScore >= veryEasy2)
			{
				return FleschKincaidReadingEase.VeryEasy;
			}

			return FleschKincaidReadingEase.Unknown;
		}

		/// <summary>
		/// Returns 0 when there are no words or no sentences, which also avoids a decimal
		/// DivideByZeroException. Otherwise it applies 0.39 × words per sentence + 11.8 × syllables
		/// per word − 15.59.
		/// </summary>
		private decimal FleschKincaidGradeLevel(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			if (readabilityAnalyzerResults.WordCount == 0) { return 0.0m; }
			if (readabilityAnalyzerResults.SentenceCount == 0) { return 0.0m; }

			return (0.39m * ((decimal)readabilityAnalyzerResults.WordCount / (decimal)readabilityAnalyzerResults.SentenceCount)) + (11.8m * ((decimal)readabilityAnalyzerResults.SyllableCount / (decimal)readabilityAnalyzerResults.WordCount)) - 15.59m;
		}

		/// <summary>
		/// Adds 0.4 × words per sentence to the complex-word percentage. Example: 100 words, 5
		/// sentences and 10 complex words give 8 + 10 = 18. It returns 0 for empty counts.
		/// </summary>
		private decimal GunningFogScore(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			if (readabilityAnalyzerResults.WordCount == 0) { return 0.0m; }
			if (readabilityAnalyzerResults.SentenceCount == 0) { return 0.0m; }

			return (0.4m * ((decimal)readabilityAnalyzerResults.WordCount / (decimal)readabilityAnalyzerResults.SentenceCount)) + (100m * (decimal)readabilityAnalyzerResults.ComplexWordCount / (decimal)readabilityAnalyzerResults.WordCount);
		}

		/// <summary>
		/// Example: 100 words, 5 sentences and 8 difficult words give 0.1579 × 8 + 0.0496 × 20 =
		/// 2.2552. Because the difficult share of 8% exceeds 5%, 3.6365 is added, giving 5.8917. It
		/// returns 0 for empty counts.
		/// </summary>
		private decimal DaleChall(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			if (readabilityAnalyzerResults.WordCount == 0) { return 0.0m; }
			if (readabilityAnalyzerResults.SentenceCount == 0) { return 0.0m; }

			decimal percentageDifficultWords = ((decimal)readabilityAnalyzerResults.DifficultWordCount / (decimal)readabilityAnalyzerResults.WordCount) * 100.0m;
			decimal part1 = 0.1579m * percentageDifficultWords;
			decimal part2 = 0.0496m * ((decimal)readabilityAnalyzerResults.WordCount / (decimal)readabilityAnalyzerResults.SentenceCount);
			decimal daleChall = part1 + part2;

			if (percentageDifficultWords > 5.0m)
			{
				daleChall = daleChall + 3.6365m;
			}

			return daleChall;
		}

		/// <summary>
		/// Assumes 200 words per minute, computed in decimal, so 125 words give 125 / 200 × 60 =
		/// 37.5 seconds.
		/// </summary>
		private decimal ReadingTimeInSeconds(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			if (readabilityAnalyzerResults.WordCount == 0) { return 0.0m; }
			return (decimal)readabilityAnalyzerResults.WordCount / 200 * 60;
		}

		/// <remarks>
		/// X = average number of words per sentence
		/// Y = average number of syllables per word
		/// Z = higher the value - the easier the text is to read.
		/// 
		/// 100-90 easily understood by an average 11 year old student.
		///   90-80 easy to read.
		///   80-70 fairly easy to read.
		///   70-60 plain English; easily understood by 13- to 15-year-old students.
		///   60-50 fairly difficult to read.
		///   50-30 difficult to read.
		///   30-0  very difficult to read. Best understood by university graduates.
		/// </remarks>
		private decimal FleschKincaidReadingEaseScore(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			// Returns the sentinel rather than 0, because 0 and negative values are legitimate
			// scores, and Analyze tells them apart by comparing against the sentinel.
			if (readabilityAnalyzerResults.WordCount == 0) { return FleschKincaidReadingEaseScoreNotSet; }
			if (readabilityAnalyzerResults.SentenceCount == 0) { return FleschKincaidReadingEaseScoreNotSet; }

			decimal x = 1.015m * ((decimal)readabilityAnalyzerResults.WordCount / (decimal)readabilityAnalyzerResults.SentenceCount);
			decimal y = 84.6m * ((decimal)readabilityAnalyzerResults.SyllableCount / (decimal)readabilityAnalyzerResults.WordCount);
			// Example: 100 words, 5 sentences and 150 syllables give 206.835 − 20.3 − 126.9 =
			// 59.635, which GetFleschKincaidReadingEase places in the FairlyDifficult band.
			decimal fleschKincaidReadingEaseScore = 206.835m - x - y;
			return fleschKincaidReadingEaseScore;
		}

		/// <summary>
		/// The same reading-ease formula applied to the sample counters that CreateParagraph fills
		/// from roughly the first 101 words. Unlike the full version, it returns 0, not the
		/// sentinel, when the sample is empty.
		/// </summary>
		private decimal FleschKincaidReadingEaseScore2(ReadabilityAnalyzerResults readabilityAnalyzerResults)
		{
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount == 0) { return 0.0m; }
			if (readabilityAnalyzerResults.FleschKincaidReadingEaseSentenceCount == 0) { return 0.0m; }

			decimal x = 1.015m * ((decimal)readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount / (decimal)readabilityAnalyzerResults.FleschKincaidReadingEaseSentenceCount);
			decimal y = 84.6m * ((decimal)readabilityAnalyzerResults.FleschKincaidReadingEaseSyllableCount / (decimal)readabilityAnalyzerResults.FleschKincaidReadingEaseWordCount);
			decimal fleschKincaidReadingEaseScore = 206.835m - x - y;
			return fleschKincaidReadingEaseScore;
		}

		/// <summary>
		/// Turns a stem term back into readable text. A multi-word term is split on spaces and each
		/// stem is mapped separately, then rejoined. A stem with no matching word becomes an empty
		/// string, so "run fast" with no word for "fast" gives "running " with a trailing space.
		/// </summary>
		private string GetTermFromStemTerm(List<Word> allWords, string term)
		{
			if (term.IndexOf(" ") > -1)
			{
				string[] words = term.Split(' ');
				string[] result = new string[words.Length];
				for (int i = 0; i < words.Length; i++)
				{
					result[i] = GetTermFromStem(allWords, words[i]);
				}

				return string.Join(" ", result);
			}

			return GetTermFromStem(allWords, term);
		}

		/// <summary>
		/// Returns the text of a word whose Stem equals the given stem, or an empty string when
		/// none matches.
		/// </summary>
		private string GetTermFromStem(List<Word> allWords, string stem)
		{
			List<Word> matchingWords = allWords.Where(n => n.Stem == stem).ToList();

			if (matchingWords.Count > 0)
			{
				// Within each group every Text is the same, so each count is 1. The stable
				// OrderByDescending therefore keeps groups in first-appearance order, and the
				// result is the text of the earliest matching word in allWords.
				TextCount<string, int> popular = matchingWords
					.GroupBy(n => n.Text)
					.Select(grp => new TextCount<string, int>(grp.Key, grp.Select(x => x.Text).Distinct().Count()))
					.OrderByDescending(n => n.Count)
					.First();
				return popular.Text;
			}

			return string.Empty;
		}

		/// <summary>
		/// For every ordered pair of distinct terms, counts the sentences containing both terms and
		/// divides by the number of paragraphs, using 0.1 when they never share a sentence. The
		/// result is nested as termFWGs[t1][t2], and the pairs (a,b) and (b,a) are stored
		/// separately with equal values.
		/// </summary>
		private Dictionary<string, Dictionary<string, decimal>> FillTermFwgCollection(List<Paragraph> paragraphs, Dictionary<decimal, string> termsG)
		{
			Dictionary<string, Dictionary<string, decimal>> termFWGs = new Dictionary<string, Dictionary<string, decimal>>();
			// Counts one entry per paragraph, so the divisor is the number of paragraphs, not the
			// number of sentences. Because the numerator counts sentences, a ratio can exceed 1.
			int termfwgSentenceCount = paragraphs.Select(n => n.Sentences).Count();
			for (int i = 0; i < termsG.Values.ToArray().Length; i++)
			{
				string t1 = termsG.Values.ToArray()[i];
				foreach (KeyValuePair<decimal, string> keyValuePair in termsG)
				{
					string t2 = keyValuePair.Value;
					// Pairs are compared by term text, so a term is never paired with itself.
					if (t2 != t1)
					{
						// termFWG
						int termsCoOccurCount = 0;

						foreach (Paragraph p in paragraphs)
						{
							foreach (Sentence sentence in p.Sentences)
							{
								if (TermsCoOccur(sentence, t1, t2))
								{
									termsCoOccurCount++;
								}
							}
						}

						// Example: two terms share 2 sentences across 4 paragraphs, giving 0.5.
						// The division only runs when the co-occurrence count is positive, which
						// requires at least one paragraph, so it cannot divide by zero.
						decimal termFWG = termsCoOccurCount > 0 ? (decimal)termsCoOccurCount / (decimal)termfwgSentenceCount : 0.1m;

						if (!termFWGs.ContainsKey(t1))
						{
							termFWGs.Add(t1, new Dictionary<string, decimal>());
						}

						// Relies on termsG holding each term text under one key only, as
						// SortTermsIntoProbabilities produces. A repeated text would make this Add
						// throw ArgumentException.
						termFWGs[t1].Add(t2, termFWG);
					}
				}
			}

			return termFWGs;
		}

		/// <summary>
		/// True when both terms occur anywhere in the same sentence, in any order. The matches may
		/// overlap or even be the same word.
		/// </summary>
		private bool TermsCoOccur(Sentence sentence, string w, string g)
		{
			if (TermInSentence(sentence, w) && TermInSentence(sentence, g))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// A single-word term matches any word whose Stem is equal to it. A two-word term is tested
		/// only where its second word sits at index 3 or later, and a three-word term only where
		/// its last word sits at index 4 or later. Terms of four or more words never match.
		/// </summary>
		private bool TermInSentence(Sentence sentence, string term)
		{
			bool found = false;
			if (term.IndexOf(" ") > -1)
			{
				string[] multiple = term.Split(' ');
				for (int wc = 0; wc < sentence.Words.Count; wc++)
				{
					Word sWord = sentence.Words[wc];

					// Compares the previous word's stem with the first part and the current word's
					// stem with the second part.
					if (multiple.Length == 2 && wc > 2)
					{
						Word prevWord = sentence.Words[wc - 1];
						if (multiple[0] == prevWord.Stem && multiple[1] == sWord.Stem)
						{
							found = true;
							break;
						}
					}
					else if (multiple.Length == 3 && wc > 3)
					{
						// Despite its name, twoWordsAgoWord is the word at wc − 1 and is matched
						// against the middle part, while prevPrevWord at wc − 2 is matched against
						// the first part.
						Word twoWordsAgoWord = sentence.Words[wc - 1];
						Word prevPrevWord = sentence.Words[wc - 2];

						if (multiple[0] == prevPrevWord.Stem && multiple[1] == twoWordsAgoWord.Stem && multiple[2] == sWord.Stem)
						{
							found = true;
							break;
						}
					}
				}
			}
			else
			{
				// Stops at the first word whose stem matches.
				for (int wc = 0; wc < sentence.Words.Count; wc++)
				{
					if (sentence.Words[wc].Stem == term)
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// For each selected term, in ascending probability order, sums a weight over every
		/// sentence containing the term. It stores that sum in termNw and sum / termTotal in the
		/// returned dictionary. SortTermsIntoProbabilities must run first, because it fills termsG
		/// and sets termTotal to the total term count.
		/// </summary>
		private Dictionary<string, decimal> FillTermPgNwCollections(List<Paragraph> paragraphs, Dictionary<decimal, string> termsG, ref Dictionary<string, int> termNw, ref int termTotal)
		{
			Dictionary<string, decimal> termPgs = new Dictionary<string, decimal>();
			// Ordering by key makes termNw and the result be filled from the least to the most
			// probable term.
			foreach (KeyValuePair<decimal, string> keyValuePair in termsG.OrderBy(p => p.Key))
			{
				string term = keyValuePair.Value;

				int totSentenceCount = 0;

				foreach (Paragraph p in paragraphs)
				{
					foreach (Sentence sentence in p.Sentences)
					{
						bool found = false;
						// Matches terms with the same positional rules as TermInSentence.
						if (term.IndexOf(" ") > -1)
						{
							string[] multiple = term.Split(' ');
							for (int wc = 0; wc < sentence.Words.Count; wc++)
							{
								Word sWord = sentence.Words[wc];

								if (multiple.Length == 2 && wc > 2)
								{
									Word prevWord = sentence.Words[wc - 1];
									if (multiple[0] == prevWord.Stem && multiple[1] == sWord.Stem)
									{
										found = true;
										break;
									}
								}
								else if (multiple.Length == 3 && wc > 3)
								{
									Word twoWordsAgoWord = sentence.Words[wc - 1];
									Word prevPrevWord = sentence.Words[wc - 2];

									if (multiple[0] == prevPrevWord.Stem && multiple[1] == twoWordsAgoWord.Stem && multiple[2] == sWord.Stem)
									{
										found = true;
										break;
									}
								}
							}
						}
						else
						{
							for (int wc = 0; wc < sentence.Words.Count; wc++)
							{
								if (sentence.Words[wc].Stem == term)
								{
									found = true;
									break;
								}
							}
						}

						if (found)
						{
							// A sentence of n words adds n + (n − 2) + (n − 1), the number of
							// one-, three- and two-word terms GetWordTermOccurence counts for it.
							// For example, 5 words add 12 and 3 words add 6.
							totSentenceCount += sentence.Words.Count;
							if (sentence.Words.Count > 2)
							{
								totSentenceCount += sentence.Words.Count - 2;
							}
							if (sentence.Words.Count > 1)
							{
								totSentenceCount += sentence.Words.Count - 1;
							}
						}
					}
				}

				// Add throws if termNw already holds the term, so the caller's dictionary must not
				// contain any of the selected terms.
				termNw.Add(term, totSentenceCount);
				// A termTotal of 0 makes this decimal division throw DivideByZeroException.
				// Example: sums of 12 + 6 = 18 with a termTotal of 90 give 0.2.
				decimal termPg = (decimal)totSentenceCount / (decimal)termTotal;
				termPgs.Add(term, termPg);
			}

			return termPgs;
		}

		/// <summary>
		/// Adds every term count onto termTotal, gives each term the probability count / total with
		/// a unique key, then picks a subset of terms. The subset goes into the returned
		/// dictionary, keyed by probability, and into termsX2 with the value 0.0.
		/// </summary>
		private Dictionary<decimal, string> SortTermsIntoProbabilities(Dictionary<string, int> counts, ref Dictionary<string, decimal> termsX2, ref int termTotal)
		{
			// sort terms into probabilities
			var terms = new Dictionary<decimal, string>();
			var terms2 = new Dictionary<decimal, string>();
			foreach (var keyValuePair in counts)
			{
				// Adds onto the incoming value instead of assigning it, so the caller must pass 0
				// to get the plain total.
				termTotal = termTotal + keyValuePair.Value;
			}

			decimal dTermTotal = termTotal;

			foreach (var keyValuePair in counts)
			{
				decimal probability = (decimal)keyValuePair.Value / dTermTotal;
				// Equal probabilities are made unique by subtracting 0.00001 until the key is
				// free. For example, counts {a:3, b:3, c:4} with a total of 10 give a 0.3, b
				// 0.29999 and c 0.4.
				while (terms.ContainsKey(probability))
				{
					probability -= 0.00001m;
				}
				terms.Add(probability, keyValuePair.Key);
			}

			// Takes a tenth of the term count, clamped so that values above 30 become 30 and
			// values below 10 become 5, then capped at the number of terms. For example, 400 terms
			// give 30, 150 give 15, 50 give 5 and 3 give 3.
			int count10Percent = counts.Count / 10;
			if (count10Percent > 30)
			{
				count10Percent = 30;
			}
			else if (count10Percent < 10)
			{
				count10Percent = 5;
			}

			if (count10Percent > counts.Count)
			{
				count10Percent = counts.Count;
			}
			decimal[] keyArray = new decimal[terms.Count];
			// Keys come out in the dictionary's enumeration order; they are never sorted by
			// probability here.
			terms.Keys.CopyTo(keyArray, 0);

			// Walks from the last key backwards and takes count10Percent of them. For example,
			// with 12 keys and a count of 5, the loop takes indices 11 down to 7. Empty counts
			// give a count of 0 and an empty result.
			for (int i = keyArray.Length - 1; i > keyArray.Length - count10Percent - 1; i--)
			{
				decimal key = keyArray[i];
				var term = terms[key];

				terms2.Add(key, term);
				// Add throws if termsX2 already holds the term, so the caller's dictionary must
				// not contain it beforehand.
				termsX2.Add(term, 0.0m);
			}

			return terms2;
		}

		/// <summary>
		/// Counts stem terms sentence by sentence: every single stem, every pair of neighbouring
		/// stems and every run of three, joined by single spaces. Terms never span two sentences.
		/// For example, stems [a, b, c] give a, b, "a b", c, "b c" and "a b c", each counted once.
		/// </summary>
		private Dictionary<string, int> GetWordTermOccurence(List<Paragraph> paragraphs)
		{
			var counts = new Dictionary<string, int>();
			foreach (Paragraph paragraph in paragraphs)
			{
				foreach (Sentence sentence in paragraph.Sentences)
				{
					for (int wc = 0; wc < sentence.Words.Count; wc++)
					{
						Word sentenceWord = sentence.Words[wc];

						// Usual single word occurance
						CountTerm(counts, sentenceWord.Stem);

						if (wc > 0) // We can do double word, because this isn't the first word in the sentence
						{
							// Two worded terms
							string multiple = sentence.Words[wc - 1].Stem + " " + sentenceWord.Stem;
							CountTerm(counts, multiple);
						}

						if (wc > 1) // We can do three worded terms because this isn't the second word in the sentence
						{
							Word prevWord = sentence.Words[wc - 1];
							Word prevPrevWord = sentence.Words[wc - 2];
							// Stems are joined in sentence order, from two words back to the
							// current word, matching the order FillTermPgNwCollections and
							// TermInSentence expect when splitting a term on spaces.
							string multiple = prevPrevWord.Stem + " " + prevWord.Stem + " " + sentenceWord.Stem;
							CountTerm(counts, multiple);
						}
					}
				}
			}

			return counts;
		}

		/// <summary>
		/// Increments the count for an existing key or starts a new key at 1.
		/// </summary>
		private void CountTerm(Dictionary<string, int> counts, string stem)
		{
			if (counts.ContainsKey(stem))
			{
				counts[stem]++;
			}
			else
			{
				counts.Add(stem, 1);
			}
		}

		/// <summary>
		/// Builds the easy-word membership list read by CreateParagraph.
		/// </summary>
		private static void BuildEasyWords()
		{
			// The collection initializer calls Add for each entry, so a repeated key would throw
			// and abort the static constructor. Keys use the default case-sensitive comparer,
			// while lookups use lower-cased words, and tokens containing '.' never reach the
			// lookup because sentences are split on periods.
			EasyWordList = new Dictionary<string, int>
			{
				{"a", 0}, {"able", 0}, {"aboard", 0}, {"about", 0}, {"above", 0}, {"absent", 0}, {"accept", 0}, {"accident", 0}, {"account", 0}, {"ache", 0},
				{"aching", 0}, {"acorn", 0}, {"acre", 0}, {"across", 0}, {"act", 0}, {"acts", 0}, {"add", 0}, {"address", 0}, {"admire", 0}, {"adventure", 0},
				{"afar", 0}, {"afraid", 0}, {"after", 0}, {"afternoon", 0}, {"afterward", 0}, {"afterwards", 0}, {"again", 0}, {"against", 0}, {"age", 0}, {"aged", 0},
				{"ago", 0}, {"agree", 0}, {"ah", 0}, {"ahead", 0}, {"aid", 0}, {"aim", 0}, {"air", 0}, {"airfield", 0}, {"airplane", 0}, {"airport", 0},
				{"airship", 0}, {"airy", 0}, {"alarm", 0}, {"alike", 0}, {"alive", 0}, {"all", 0}, {"alley", 0}, {"alligator", 0}, {"allow", 0}, {"almost", 0},
				{"alone", 0}, {"along", 0}, {"aloud", 0}, {"already", 0}, {"also", 0}, {"always", 0}, {"am", 0}, {"America", 0}, {"American", 0}, {"among", 0},
				{"amount", 0}, {"an", 0}, {"and", 0}, {"angel", 0}, {"anger", 0}, {"angry", 0}, {"animal", 0}, {"another", 0}, {"answer", 0}, {"ant", 0},
				{"any", 0}, {"anybody", 0}, {"anyhow", 0}, {"anyone", 0}, {"anything", 0}, {"anyway", 0}, {"anywhere", 0}, {"apart", 0}, {"apartment", 0}, {"ape", 0},
				{"apiece", 0}, {"appear", 0}, {"apple", 0}, {"April", 0}, {"apron", 0}, {"are", 0}, {"aren't", 0}, {"arise", 0}, {"arithmetic", 0}, {"arm", 0},
				{"armful", 0}, {"army", 0}, {"arose", 0}, {"around", 0}, {"arrange", 0}, {"arrive", 0}, {"arrived", 0}, {"arrow", 0}, {"art", 0}, {"artist", 0},
				{"as", 0}, {"ash", 0}, {"ashes", 0}, {"aside", 0}, {"ask", 0}, {"asleep", 0}, {"at", 0}, {"ate", 0}, {"attack", 0}, {"attend", 0},
				{"attention", 0}, {"August", 0}, {"aunt", 0}, {"author", 0}, {"auto", 0}, {"automobile", 0}, {"autumn", 0}, {"avenue", 0}, {"awake", 0}, {"awaken", 0},
				{"away", 0}, {"awful", 0}, {"awfully", 0}, {"awhile", 0}, {"ax", 0}, {"axe", 0}, {"baa", 0}, {"babe", 0}, {"babies", 0}, {"back", 0},
				{"background", 0}, {"backward", 0}, {"backwards", 0}, {"bacon", 0}, {"bad", 0}, {"badge", 0}, {"badly", 0}, {"bag", 0}, {"bake", 0}, {"baker", 0},
				{"bakery", 0}, {"baking", 0}, {"ball", 0}, {"balloon", 0}, {"banana", 0}, {"band", 0}, {"bandage", 0}, {"bang", 0}, {"banjo", 0}, {"bank", 0},
				{"banker", 0}, {"bar", 0}, {"barber", 0}, {"bare", 0}, {"barefoot", 0}, {"barely", 0}, {"bark", 0}, {"barn", 0}, {"barrel", 0}, {"base", 0},
				{"baseball", 0}, {"basement", 0}, {"basket", 0}, {"bat", 0}, {"batch", 0}, {"bath", 0}, {"bathe", 0}, {"bathing", 0}, {"bathroom", 0}, {"bathtub", 0},
				{"battle", 0}, {"battleship", 0}, {"bay", 0}, {"be", 0}, {"beach", 0}, {"bead", 0}, {"beam", 0}, {"bean", 0}, {"bear", 0}, {"beard", 0},
				{"beast", 0}, {"beat", 0}, {"beating", 0}, {"beautiful", 0}, {"beautify", 0}, {"beauty", 0}, {"became", 0}, {"because", 0}, {"become", 0}, {"becoming", 0},
				{"bed", 0}, {"bedbug", 0}, {"bedroom", 0}, {"bedspread", 0}, {"bedtime", 0}, {"bee", 0}, {"beech", 0}, {"beef", 0}, {"beefsteak", 0}, {"beehive", 0},
				{"been", 0}, {"beer", 0}, {"beet", 0}, {"before", 0}, {"beg", 0}, {"began", 0}, {"beggar", 0}, {"begged", 0}, {"begin", 0}, {"beginning", 0},
				{"begun", 0}, {"behave", 0}, {"behind", 0}, {"being", 0}, {"believe", 0}, {"bell", 0}, {"belong", 0}, {"below", 0}, {"belt", 0}, {"bench", 0},
				{"bend", 0}, {"beneath", 0}, {"bent", 0}, {"berries", 0}, {"berry", 0}, {"beside", 0}, {"besides", 0}, {"best", 0}, {"bet", 0}, {"better", 0},
				{"between", 0}, {"bib", 0}, {"bible", 0}, {"bicycle", 0}, {"bid", 0}, {"big", 0}, {"bigger", 0}, {"bill", 0}, {"billboard", 0}, {"bin", 0},
				{"bind", 0}, {"bird", 0}, {"birth", 0}, {"birthday", 0}, {"biscuit", 0}, {"bit", 0}, {"bite", 0}, {"biting", 0}, {"bitter", 0}, {"black", 0},
				{"blackberry", 0}, {"blackbird", 0}, {"blackboard", 0}, {"blackness", 0}, {"blacksmith", 0}, {"blame", 0}, {"blank", 0}, {"blanket", 0}, {"blast", 0}, {"blaze", 0},
				{"bleed", 0}, {"bless", 0}, {"blessing", 0}, {"blew", 0}, {"blind", 0}, {"blindfold", 0}, {"blinds", 0}, {"block", 0}, {"blood", 0}, {"bloom", 0},
				{"blossom", 0}, {"blot", 0}, {"blow", 0}, {"blue", 0}, {"blueberry", 0}, {"bluebird", 0}, {"blush", 0}, {"board", 0}, {"boast", 0}, {"boat", 0},
				{"bob", 0}, {"bobwhite", 0}, {"bodies", 0}, {"body", 0}, {"boil", 0}, {"boiler", 0}, {"bold", 0}, {"bone", 0}, {"bonnet", 0}, {"boo", 0},
				{"book", 0}, {"bookcase", 0}, {"bookkeeper", 0}, {"boom", 0}, {"boot", 0}, {"born", 0}, {"borrow", 0}, {"boss", 0}, {"both", 0}, {"bother", 0},
				{"bottle", 0}, {"bottom", 0}, {"bought", 0}, {"bounce", 0}, {"bow", 0}, {"bowl", 0}, {"bow-wow", 0}, {"box", 0}, {"boxcar", 0}, {"boxer", 0},
				{"boxes", 0}, {"boy", 0}, {"boyhood", 0}, {"bracelet", 0}, {"brain", 0}, {"brake", 0}, {"bran", 0}, {"branch", 0}, {"brass", 0}, {"brave", 0},
				{"bread", 0}, {"break", 0}, {"breakfast", 0}, {"breast", 0}, {"breath", 0}, {"breathe", 0}, {"breeze", 0}, {"brick", 0}, {"bride", 0}, {"bridge", 0},
				{"bright", 0}, {"brightness", 0}, {"bring", 0}, {"broad", 0}, {"broadcast", 0}, {"broke", 0}, {"broken", 0}, {"brook", 0}, {"broom", 0}, {"brother", 0},
				{"brought", 0}, {"brown", 0}, {"brush", 0}, {"bubble", 0}, {"bucket", 0}, {"buckle", 0}, {"bud", 0}, {"buffalo", 0}, {"bug", 0}, {"buggy", 0},
				{"build", 0}, {"building", 0}, {"built", 0}, {"bulb", 0}, {"bull", 0}, {"bullet", 0}, {"bum", 0}, {"bumblebee", 0}, {"bump", 0}, {"bun", 0},
				{"bunch", 0}, {"bundle", 0}, {"bunny", 0}, {"burn", 0}, {"burst", 0}, {"bury", 0}, {"bus", 0}, {"bush", 0}, {"bushel", 0}, {"business", 0},
				{"busy", 0}, {"but", 0}, {"butcher", 0}, {"butt", 0}, {"butter", 0}, {"buttercup", 0}, {"butterfly", 0}, {"buttermilk", 0}, {"butterscotch", 0}, {"button", 0},
				{"buttonhole", 0}, {"buy", 0}, {"buzz", 0}, {"by", 0}, {"bye", 0}, {"cab", 0}, {"cabbage", 0}, {"cabin", 0}, {"cabinet", 0}, {"cackle", 0},
				{"cage", 0}, {"cake", 0}, {"calendar", 0}, {"calf", 0}, {"call", 0}, {"caller", 0}, {"calling", 0}, {"came", 0}, {"camel", 0}, {"camp", 0},
				{"campfire", 0}, {"can", 0}, {"canal", 0}, {"canary", 0}, {"candle", 0}, {"candlestick", 0}, {"candy", 0}, {"cane", 0}, {"cannon", 0}, {"cannot", 0},
				{"canoe", 0}, {"can't", 0}, {"canyon", 0}, {"cap", 0}, {"cape", 0}, {"capital", 0}, {"captain", 0}, {"car", 0}, {"card", 0}, {"cardboard", 0},
				{"care", 0}, {"careful", 0}, {"careless", 0}, {"carelessness", 0}, {"carload", 0}, {"carpenter", 0}, {"carpet", 0}, {"carriage", 0}, {"carrot", 0}, {"carry", 0},
				{"cart", 0}, {"carve", 0}, {"case", 0}, {"cash", 0}, {"cashier", 0}, {"castle", 0}, {"cat", 0}, {"catbird", 0}, {"catch", 0}, {"catcher", 0},
				{"caterpillar", 0}, {"catfish", 0}, {"catsup", 0}, {"cattle", 0}, {"caught", 0}, {"cause", 0}, {"cave", 0}, {"ceiling", 0}, {"cell", 0}, {"cellar", 0},
				{"cent", 0}, {"center", 0}, {"cereal", 0}, {"certain", 0}, {"certainly", 0}, {"chain", 0}, {"chair", 0}, {"chalk", 0}, {"champion", 0}, {"chance", 0},
				{"change", 0}, {"chap", 0}, {"charge", 0}, {"charm", 0}, {"chart", 0}, {"chase", 0}, {"chatter", 0}, {"cheap", 0}, {"cheat", 0}, {"check", 0},
				{"checkers", 0}, {"cheek", 0}, {"cheer", 0}, {"cheese", 0}, {"cherry", 0}, {"chest", 0}, {"chew", 0}, {"chick", 0}, {"chicken", 0}, {"chief", 0},
				{"child", 0}, {"childhood", 0}, {"children", 0}, {"chill", 0}, {"chilly", 0}, {"chimney", 0}, {"chin", 0}, {"china", 0}, {"chip", 0}, {"chipmunk", 0},
				{"chocolate", 0}, {"choice", 0}, {"choose", 0}, {"chop", 0}, {"chorus", 0}, {"chose", 0}, {"chosen", 0}, {"christen", 0}, {"Christmas", 0}, {"church", 0},
				{"churn", 0}, {"cigarette", 0}, {"circle", 0}, {"circus", 0}, {"citizen", 0}, {"city", 0}, {"clang", 0}, {"clap", 0}, {"class", 0}, {"classmate", 0},
				{"classroom", 0}, {"claw", 0}, {"clay", 0}, {"clean", 0}, {"cleaner", 0}, {"clear", 0}, {"clerk", 0}, {"clever", 0}, {"click", 0}, {"cliff", 0},
				{"climb", 0}, {"clip", 0}, {"cloak", 0}, {"clock", 0}, {"close", 0}, {"closet", 0}, {"cloth", 0}, {"clothes", 0}, {"clothing", 0}, {"cloud", 0},
				{"cloudy", 0}, {"clover", 0}, {"clown", 0}, {"club", 0}, {"cluck", 0}, {"clump", 0}, {"coach", 0}, {"coal", 0}, {"coast", 0}, {"coat", 0},
				{"cob", 0}, {"cobbler", 0}, {"cocoa", 0}, {"coconut", 0}, {"cocoon", 0}, {"cod", 0}, {"codfish", 0}, {"coffee", 0}, {"coffeepot", 0}, {"coin", 0},
				{"cold", 0}, {"collar", 0}, {"college", 0}, {"color", 0}, {"colored", 0}, {"colt", 0}, {"column", 0}, {"comb", 0}, {"come", 0}, {"comfort", 0},
				{"comic", 0}, {"coming", 0}, {"company", 0}, {"compare", 0}, {"conductor", 0}, {"cone", 0}, {"connect", 0}, {"coo", 0}, {"cook", 0}, {"cooked", 0},
				{"cooking", 0}, {"cookie", 0}, {"cookies", 0}, {"cool", 0}, {"cooler", 0}, {"coop", 0}, {"copper", 0}, {"copy", 0}, {"cord", 0}, {"cork", 0},
				{"corn", 0}, {"corner", 0}, {"correct", 0}, {"cost", 0}, {"cot", 0}, {"cottage", 0}, {"cotton", 0}, {"couch", 0}, {"cough", 0}, {"could", 0},
				{"couldn't", 0}, {"count", 0}, {"counter", 0}, {"country", 0}, {"county", 0}, {"course", 0}, {"court", 0}, {"cousin", 0}, {"cover", 0}, {"cow", 0},
				{"coward", 0}, {"cowardly", 0}, {"cowboy", 0}, {"cozy", 0}, {"crab", 0}, {"crack", 0}, {"cracker", 0}, {"cradle", 0}, {"cramps", 0}, {"cranberry", 0},
				{"crank", 0}, {"cranky", 0}, {"crash", 0}, {"crawl", 0}, {"crazy", 0}, {"cream", 0}, {"creamy", 0}, {"creek", 0}, {"creep", 0}, {"crept", 0},
				{"cried", 0}, {"croak", 0}, {"crook", 0}, {"crooked", 0}, {"crop", 0}, {"cross", 0}, {"crossing", 0}, {"cross-eyed", 0}, {"crow", 0}, {"crowd", 0},
				{"crowded", 0}, {"crown", 0}, {"cruel", 0}, {"crumb", 0}, {"crumble", 0}, {"crush", 0}, {"crust", 0}, {"cry", 0}, {"cries", 0}, {"cub", 0},
				{"cuff", 0}, {"cup", 0}, {"cupboard", 0}, {"cupful", 0}, {"cure", 0}, {"curl", 0}, {"curly", 0}, {"curtain", 0}, {"curve", 0}, {"cushion", 0},
				{"custard", 0}, {"customer", 0}, {"cut", 0}, {"cute", 0}, {"cutting", 0}, {"dab", 0}, {"dad", 0}, {"daddy", 0}, {"daily", 0}, {"dairy", 0},
				{"daisy", 0}, {"dam", 0}, {"damage", 0}, {"dame", 0}, {"damp", 0}, {"dance", 0}, {"dancer", 0}, {"dancing", 0}, {"dandy", 0}, {"danger", 0},
				{"dangerous", 0}, {"dare", 0}, {"dark", 0}, {"darkness", 0}, {"darling", 0}, {"darn", 0}, {"dart", 0}, {"dash", 0}, {"date", 0}, {"daughter", 0},
				{"dawn", 0}, {"day", 0}, {"daybreak", 0}, {"daytime", 0}, {"dead", 0}, {"deaf", 0}, {"deal", 0}, {"dear", 0}, {"death", 0}, {"December", 0},
				{"decide", 0}, {"deck", 0}, {"deed", 0}, {"deep", 0}, {"deer", 0}, {"defeat", 0}, {"defend", 0}, {"defense", 0}, {"delight", 0}, {"den", 0},
				{"dentist", 0}, {"depend", 0}, {"deposit", 0}, {"describe", 0}, {"desert", 0}, {"deserve", 0}, {"desire", 0}, {"desk", 0}, {"destroy", 0}, {"devil", 0},
				{"dew", 0}, {"diamond", 0}, {"did", 0}, {"didn't", 0}, {"die", 0}, {"died", 0}, {"dies", 0}, {"difference", 0}, {"different", 0}, {"dig", 0},
				{"dim", 0}, {"dime", 0}, {"dine", 0}, {"ding-dong", 0}, {"dinner", 0}, {"dip", 0}, {"direct", 0}, {"direction", 0}, {"dirt", 0}, {"dirty", 0},
				{"discover", 0}, {"dish", 0}, {"dislike", 0}, {"dismiss", 0}, {"ditch", 0}, {"dive", 0}, {"diver", 0}, {"divide", 0}, {"do", 0}, {"dock", 0},
				{"doctor", 0}, {"does", 0}, {"doesn't", 0}, {"dog", 0}, {"doll", 0}, {"dollar", 0}, {"dolly", 0}, {"done", 0}, {"donkey", 0}, {"don't", 0},
				{"door", 0}, {"doorbell", 0}, {"doorknob", 0}, {"doorstep", 0}, {"dope", 0}, {"dot", 0}, {"double", 0}, {"dough", 0}, {"dove", 0}, {"down", 0},
				{"downstairs", 0}, {"downtown", 0}, {"dozen", 0}, {"drag", 0}, {"drain", 0}, {"drank", 0}, {"draw", 0}, {"drawer", 0}, {"drawing", 0}, {"dream", 0},
				{"dress", 0}, {"dresser", 0}, {"dressmaker", 0}, {"drew", 0}, {"dried", 0}, {"drift", 0}, {"drill", 0}, {"drink", 0}, {"drip", 0}, {"drive", 0},
				{"driven", 0}, {"driver", 0}, {"drop", 0}, {"drove", 0}, {"drown", 0}, {"drowsy", 0}, {"drub", 0}, {"drum", 0}, {"drunk", 0}, {"dry", 0},
				{"duck", 0}, {"due", 0}, {"dug", 0}, {"dull", 0}, {"dumb", 0}, {"dump", 0}, {"during", 0}, {"dust", 0}, {"dusty", 0}, {"duty", 0},
				{"dwarf", 0}, {"dwell", 0}, {"dwelt", 0}, {"dying", 0}, {"each", 0}, {"eager", 0}, {"eagle", 0}, {"ear", 0}, {"early", 0}, {"earn", 0},
				{"earth", 0}, {"east", 0}, {"eastern", 0}, {"easy", 0}, {"eat", 0}, {"eaten", 0}, {"edge", 0}, {"egg", 0}, {"eh", 0}, {"eight", 0},
				{"eighteen", 0}, {"eighth", 0}, {"eighty", 0}, {"either", 0}, {"elbow", 0}, {"elder", 0}, {"eldest", 0}, {"electric", 0}, {"electricity", 0}, {"elephant", 0},
				{"eleven", 0}, {"elf", 0}, {"elm", 0}, {"else", 0}, {"elsewhere", 0}, {"empty", 0}, {"end", 0}, {"ending", 0}, {"enemy", 0}, {"engine", 0},
				{"engineer", 0}, {"English", 0}, {"enjoy", 0}, {"enough", 0}, {"enter", 0}, {"envelope", 0}, {"equal", 0}, {"erase", 0}, {"eraser", 0}, {"errand", 0},
				{"escape", 0}, {"eve", 0}, {"even", 0}, {"evening", 0}, {"ever", 0}, {"every", 0}, {"everybody", 0}, {"everyday", 0}, {"everyone", 0}, {"everything", 0},
				{"everywhere", 0}, {"evil", 0}, {"exact", 0}, {"except", 0}, {"exchange", 0}, {"excited", 0}, {"exciting", 0}, {"excuse", 0}, {"exit", 0}, {"expect", 0},
				{"explain", 0}, {"extra", 0}, {"eye", 0}, {"eyebrow", 0}, {"fable", 0}, {"face", 0}, {"facing", 0}, {"fact", 0}, {"factory", 0}, {"fail", 0},
				{"faint", 0}, {"fair", 0}, {"fairy", 0}, {"faith", 0}, {"fake", 0}, {"fall", 0}, {"FALSE", 0}, {"family", 0}, {"fan", 0}, {"fancy", 0},
				{"far", 0}, {"faraway", 0}, {"fare", 0}, {"farmer", 0}, {"farm", 0}, {"farming", 0}, {"far-off", 0}, {"farther", 0}, {"fashion", 0}, {"fast", 0},
				{"fasten", 0}, {"fat", 0}, {"father", 0}, {"fault", 0}, {"favor", 0}, {"favorite", 0}, {"fear", 0}, {"feast", 0}, {"feather", 0}, {"February", 0},
				{"fed", 0}, {"feed", 0}, {"feel", 0}, {"feet", 0}, {"fell", 0}, {"fellow", 0}, {"felt", 0}, {"fence", 0}, {"fever", 0}, {"few", 0},
				{"fib", 0}, {"fiddle", 0}, {"field", 0}, {"fife", 0}, {"fifteen", 0}, {"fifth", 0}, {"fifty", 0}, {"fig", 0}, {"fight", 0}, {"figure", 0},
				{"file", 0}, {"fill", 0}, {"film", 0}, {"finally", 0}, {"find", 0}, {"fine", 0}, {"finger", 0}, {"finish", 0}, {"fire", 0}, {"firearm", 0},
				{"firecracker", 0}, {"fireplace", 0}, {"fireworks", 0}, {"firing", 0}, {"first", 0}, {"fish", 0}, {"fisherman", 0}, {"fist", 0}, {"fit", 0}, {"fits", 0},
				{"five", 0}, {"fix", 0}, {"flag", 0}, {"flake", 0}, {"flame", 0}, {"flap", 0}, {"flash", 0}, {"flashlight", 0}, {"flat", 0}, {"flea", 0},
				{"flesh", 0}, {"flew", 0}, {"flies", 0}, {"flight", 0}, {"flip", 0}, {"flip-flop", 0}, {"float", 0}, {"flock", 0}, {"flood", 0}, {"floor", 0},
				{"flop", 0}, {"flour", 0}, {"flow", 0}, {"flower", 0}, {"flowery", 0}, {"flutter", 0}, {"fly", 0}, {"foam", 0}, {"fog", 0}, {"foggy", 0},
				{"fold", 0}, {"folks", 0}, {"follow", 0}, {"following", 0}, {"fond", 0}, {"food", 0}, {"fool", 0}, {"foolish", 0}, {"foot", 0}, {"football", 0},
				{"footprint", 0}, {"for", 0}, {"forehead", 0}, {"forest", 0}, {"forget", 0}, {"forgive", 0}, {"forgot", 0}, {"forgotten", 0}, {"fork", 0}, {"form", 0},
				{"fort", 0}, {"forth", 0}, {"fortune", 0}, {"forty", 0}, {"forward", 0}, {"fought", 0}, {"found", 0}, {"fountain", 0}, {"four", 0}, {"fourteen", 0},
				{"fourth", 0}, {"fox", 0}, {"frame", 0}, {"free", 0}, {"freedom", 0}, {"freeze", 0}, {"freight", 0}, {"French", 0}, {"fresh", 0}, {"fret", 0},
				{"Friday", 0}, {"fried", 0}, {"friend", 0}, {"friendly", 0}, {"friendship", 0}, {"frighten", 0}, {"frog", 0}, {"from", 0}, {"front", 0}, {"frost", 0},
				{"frown", 0}, {"froze", 0}, {"fruit", 0}, {"fry", 0}, {"fudge", 0}, {"fuel", 0}, {"full", 0}, {"fully", 0}, {"fun", 0}, {"funny", 0},
				{"fur", 0}, {"furniture", 0}, {"further", 0}, {"fuzzy", 0}, {"gain", 0}, {"gallon", 0}, {"gallop", 0}, {"game", 0}, {"gang", 0}, {"garage", 0},
				{"garbage", 0}, {"garden", 0}, {"gas", 0}, {"gasoline", 0}, {"gate", 0}, {"gather", 0}, {"gave", 0}, {"gay", 0}, {"gear", 0}, {"geese", 0},
				{"general", 0}, {"gentle", 0}, {"gentleman", 0}, {"gentlemen", 0}, {"geography", 0}, {"get", 0}, {"getting", 0}, {"giant", 0}, {"gift", 0}, {"gingerbread", 0},
				{"girl", 0}, {"give", 0}, {"given", 0}, {"giving", 0}, {"glad", 0}, {"gladly", 0}, {"glance", 0}, {"glass", 0}, {"glasses", 0}, {"gleam", 0},
				{"glide", 0}, {"glory", 0}, {"glove", 0}, {"glow", 0}, {"glue", 0}, {"go", 0}, {"going", 0}, {"goes", 0}, {"goal", 0}, {"goat", 0},
				{"gobble", 0}, {"God", 0}, {"godmother", 0}, {"gold", 0}, {"golden", 0}, {"goldfish", 0}, {"golf", 0}, {"gone", 0}, {"good", 0}, {"goods", 0},
				{"goodbye", 0}, {"good-by", 0}, {"good-bye", 0}, {"good-looking", 0}, {"goodness", 0}, {"goody", 0}, {"goose", 0}, {"gooseberry", 0}, {"got", 0}, {"govern", 0},
				{"government", 0}, {"gown", 0}, {"grab", 0}, {"gracious", 0}, {"grade", 0}, {"grain", 0}, {"grand", 0}, {"grandchild", 0}, {"grandchildren", 0}, {"granddaughter", 0},
				{"grandfather", 0}, {"grandma", 0}, {"grandmother", 0}, {"grandpa", 0}, {"grandson", 0}, {"grandstand", 0}, {"grape", 0}, {"grapes", 0}, {"grapefruit", 0}, {"grass", 0},
				{"grasshopper", 0}, {"grateful", 0}, {"grave", 0}, {"gravel", 0}, {"graveyard", 0}, {"gravy", 0}, {"gray", 0}, {"graze", 0}, {"grease", 0}, {"great", 0},
				{"green", 0}, {"greet", 0}, {"grew", 0}, {"grind", 0}, {"groan", 0}, {"grocery", 0}, {"ground", 0}, {"group", 0}, {"grove", 0}, {"grow", 0},
				{"guard", 0}, {"guess", 0}, {"guest", 0}, {"guide", 0}, {"gulf", 0}, {"gum", 0}, {"gun", 0}, {"gunpowder", 0}, {"guy", 0}, {"ha", 0},
				{"habit", 0}, {"had", 0}, {"hadn't", 0}, {"hail", 0}, {"hair", 0}, {"haircut", 0}, {"hairpin", 0}, {"half", 0}, {"hall", 0}, {"halt", 0},
				{"ham", 0}, {"hammer", 0}, {"hand", 0}, {"handful", 0}, {"handkerchief", 0}, {"handle", 0}, {"handwriting", 0}, {"hang", 0}, {"happen", 0}, {"happily", 0},
				{"happiness", 0}, {"happy", 0}, {"harbor", 0}, {"hard", 0}, {"hardly", 0}, {"hardship", 0}, {"hardware", 0}, {"hare", 0}, {"hark", 0}, {"harm", 0},
				{"harness", 0}, {"harp", 0}, {"harvest", 0}, {"has", 0}, {"hasn't", 0}, {"haste", 0}, {"hasten", 0}, {"hasty", 0}, {"hat", 0}, {"hatch", 0},
				{"hatchet", 0}, {"hate", 0}, {"haul", 0}, {"have", 0}, {"haven't", 0}, {"having", 0}, {"hawk", 0}, {"hay", 0}, {"hayfield", 0}, {"haystack", 0},
				{"he", 0}, {"head", 0}, {"headache", 0}, {"heal", 0}, {"health", 0}, {"healthy", 0}, {"heap", 0}, {"hear", 0}, {"hearing", 0}, {"heard", 0},
				{"heart", 0}, {"heat", 0}, {"heater", 0}, {"heaven", 0}, {"heavy", 0}, {"he'd", 0}, {"heel", 0}, {"height", 0}, {"held", 0}, {"hell", 0},
				{"he'll", 0}, {"hello", 0}, {"helmet", 0}, {"help", 0}, {"helper", 0}, {"helpful", 0}, {"hem", 0}, {"hen", 0}, {"henhouse", 0}, {"her", 0},
				{"hers", 0}, {"herd", 0}, {"here", 0}, {"here's", 0}, {"hero", 0}, {"herself", 0}, {"he's", 0}, {"hey", 0}, {"hickory", 0}, {"hid", 0},
				{"hidden", 0}, {"hide", 0}, {"high", 0}, {"highway", 0}, {"hill", 0}, {"hillside", 0}, {"hilltop", 0}, {"hilly", 0}, {"him", 0}, {"himself", 0},
				{"hind", 0}, {"hint", 0}, {"hip", 0}, {"hire", 0}, {"his", 0}, {"hiss", 0}, {"history", 0}, {"hit", 0}, {"hitch", 0}, {"hive", 0},
				{"ho", 0}, {"hoe", 0}, {"hog", 0}, {"hold", 0}, {"holder", 0}, {"hole", 0}, {"holiday", 0}, {"hollow", 0}, {"holy", 0}, {"home", 0},
				{"homely", 0}, {"homesick", 0}, {"honest", 0}, {"honey", 0}, {"honeybee", 0}, {"honeymoon", 0}, {"honk", 0}, {"honor", 0}, {"hood", 0}, {"hoof", 0},
				{"hook", 0}, {"hoop", 0}, {"hop", 0}, {"hope", 0}, {"hopeful", 0}, {"hopeless", 0}, {"horn", 0}, {"horse", 0}, {"horseback", 0}, {"horseshoe", 0},
				{"hose", 0}, {"hospital", 0}, {"host", 0}, {"hot", 0}, {"hotel", 0}, {"hound", 0}, {"hour", 0}, {"house", 0}, {"housetop", 0}, {"housewife", 0},
				{"housework", 0}, {"how", 0}, {"however", 0}, {"howl", 0}, {"hug", 0}, {"huge", 0}, {"hum", 0}, {"humble", 0}, {"hump", 0}, {"hundred", 0},
				{"hung", 0}, {"hunger", 0}, {"hungry", 0}, {"hunk", 0}, {"hunt", 0}, {"hunter", 0}, {"hurrah", 0}, {"hurried", 0}, {"hurry", 0}, {"hurt", 0},
				{"husband", 0}, {"hush", 0}, {"hut", 0}, {"hymn", 0}, {"I", 0}, {"ice", 0}, {"icy", 0}, {"I'd", 0}, {"idea", 0}, {"ideal", 0},
				{"if", 0}, {"ill", 0}, {"I'll", 0}, {"I'm", 0}, {"important", 0}, {"impossible", 0}, {"improve", 0}, {"in", 0}, {"inch", 0}, {"inches", 0},
				{"income", 0}, {"indeed", 0}, {"Indian", 0}, {"indoors", 0}, {"ink", 0}, {"inn", 0}, {"insect", 0}, {"inside", 0}, {"instant", 0}, {"instead", 0},
				{"insult", 0}, {"intend", 0}, {"interested", 0}, {"interesting", 0}, {"into", 0}, {"invite", 0}, {"iron", 0}, {"is", 0}, {"island", 0}, {"isn't", 0},
				{"it", 0}, {"its", 0}, {"it's", 0}, {"itself", 0}, {"I've", 0}, {"ivory", 0}, {"ivy", 0}, {"jacket", 0}, {"jacks", 0}, {"jail", 0},
				{"jam", 0}, {"January", 0}, {"jar", 0}, {"jaw", 0}, {"jay", 0}, {"jelly", 0}, {"jellyfish", 0}, {"jerk", 0}, {"jig", 0}, {"job", 0},
				{"jockey", 0}, {"join", 0}, {"joke", 0}, {"joking", 0}, {"jolly", 0}, {"journey", 0}, {"joy", 0}, {"joyful", 0}, {"joyous", 0}, {"judge", 0},
				{"jug", 0}, {"juice", 0}, {"juicy", 0}, {"July", 0}, {"jump", 0}, {"June", 0}, {"junior", 0}, {"junk", 0}, {"just", 0}, {"keen", 0},
				{"keep", 0}, {"kept", 0}, {"kettle", 0}, {"key", 0}, {"kick", 0}, {"kid", 0}, {"kill", 0}, {"killed", 0}, {"kind", 0}, {"kindly", 0},
				{"kindness", 0}, {"king", 0}, {"kingdom", 0}, {"kiss", 0}, {"kitchen", 0}, {"kite", 0}, {"kitten", 0}, {"kitty", 0}, {"knee", 0}, {"kneel", 0},
				{"knew", 0}, {"knife", 0}, {"knit", 0}, {"knives", 0}, {"knob", 0}, {"knock", 0}, {"knot", 0}, {"know", 0}, {"known", 0}, {"lace", 0},
				{"lad", 0}, {"ladder", 0}, {"ladies", 0}, {"lady", 0}, {"laid", 0}, {"lake", 0}, {"lamb", 0}, {"lame", 0}, {"lamp", 0}, {"land", 0},
				{"lane", 0}, {"language", 0}, {"lantern", 0}, {"lap", 0}, {"lard", 0}, {"large", 0}, {"lash", 0}, {"lass", 0}, {"last", 0}, {"late", 0},
				{"laugh", 0}, {"laundry", 0}, {"law", 0}, {"lawn", 0}, {"lawyer", 0}, {"lay", 0}, {"lazy", 0}, {"lead", 0}, {"leader", 0}, {"leaf", 0},
				{"leak", 0}, {"lean", 0}, {"leap", 0}, {"learn", 0}, {"learned", 0}, {"least", 0}, {"leather", 0}, {"leave", 0}, {"leaving", 0}, {"led", 0},
				{"left", 0}, {"leg", 0}, {"lemon", 0}, {"lemonade", 0}, {"lend", 0}, {"length", 0}, {"less", 0}, {"lesson", 0}, {"let", 0}, {"let's", 0},
				{"letter", 0}, {"letting", 0}, {"lettuce", 0}, {"level", 0}, {"liberty", 0}, {"library", 0}, {"lice", 0}, {"lick", 0}, {"lid", 0}, {"lie", 0},
				{"life", 0}, {"lift", 0}, {"light", 0}, {"lightness", 0}, {"lightning", 0}, {"like", 0}, {"likely", 0}, {"liking", 0}, {"lily", 0}, {"limb", 0},
				{"lime", 0}, {"limp", 0}, {"line", 0}, {"linen", 0}, {"lion", 0}, {"lip", 0}, {"list", 0}, {"listen", 0}, {"lit", 0}, {"little", 0},
				{"live", 0}, {"lives", 0}, {"lively", 0}, {"liver", 0}, {"living", 0}, {"lizard", 0}, {"load", 0}, {"loaf", 0}, {"loan", 0}, {"loaves", 0},
				{"lock", 0}, {"locomotive", 0}, {"log", 0}, {"lone", 0}, {"lonely", 0}, {"lonesome", 0}, {"long", 0}, {"look", 0}, {"lookout", 0}, {"loop", 0},
				{"loose", 0}, {"lord", 0}, {"lose", 0}, {"loser", 0}, {"loss", 0}, {"lost", 0}, {"lot", 0}, {"loud", 0}, {"love", 0}, {"lovely", 0},
				{"lover", 0}, {"low", 0}, {"luck", 0}, {"lucky", 0}, {"lumber", 0}, {"lump", 0}, {"lunch", 0}, {"lying", 0}, {"ma", 0}, {"machine", 0},
				{"machinery", 0}, {"mad", 0}, {"made", 0}, {"magazine", 0}, {"magic", 0}, {"maid", 0}, {"mail", 0}, {"mailbox", 0}, {"mailman", 0}, {"major", 0},
				{"make", 0}, {"making", 0}, {"male", 0}, {"mama", 0}, {"mamma", 0}, {"man", 0}, {"manager", 0}, {"mane", 0}, {"manger", 0}, {"many", 0},
				{"map", 0}, {"maple", 0}, {"marble", 0}, {"march", 0}, {"mare", 0}, {"mark", 0}, {"market", 0}, {"marriage", 0}, {"married", 0}, {"marry", 0},
				{"mask", 0}, {"mast", 0}, {"master", 0}, {"mat", 0}, {"match", 0}, {"matter", 0}, {"mattress", 0}, {"may", 0}, {"maybe", 0}, {"mayor", 0},
				{"maypole", 0}, {"me", 0}, {"meadow", 0}, {"meal", 0}, {"mean", 0}, {"means", 0}, {"meant", 0}, {"measure", 0}, {"meat", 0}, {"medicine", 0},
				{"meet", 0}, {"meeting", 0}, {"melt", 0}, {"member", 0}, {"men", 0}, {"mend", 0}, {"meow", 0}, {"merry", 0}, {"mess", 0}, {"message", 0},
				{"met", 0}, {"metal", 0}, {"mew", 0}, {"mice", 0}, {"middle", 0}, {"midnight", 0}, {"might", 0}, {"mighty", 0}, {"mile", 0}, {"milk", 0},
				{"milkman", 0}, {"mill", 0}, {"miler", 0}, {"million", 0}, {"mind", 0}, {"mine", 0}, {"miner", 0}, {"mint", 0}, {"minute", 0}, {"mirror", 0},
				{"mischief", 0}, {"miss", 0}, {"misspell", 0}, {"mistake", 0}, {"misty", 0}, {"mitt", 0}, {"mitten", 0}, {"mix", 0}, {"moment", 0}, {"Monday", 0},
				{"money", 0}, {"monkey", 0}, {"month", 0}, {"moo", 0}, {"moon", 0}, {"moonlight", 0}, {"moose", 0}, {"mop", 0}, {"more", 0}, {"morning", 0},
				{"morrow", 0}, {"moss", 0}, {"most", 0}, {"mostly", 0}, {"mother", 0}, {"motor", 0}, {"mount", 0}, {"mountain", 0}, {"mouse", 0}, {"mouth", 0},
				{"move", 0}, {"movie", 0}, {"movies", 0}, {"moving", 0}, {"mow", 0}, {"Mr.", 0}, {"Mrs.", 0}, {"much", 0}, {"mud", 0}, {"muddy", 0},
				{"mug", 0}, {"mule", 0}, {"multiply", 0}, {"murder", 0}, {"music", 0}, {"must", 0}, {"my", 0}, {"myself", 0}, {"nail", 0}, {"name", 0},
				{"nap", 0}, {"napkin", 0}, {"narrow", 0}, {"nasty", 0}, {"naughty", 0}, {"navy", 0}, {"near", 0}, {"nearby", 0}, {"nearly", 0}, {"neat", 0},
				{"neck", 0}, {"necktie", 0}, {"need", 0}, {"needle", 0}, {"needn't", 0}, {"Negro", 0}, {"neighbor", 0}, {"neighborhood", 0}, {"neither", 0}, {"nerve", 0},
				{"nest", 0}, {"net", 0}, {"never", 0}, {"nevermore", 0}, {"new", 0}, {"news", 0}, {"newspaper", 0}, {"next", 0}, {"nibble", 0}, {"nice", 0},
				{"nickel", 0}, {"night", 0}, {"nightgown", 0}, {"nine", 0}, {"nineteen", 0}, {"ninety", 0}, {"no", 0}, {"nobody", 0}, {"nod", 0}, {"noise", 0},
				{"noisy", 0}, {"none", 0}, {"noon", 0}, {"nor", 0}, {"north", 0}, {"northern", 0}, {"nose", 0}, {"not", 0}, {"note", 0}, {"nothing", 0},
				{"notice", 0}, {"November", 0}, {"now", 0}, {"nowhere", 0}, {"number", 0}, {"nurse", 0}, {"nut", 0}, {"oak", 0}, {"oar", 0}, {"oatmeal", 0},
				{"oats", 0}, {"obey", 0}, {"ocean", 0}, {"o'clock", 0}, {"October", 0}, {"odd", 0}, {"of", 0}, {"off", 0}, {"offer", 0}, {"office", 0},
				{"officer", 0}, {"often", 0}, {"oh", 0}, {"oil", 0}, {"old", 0}, {"old-fashioned", 0}, {"on", 0}, {"once", 0}, {"one", 0}, {"onion", 0},
				{"only", 0}, {"onward", 0}, {"open", 0}, {"or", 0}, {"orange", 0}, {"orchard", 0}, {"order", 0}, {"ore", 0}, {"organ", 0}, {"other", 0},
				{"otherwise", 0}, {"ouch", 0}, {"ought", 0}, {"our", 0}, {"ours", 0}, {"ourselves", 0}, {"out", 0}, {"outdoors", 0}, {"outfit", 0}, {"outlaw", 0},
				{"outline", 0}, {"outside", 0}, {"outward", 0}, {"oven", 0}, {"over", 0}, {"overalls", 0}, {"overcoat", 0}, {"overeat", 0}, {"overhead", 0}, {"overhear", 0},
				{"overnight", 0}, {"overturn", 0}, {"owe", 0}, {"owing", 0}, {"owl", 0}, {"own", 0}, {"owner", 0}, {"ox", 0}, {"pa", 0}, {"pace", 0},
				{"pack", 0}, {"package", 0}, {"pad", 0}, {"page", 0}, {"paid", 0}, {"pail", 0}, {"pain", 0}, {"painful", 0}, {"paint", 0}, {"painter", 0},
				{"painting", 0}, {"pair", 0}, {"pal", 0}, {"palace", 0}, {"pale", 0}, {"pan", 0}, {"pancake", 0}, {"pane", 0}, {"pansy", 0}, {"pants", 0},
				{"papa", 0}, {"paper", 0}, {"parade", 0}, {"pardon", 0}, {"parent", 0}, {"park", 0}, {"part", 0}, {"partly", 0}, {"partner", 0}, {"party", 0},
				{"pass", 0}, {"passenger", 0}, {"past", 0}, {"paste", 0}, {"pasture", 0}, {"pat", 0}, {"patch", 0}, {"path", 0}, {"patter", 0}, {"pave", 0},
				{"pavement", 0}, {"paw", 0}, {"pay", 0}, {"payment", 0}, {"pea", 0}, {"peas", 0}, {"peace", 0}, {"peaceful", 0}, {"peach", 0}, {"peaches", 0},
				{"peak", 0}, {"peanut", 0}, {"pear", 0}, {"pearl", 0}, {"peck", 0}, {"peek", 0}, {"peel", 0}, {"peep", 0}, {"peg", 0}, {"pen", 0},
				{"pencil", 0}, {"penny", 0}, {"people", 0}, {"pepper", 0}, {"peppermint", 0}, {"perfume", 0}, {"perhaps", 0}, {"person", 0}, {"pet", 0}, {"phone", 0},
				{"piano", 0}, {"pick", 0}, {"pickle", 0}, {"picnic", 0}, {"picture", 0}, {"pie", 0}, {"piece", 0}, {"pig", 0}, {"pigeon", 0}, {"piggy", 0},
				{"pile", 0}, {"pill", 0}, {"pillow", 0}, {"pin", 0}, {"pine", 0}, {"pineapple", 0}, {"pink", 0}, {"pint", 0}, {"pipe", 0}, {"pistol", 0},
				{"pit", 0}, {"pitch", 0}, {"pitcher", 0}, {"pity", 0}, {"place", 0}, {"plain", 0}, {"plan", 0}, {"plane", 0}, {"plant", 0}, {"plate", 0},
				{"platform", 0}, {"platter", 0}, {"play", 0}, {"player", 0}, {"playground", 0}, {"playhouse", 0}, {"playmate", 0}, {"plaything", 0}, {"pleasant", 0}, {"please", 0},
				{"pleasure", 0}, {"plenty", 0}, {"plow", 0}, {"plug", 0}, {"plum", 0}, {"pocket", 0}, {"pocketbook", 0}, {"poem", 0}, {"point", 0}, {"poison", 0},
				{"poke", 0}, {"pole", 0}, {"police", 0}, {"policeman", 0}, {"polish", 0}, {"polite", 0}, {"pond", 0}, {"ponies", 0}, {"pony", 0}, {"pool", 0},
				{"poor", 0}, {"pop", 0}, {"popcorn", 0}, {"popped", 0}, {"porch", 0}, {"pork", 0}, {"possible", 0}, {"post", 0}, {"postage", 0}, {"postman", 0},
				{"pot", 0}, {"potato", 0}, {"potatoes", 0}, {"pound", 0}, {"pour", 0}, {"powder", 0}, {"power", 0}, {"powerful", 0}, {"praise", 0}, {"pray", 0},
				{"prayer", 0}, {"prepare", 0}, {"present", 0}, {"pretty", 0}, {"price", 0}, {"prick", 0}, {"prince", 0}, {"princess", 0}, {"print", 0}, {"prison", 0},
				{"prize", 0}, {"promise", 0}, {"proper", 0}, {"protect", 0}, {"proud", 0}, {"prove", 0}, {"prune", 0}, {"internal", 0}, {"puddle", 0}, {"puff", 0},
				{"pull", 0}, {"pump", 0}, {"pumpkin", 0}, {"punch", 0}, {"punish", 0}, {"pup", 0}, {"pupil", 0}, {"puppy", 0}, {"pure", 0}, {"purple", 0},
				{"purse", 0}, {"push", 0}, {"puss", 0}, {"pussy", 0}, {"pussycat", 0}, {"put", 0}, {"putting", 0}, {"puzzle", 0}, {"quack", 0}, {"quart", 0},
				{"quarter", 0}, {"queen", 0}, {"queer", 0}, {"question", 0}, {"quick", 0}, {"quickly", 0}, {"quiet", 0}, {"quilt", 0}, {"quit", 0}, {"quite", 0},
				{"rabbit", 0}, {"race", 0}, {"rack", 0}, {"radio", 0}, {"radish", 0}, {"rag", 0}, {"rail", 0}, {"railroad", 0}, {"railway", 0}, {"rain", 0},
				{"rainy", 0}, {"rainbow", 0}, {"raise", 0}, {"raisin", 0}, {"rake", 0}, {"ram", 0}, {"ran", 0}, {"ranch", 0}, {"rang", 0}, {"rap", 0},
				{"rapidly", 0}, {"rat", 0}, {"rate", 0}, {"rather", 0}, {"rattle", 0}, {"raw", 0}, {"ray", 0}, {"reach", 0}, {"read", 0}, {"reader", 0},
				{"reading", 0}, {"ready", 0}, {"real", 0}, {"really", 0}, {"reap", 0}, {"rear", 0}, {"reason", 0}, {"rebuild", 0}, {"receive", 0}, {"recess", 0},
				{"record", 0}, {"red", 0}, {"redbird", 0}, {"redbreast", 0}, {"refuse", 0}, {"reindeer", 0}, {"rejoice", 0}, {"remain", 0}, {"remember", 0}, {"remind", 0},
				{"remove", 0}, {"rent", 0}, {"repair", 0}, {"repay", 0}, {"repeat", 0}, {"report", 0}, {"rest", 0}, {"return", 0}, {"review", 0}, {"reward", 0},
				{"rib", 0}, {"ribbon", 0}, {"rice", 0}, {"rich", 0}, {"rid", 0}, {"riddle", 0}, {"ride", 0}, {"rider", 0}, {"riding", 0}, {"right", 0},
				{"rim", 0}, {"ring", 0}, {"rip", 0}, {"ripe", 0}, {"rise", 0}, {"rising", 0}, {"river", 0}, {"road", 0}, {"roadside", 0}, {"roar", 0},
				{"roast", 0}, {"rob", 0}, {"robber", 0}, {"robe", 0}, {"robin", 0}, {"rock", 0}, {"rocky", 0}, {"rocket", 0}, {"rode", 0}, {"roll", 0},
				{"roller", 0}, {"roof", 0}, {"room", 0}, {"rooster", 0}, {"root", 0}, {"rope", 0}, {"rose", 0}, {"rosebud", 0}, {"rot", 0}, {"rotten", 0},
				{"rough", 0}, {"round", 0}, {"route", 0}, {"row", 0}, {"rowboat", 0}, {"royal", 0}, {"rub", 0}, {"rubbed", 0}, {"rubber", 0}, {"rubbish", 0},
				{"rug", 0}, {"rule", 0}, {"ruler", 0}, {"rumble", 0}, {"run", 0}, {"rung", 0}, {"runner", 0}, {"running", 0}, {"rush", 0}, {"rust", 0},
				{"rusty", 0}, {"rye", 0}, {"sack", 0}, {"sad", 0}, {"saddle", 0}, {"sadness", 0}, {"safe", 0}, {"safety", 0}, {"said", 0}, {"sail", 0},
				{"sailboat", 0}, {"sailor", 0}, {"saint", 0}, {"salad", 0}, {"sale", 0}, {"salt", 0}, {"same", 0}, {"sand", 0}, {"sandy", 0}, {"sandwich", 0},
				{"sang", 0}, {"sank", 0}, {"sap", 0}, {"sash", 0}, {"sat", 0}, {"satin", 0}, {"satisfactory", 0}, {"Saturday", 0}, {"sausage", 0}, {"savage", 0},
				{"save", 0}, {"savings", 0}, {"saw", 0}, {"say", 0}, {"scab", 0}, {"scales", 0}, {"scare", 0}, {"scarf", 0}, {"school", 0}, {"schoolboy", 0},
				{"schoolhouse", 0}, {"schoolmaster", 0}, {"schoolroom", 0}, {"scorch", 0}, {"score", 0}, {"scrap", 0}, {"scrape", 0}, {"scratch", 0}, {"scream", 0}, {"screen", 0},
				{"screw", 0}, {"scrub", 0}, {"sea", 0}, {"seal", 0}, {"seam", 0}, {"search", 0}, {"season", 0}, {"seat", 0}, {"second", 0}, {"secret", 0},
				{"see", 0}, {"seeing", 0}, {"seed", 0}, {"seek", 0}, {"seem", 0}, {"seen", 0}, {"seesaw", 0}, {"select", 0}, {"self", 0}, {"selfish", 0},
				{"sell", 0}, {"send", 0}, {"sense", 0}, {"sent", 0}, {"sentence", 0}, {"separate", 0}, {"September", 0}, {"servant", 0}, {"serve", 0}, {"service", 0},
				{"set", 0}, {"setting", 0}, {"settle", 0}, {"settlement", 0}, {"seven", 0}, {"seventeen", 0}, {"seventh", 0}, {"seventy", 0}, {"several", 0}, {"sew", 0},
				{"shade", 0}, {"shadow", 0}, {"shady", 0}, {"shake", 0}, {"shaker", 0}, {"shaking", 0}, {"shall", 0}, {"shame", 0}, {"shan't", 0}, {"shape", 0},
				{"share", 0}, {"sharp", 0}, {"shave", 0}, {"she", 0}, {"she'd", 0}, {"she'll", 0}, {"she's", 0}, {"shear", 0}, {"shears", 0}, {"shed", 0},
				{"sheep", 0}, {"sheet", 0}, {"shelf", 0}, {"shell", 0}, {"shepherd", 0}, {"shine", 0}, {"shining", 0}, {"shiny", 0}, {"ship", 0}, {"shirt", 0},
				{"shock", 0}, {"shoe", 0}, {"shoemaker", 0}, {"shone", 0}, {"shook", 0}, {"shoot", 0}, {"shop", 0}, {"shopping", 0}, {"shore", 0}, {"short", 0},
				{"shot", 0}, {"should", 0}, {"shoulder", 0}, {"shouldn't", 0}, {"shout", 0}, {"shovel", 0}, {"show", 0}, {"shower", 0}, {"shut", 0}, {"shy", 0},
				{"sick", 0}, {"sickness", 0}, {"side", 0}, {"sidewalk", 0}, {"sideways", 0}, {"sigh", 0}, {"sight", 0}, {"sign", 0}, {"silence", 0}, {"silent", 0},
				{"silk", 0}, {"sill", 0}, {"silly", 0}, {"silver", 0}, {"simple", 0}, {"sin", 0}, {"since", 0}, {"sing", 0}, {"singer", 0}, {"single", 0},
				{"sink", 0}, {"sip", 0}, {"sir", 0}, {"sis", 0}, {"sissy", 0}, {"sister", 0}, {"sit", 0}, {"sitting", 0}, {"six", 0}, {"sixteen", 0},
				{"sixth", 0}, {"sixty", 0}, {"size", 0}, {"skate", 0}, {"skater", 0}, {"ski", 0}, {"skin", 0}, {"skip", 0}, {"skirt", 0}, {"sky", 0},
				{"slam", 0}, {"slap", 0}, {"slate", 0}, {"slave", 0}, {"sled", 0}, {"sleep", 0}, {"sleepy", 0}, {"sleeve", 0}, {"sleigh", 0}, {"slept", 0},
				{"slice", 0}, {"slid", 0}, {"slide", 0}, {"sling", 0}, {"slip", 0}, {"slipped", 0}, {"slipper", 0}, {"slippery", 0}, {"slit", 0}, {"slow", 0},
				{"slowly", 0}, {"sly", 0}, {"smack", 0}, {"small", 0}, {"smart", 0}, {"smell", 0}, {"smile", 0}, {"smoke", 0}, {"smooth", 0}, {"snail", 0},
				{"snake", 0}, {"snap", 0}, {"snapping", 0}, {"sneeze", 0}, {"snow", 0}, {"snowy", 0}, {"snowball", 0}, {"snowflake", 0}, {"snuff", 0}, {"snug", 0},
				{"so", 0}, {"soak", 0}, {"soap", 0}, {"sob", 0}, {"socks", 0}, {"sod", 0}, {"soda", 0}, {"sofa", 0}, {"soft", 0}, {"soil", 0},
				{"sold", 0}, {"soldier", 0}, {"sole", 0}, {"some", 0}, {"somebody", 0}, {"somehow", 0}, {"someone", 0}, {"something", 0}, {"sometime", 0}, {"sometimes", 0},
				{"somewhere", 0}, {"son", 0}, {"song", 0}, {"soon", 0}, {"sore", 0}, {"sorrow", 0}, {"sorry", 0}, {"sort", 0}, {"soul", 0}, {"sound", 0},
				{"soup", 0}, {"sour", 0}, {"south", 0}, {"southern", 0}, {"space", 0}, {"spade", 0}, {"spank", 0}, {"sparrow", 0}, {"speak", 0}, {"speaker", 0},
				{"spear", 0}, {"speech", 0}, {"speed", 0}, {"spell", 0}, {"spelling", 0}, {"spend", 0}, {"spent", 0}, {"spider", 0}, {"spike", 0}, {"spill", 0},
				{"spin", 0}, {"spinach", 0}, {"spirit", 0}, {"spit", 0}, {"splash", 0}, {"spoil", 0}, {"spoke", 0}, {"spook", 0}, {"spoon", 0}, {"sport", 0},
				{"spot", 0}, {"spread", 0}, {"spring", 0}, {"springtime", 0}, {"sprinkle", 0}, {"square", 0}, {"squash", 0}, {"squeak", 0}, {"squeeze", 0}, {"squirrel", 0},
				{"stable", 0}, {"stack", 0}, {"stage", 0}, {"stair", 0}, {"stall", 0}, {"stamp", 0}, {"stand", 0}, {"star", 0}, {"stare", 0}, {"start", 0},
				{"starve", 0}, {"state", 0}, {"station", 0}, {"stay", 0}, {"steak", 0}, {"steal", 0}, {"steam", 0}, {"steamboat", 0}, {"steamer", 0}, {"steel", 0},
				{"steep", 0}, {"steeple", 0}, {"steer", 0}, {"stem", 0}, {"step", 0}, {"stepping", 0}, {"stick", 0}, {"sticky", 0}, {"stiff", 0}, {"still", 0},
				{"stillness", 0}, {"sting", 0}, {"stir", 0}, {"stitch", 0}, {"stock", 0}, {"stocking", 0}, {"stole", 0}, {"stone", 0}, {"stood", 0}, {"stool", 0},
				{"stoop", 0}, {"stop", 0}, {"stopped", 0}, {"stopping", 0}, {"store", 0}, {"stork", 0}, {"stories", 0}, {"storm", 0}, {"stormy", 0}, {"story", 0},
				{"stove", 0}, {"straight", 0}, {"strange", 0}, {"stranger", 0}, {"strap", 0}, {"straw", 0}, {"strawberry", 0}, {"stream", 0}, {"street", 0}, {"stretch", 0},
				{"string", 0}, {"strip", 0}, {"stripes", 0}, {"strong", 0}, {"stuck", 0}, {"study", 0}, {"stuff", 0}, {"stump", 0}, {"stung", 0}, {"subject", 0},
				{"such", 0}, {"suck", 0}, {"sudden", 0}, {"suffer", 0}, {"sugar", 0}, {"suit", 0}, {"sum", 0}, {"summer", 0}, {"sun", 0}, {"Sunday", 0},
				{"sunflower", 0}, {"sung", 0}, {"sunk", 0}, {"sunlight", 0}, {"sunny", 0}, {"sunrise", 0}, {"sunset", 0}, {"sunshine", 0}, {"supper", 0}, {"suppose", 0},
				{"sure", 0}, {"surely", 0}, {"surface", 0}, {"surprise", 0}, {"swallow", 0}, {"swam", 0}, {"swamp", 0}, {"swan", 0}, {"swat", 0}, {"swear", 0},
				{"sweat", 0}, {"sweater", 0}, {"sweep", 0}, {"sweet", 0}, {"sweetness", 0}, {"sweetheart", 0}, {"swell", 0}, {"swept", 0}, {"swift", 0}, {"swim", 0},
				{"swimming", 0}, {"swing", 0}, {"switch", 0}, {"sword", 0}, {"swore", 0}, {"table", 0}, {"tablecloth", 0}, {"tablespoon", 0}, {"tablet", 0}, {"tack", 0},
				{"tag", 0}, {"tail", 0}, {"tailor", 0}, {"take", 0}, {"taken", 0}, {"taking", 0}, {"tale", 0}, {"talk", 0}, {"talker", 0}, {"tall", 0},
				{"tame", 0}, {"tan", 0}, {"tank", 0}, {"tap", 0}, {"tape", 0}, {"tar", 0}, {"tardy", 0}, {"task", 0}, {"taste", 0}, {"taught", 0},
				{"tax", 0}, {"tea", 0}, {"teach", 0}, {"teacher", 0}, {"team", 0}, {"tear", 0}, {"tease", 0}, {"teaspoon", 0}, {"teeth", 0}, {"telephone", 0},
				{"tell", 0}, {"temper", 0}, {"ten", 0}, {"tennis", 0}, {"tent", 0}, {"term", 0}, {"terrible", 0}, {"test", 0}, {"than", 0}, {"thank", 0},
				{"thanks", 0}, {"thankful", 0}, {"Thanksgiving", 0}, {"that", 0}, {"that's", 0}, {"the", 0}, {"theater", 0}, {"thee", 0}, {"their", 0}, {"them", 0},
				{"then", 0}, {"there", 0}, {"these", 0}, {"they", 0}, {"they'd", 0}, {"they'll", 0}, {"they're", 0}, {"they've", 0}, {"thick", 0}, {"thief", 0},
				{"thimble", 0}, {"thin", 0}, {"thing", 0}, {"think", 0}, {"third", 0}, {"thirsty", 0}, {"thirteen", 0}, {"thirty", 0}, {"this", 0}, {"thorn", 0},
				{"those", 0}, {"though", 0}, {"thought", 0}, {"thousand", 0}, {"thread", 0}, {"three", 0}, {"threw", 0}, {"throat", 0}, {"throne", 0}, {"through", 0},
				{"throw", 0}, {"thrown", 0}, {"thumb", 0}, {"thunder", 0}, {"Thursday", 0}, {"thy", 0}, {"tick", 0}, {"ticket", 0}, {"tickle", 0}, {"tie", 0},
				{"tiger", 0}, {"tight", 0}, {"till", 0}, {"time", 0}, {"tin", 0}, {"tinkle", 0}, {"tiny", 0}, {"tip", 0}, {"tiptoe", 0}, {"tire", 0},
				{"tired", 0}, {"title", 0}, {"to", 0}, {"toad", 0}, {"toadstool", 0}, {"toast", 0}, {"tobacco", 0}, {"today", 0}, {"toe", 0}, {"together", 0},
				{"toilet", 0}, {"told", 0}, {"tomato", 0}, {"tomorrow", 0}, {"ton", 0}, {"tone", 0}, {"tongue", 0}, {"tonight", 0}, {"too", 0}, {"took", 0},
				{"tool", 0}, {"toot", 0}, {"tooth", 0}, {"toothbrush", 0}, {"toothpick", 0}, {"top", 0}, {"tore", 0}, {"torn", 0}, {"toss", 0}, {"touch", 0},
				{"tow", 0}, {"toward", 0}, {"towards", 0}, {"towel", 0}, {"tower", 0}, {"town", 0}, {"toy", 0}, {"trace", 0}, {"track", 0}, {"trade", 0},
				{"train", 0}, {"tramp", 0}, {"trap", 0}, {"tray", 0}, {"treasure", 0}, {"treat", 0}, {"tree", 0}, {"trick", 0}, {"tricycle", 0}, {"tried", 0},
				{"trim", 0}, {"trip", 0}, {"trolley", 0}, {"trouble", 0}, {"truck", 0}, {"TRUE", 0}, {"truly", 0}, {"trunk", 0}, {"trust", 0}, {"truth", 0},
				{"try", 0}, {"tub", 0}, {"Tuesday", 0}, {"tug", 0}, {"tulip", 0}, {"tumble", 0}, {"tune", 0}, {"tunnel", 0}, {"turkey", 0}, {"turn", 0},
				{"turtle", 0}, {"twelve", 0}, {"twenty", 0}, {"twice", 0}, {"twig", 0}, {"twin", 0}, {"two", 0}, {"ugly", 0}, {"umbrella", 0}, {"uncle", 0},
				{"under", 0}, {"understand", 0}, {"underwear", 0}, {"undress", 0}, {"unfair", 0}, {"unfinished", 0}, {"unfold", 0}, {"unfriendly", 0}, {"unhappy", 0}, {"unhurt", 0},
				{"uniform", 0}, {"United", 0}, {"States", 0}, {"unkind", 0}, {"unknown", 0}, {"unless", 0}, {"unpleasant", 0}, {"until", 0}, {"unwilling", 0}, {"up", 0},
				{"upon", 0}, {"upper", 0}, {"upset", 0}, {"upside", 0}, {"upstairs", 0}, {"uptown", 0}, {"upward", 0}, {"us", 0}, {"use", 0}, {"used", 0},
				{"useful", 0}, {"valentine", 0}, {"valley", 0}, {"valuable", 0}, {"value", 0}, {"vase", 0}, {"vegetable", 0}, {"velvet", 0}, {"very", 0}, {"vessel", 0},
				{"victory", 0}, {"view", 0}, {"village", 0}, {"vine", 0}, {"violet", 0}, {"visit", 0}, {"visitor", 0}, {"voice", 0}, {"vote", 0}, {"wag", 0},
				{"wagon", 0}, {"waist", 0}, {"wait", 0}, {"wake", 0}, {"waken", 0}, {"walk", 0}, {"wall", 0}, {"walnut", 0}, {"want", 0}, {"war", 0},
				{"warm", 0}, {"warn", 0}, {"was", 0}, {"wash", 0}, {"washer", 0}, {"washtub", 0}, {"wasn't", 0}, {"waste", 0}, {"watch", 0}, {"watchman", 0},
				{"water", 0}, {"watermelon", 0}, {"waterproof", 0}, {"wave", 0}, {"wax", 0}, {"way", 0}, {"wayside", 0}, {"we", 0}, {"weak", 0}, {"weakness", 0},
				{"weaken", 0}, {"wealth", 0}, {"weapon", 0}, {"wear", 0}, {"weary", 0}, {"weather", 0}, {"weave", 0}, {"web", 0}, {"we'd", 0}, {"wedding", 0},
				{"Wednesday", 0}, {"wee", 0}, {"weed", 0}, {"week", 0}, {"we'll", 0}, {"weep", 0}, {"weigh", 0}, {"welcome", 0}, {"well", 0}, {"went", 0},
				{"were", 0}, {"we're", 0}, {"west", 0}, {"western", 0}, {"wet", 0}, {"we've", 0}, {"whale", 0}, {"what", 0}, {"what's", 0}, {"wheat", 0},
				{"wheel", 0}, {"when", 0}, {"whenever", 0}, {"where", 0}, {"which", 0}, {"while", 0}, {"whip", 0}, {"whipped", 0}, {"whirl", 0}, {"whisky", 0},
				{"whiskey", 0}, {"whisper", 0}, {"whistle", 0}, {"white", 0}, {"who", 0}, {"who'd", 0}, {"whole", 0}, {"who'll", 0}, {"whom", 0}, {"who's", 0},
				{"whose", 0}, {"why", 0}, {"wicked", 0}, {"wide", 0}, {"wife", 0}, {"wiggle", 0}, {"wild", 0}, {"wildcat", 0}, {"will", 0}, {"willing", 0},
				{"willow", 0}, {"win", 0}, {"wind", 0}, {"windy", 0}, {"windmill", 0}, {"window", 0}, {"wine", 0}, {"wing", 0}, {"wink", 0}, {"winner", 0},
				{"winter", 0}, {"wipe", 0}, {"wire", 0}, {"wise", 0}, {"wish", 0}, {"wit", 0}, {"witch", 0}, {"with", 0}, {"without", 0}, {"woke", 0},
				{"wolf", 0}, {"woman", 0}, {"women", 0}, {"won", 0}, {"wonder", 0}, {"wonderful", 0}, {"won't", 0}, {"wood", 0}, {"wooden", 0}, {"woodpecker", 0},
				{"woods", 0}, {"wool", 0}, {"woolen", 0}, {"word", 0}, {"wore", 0}, {"work", 0}, {"worker", 0}, {"workman", 0}, {"world", 0}, {"worm", 0},
				{"worn", 0}, {"worry", 0}, {"worse", 0}, {"worst", 0}, {"worth", 0}, {"would", 0}, {"wouldn't", 0}, {"wound", 0}, {"wove", 0}, {"wrap", 0},
				{"wrapped", 0}, {"wreck", 0}, {"wren", 0}, {"wring", 0}, {"write", 0}, {"writing", 0}, {"written", 0}, {"wrong", 0}, {"wrote", 0}, {"wrung", 0},
				{"yard", 0}, {"yarn", 0}, {"year", 0}, {"yell", 0}, {"yellow", 0}, {"yes", 0}, {"yesterday", 0}, {"yet", 0}, {"yolk", 0}, {"yonder", 0},
				{"you", 0}, {"you'd", 0}, {"you'll", 0}, {"young", 0}, {"youngster", 0}, {"your", 0}, {"yours", 0}, {"you're", 0}, {"yourself", 0}, {"yourselves", 0},
				{"youth", 0}, {"you've", 0}
			};
		}

		/// <summary>
		/// Formats whole seconds as minutes and seconds. Zero gives "0:00"; any other value uses
		/// the two-digit "mm:ss" form.
		/// </summary>
		public static string ReadingTimeStamp(int seconds)
		{
			if (seconds == 0) { return "0:00"; }

			// The "mm" part is only the minutes component, and hours are not shown, so 3,725
			// seconds (1 hour, 2 minutes and 5 seconds) formats as "02:05".
			var timespan = TimeSpan.FromSeconds(seconds);
			return timespan.ToString(@"mm\:ss");
		}

		/// <summary>
		/// Counts maximal runs of non-whitespace characters, so tabs, line breaks and repeated
		/// spaces all separate words. Null or empty input gives 0.
		/// </summary>
		public static int CountWords(string text)
		{
			if (string.IsNullOrEmpty(text)) { return 0; }

			// Punctuation stays attached to its run, so "Hello,  world!\n" counts 2, and a string
			// of only whitespace counts 0.
			return Regex.Matches(text, @"[\S]+").Count;
		}
	}
}
