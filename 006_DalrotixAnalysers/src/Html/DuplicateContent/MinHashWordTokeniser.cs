/*
 * Turns extracted words into integer token ids, giving each distinct word hash a sequential id
 * from 1. The id table belongs to the instance and persists across calls, so a word keeps its id
 * in every document until Clear empties the table. The list overload sizes a list to the total
 * word count, fills it through the span overload, then trims it to what was written.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Serilog;
using Dalrotix.Analysers.Common.Text;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions.TextExtraction;

namespace Dalrotix.Analysers.Html.DuplicateContent;

public sealed class MinHashWordTokeniser
{
	internal const string GetWordTokenIdsFailedTemplate = "An error occurred while getting the word token Ids.";
	private readonly ILogger _logger;
	private readonly RepeatedEventLog _repeatedEvents;
	private readonly ConcurrentDictionary<int, int> WordIds = [];

	public MinHashWordTokeniser(ILogger logger, RepeatedEventLog? repeatedEvents = null)
	{
		_logger = logger.ForContext(GetType());
		_repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
	}

	public List<int> GetWordTokenIds(List<TextExtractorItem> textExtractorItems)
	{
		// Capacity counts every word, even the short ones skipped later, so it is an upper bound
		// and the count is cut back after filling.
		var capacity = CalculateCapacity(textExtractorItems);
		var result = new List<int>(capacity);

		// this is a hack to allow us to set the count without having to call Add() for each item
		CollectionsMarshal.SetCount(result, capacity);
		var span = CollectionsMarshal.AsSpan(result);

		var actualCount = GetWordTokenIds(textExtractorItems, span);

		// this is a hack to set the actual count of the list
		CollectionsMarshal.SetCount(result, actualCount);

		return result;
	}

	public int GetWordTokenIds(List<TextExtractorItem> textExtractorItems, Span<int> destination)
	{
		try
		{
			var textExtractorItemSpan = CollectionsMarshal.AsSpan(textExtractorItems);
			var outputIndex = 0;
			foreach (var textExtractorItem in textExtractorItemSpan)
			{
				var items = CollectionsMarshal.AsSpan(textExtractorItem.WordsAsMemory);
				foreach (var word in items)
				{
					// filter out single letters and two letter words
					if (word.Length < 3)
					{
						continue;
					}

					// Ids are keyed by the word's hash, so two words with equal IntHash values
					// share one id.
					var hash = StringHasher.IntHash(word.Span);
					if (WordIds.TryGetValue(hash, out var id))
					{
						// Once destination is full, later words are still given ids but are not
						// written.
						if (outputIndex >= destination.Length)
						{
							continue;
						}

						{
							destination[outputIndex++] = id;
						}
					}
					else
					{
						// The next id is the table size plus one: in "the cat the", "the" gets 1,
						// "cat" 2, and the second "the" reuses 1.
						var newId = WordIds.Count + 1;
						WordIds.TryAdd(hash, newId);
						if (outputIndex >= destination.Length)
						{
							continue;
						}

						{
							destination[outputIndex++] = newId;
						}
					}
				}
			}

			return outputIndex;
		}
		catch (Exception ce)
		{
			// Any failure is logged, subject to the repeated-event check, and is reported as zero
			// ids written.
			if (_repeatedEvents.ShouldLog(_logger, GetWordTokenIdsFailedTemplate, ce))
			{
				_logger.Warning(ce, GetWordTokenIdsFailedTemplate);
			}

			return 0;
		}
	}

	private static int CalculateCapacity(List<TextExtractorItem> textExtractorItems)
	{
		var itemsSpan = CollectionsMarshal.AsSpan(textExtractorItems);
		var capacity = 0;

		foreach (var item in itemsSpan)
		{
			capacity += item.WordsAsMemory?.Count ?? 0;
		}

		return capacity;
	}

	public void Clear() => WordIds.Clear();
}
