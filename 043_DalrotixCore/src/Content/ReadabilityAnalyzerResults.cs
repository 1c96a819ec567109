/*
 * Holds readability, header and sentiment figures for one analyzed text. Most values are set from
 * outside, while DifficultWordCount and Sentiment are worked out each time they are read.
 */
namespace Dalrotix.Core.Content
{
	internal class ReadabilityAnalyzerResults
	{
		public string Content { get; set; }

		public decimal? ReadingTime { get; set; }

		public FleschKincaidReadingEase FleschKincaidReadingEase { get; set; }

		public int FleschKincaidReadingEaseWordCount { get; set; }

		public int FleschKincaidReadingEaseSyllableCount { get; set; }

		public int FleschKincaidReadingEaseSentenceCount { get; set; }

		public decimal? FleschKincaidReadingEaseScore { get; set; }

		public decimal? FleschKincaidGradeLevel { get; set; }

		public int WordCount { get; set; }

		public int SentenceCount { get; set; }

		public int ParagraphCount { get; set; }

		public int HeaderCount { get; set; }

		public string Header1 { get; set; }
		public string Header1Second { get; set; }

		public long? Header1Hash { get; set; }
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

		public int ComplexWordCount { get; set; }

		public int EasyWordCount { get; set; }

		/// <summary>
		/// Any word not counted as easy counts as difficult: with 500 words and 420 easy ones, this
		/// gives 80.
		/// </summary>
		public int DifficultWordCount => WordCount - EasyWordCount;

		public int SyllableCount { get; set; }

		public int SentimentNegativeWords { get; set; }

		public int SentimentPositiveWords { get; set; }

		public int SentimentWords { get; set; }

		internal int SentimentScore { get; set; }

		/// <summary>
		/// Maps SentimentScore to a band: -150 is VeryNegative, -101 and -50 are Negative, -11
		/// through 11 are Neutral, 12 through 100 are Positive, and 101 or more is VeryPositive.
		/// </summary>
		internal Sentiment Sentiment
		{
			get
			{
				// The order of the tests matters: the -101 and 100 checks must run before the -11
				// and 11 checks, or no score could reach the Very bands.
				if (SentimentScore < -101)
				{
					return Sentiment.VeryNegative;
				}
				else if (SentimentScore < -11)
				{
					return Sentiment.Negative;
				}
				else if (SentimentScore > 100)
				{
					return Sentiment.VeryPositive;
				}
				else if (SentimentScore > 11)
				{
					return Sentiment.Positive;
				}

				return Sentiment.Neutral;
			}
		}
	}
}
