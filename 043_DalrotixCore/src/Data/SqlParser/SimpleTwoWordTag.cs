/*
 * Extends the one-word tag to two-word keywords, matching and writing them from the FirstWord and
 * SecondWord that a subclass supplies.
 */
using System;
using System.Text;

namespace Dalrotix.Core.Data.SqlParser;

public abstract class SimpleTwoWordTag : SimpleOneWordTag
{
	protected abstract string FirstWord { get; }

	protected abstract string SecondWord { get; }

	protected override int MatchStart(string sql, int position)
	{
		return MatchStart(FirstWord, SecondWord, sql, position);
	}

	internal override void WriteStart(StringBuilder output)
	{
		CheckInitialized();
		if (output == null)
		{
			throw new ArgumentNullException();
		}

		// The written form always puts one space between the words, whatever spacing the source
		// had.
		output.Append(FirstWord);
		output.Append(" ");
		output.Append(SecondWord);
	}

	/// <summary>
	/// Returns the index just past the second word, or -1 on a mismatch. Comparison is ordinal, so
	/// case must match exactly, and a tail shorter than a word compares unequal.
	/// </summary>
	internal static int MatchStart(string firstWord, string secondWord, string sql, int position)
	{
		ParserBase.CheckTextAndPositionArguments(sql, position);
		if (string.Compare(sql, position, firstWord, 0, firstWord.Length, StringComparison.Ordinal) != 0)
		{
			return -1;
		}

		position += firstWord.Length;
		ParserBase.SkipWhiteSpace(sql, ref position);
		// Reaching the end of the text after the first word means the second word is missing.
		if (position == sql.Length)
		{
			return -1;
		}

		if (string.Compare(sql, position, secondWord, 0, secondWord.Length, StringComparison.Ordinal) != 0)
		{
			return -1;
		}

		return position + secondWord.Length;
	}
}
