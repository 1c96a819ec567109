/*
 * Pairs a word with a nullable decimal rank.
 */
namespace Dalrotix.Core.Content
{
	internal class Keyword
	{
		public string Word { get; set; }

		public decimal? Rank { get; set; }
	}
}
