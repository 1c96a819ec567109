using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Dalrotix.Core.LostAndFound;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

/// <summary>
/// Count hint occurrences by analyzing UrlHints bitfield column
/// Used when HintAggregate table doesn't exist or is empty (fresh DB-only data)
/// </summary>
public sealed class GetHintAggregatesFromUrlHintsQuery : IDatabaseQuery<List<LostAndFoundHintAggregate>>
{
	private readonly long _websiteAuditCrawlId;
	private readonly List<Hint> _hints;

	public GetHintAggregatesFromUrlHintsQuery(long websiteAuditCrawlId, List<Hint> hints)
	{
		_websiteAuditCrawlId = websiteAuditCrawlId;
		_hints = hints ?? throw new ArgumentNullException(nameof(hints));
	}

	public List<LostAndFoundHintAggregate> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var sql = "SELECT Hints FROM UrlHints WHERE Hints IS NOT NULL";
		var hintsBlobs = connection.Query<byte[]>(sql, transaction: transaction).AsList();

		if (hintsBlobs.Count == 0)
		{
			return new List<LostAndFoundHintAggregate>();
		}

		// Count occurrences of each hint index using stack-allocated span for zero GC pressure
		var maxHintIndex = LostAndFoundHintAnalyzer.GetMaxHintIndex();
		// One counter per hint index, living on the stack for this call only; stackalloc
		// zero-fills it, so every count starts at 0.
		Span<int> hintCounts = stackalloc int[maxHintIndex];

		foreach (var hintsBlob in hintsBlobs)
		{
			// Null or empty blobs carry no flags and are skipped.
			if (hintsBlob is null or { Length: 0 })
			{
				continue;
			}

			// All blobs add into the same counters, so each count is the number of pages whose
			// blob has that bit set.
			CountTriggeredHints(hintsBlob, hintCounts);
		}

		// Create HintAggregate records only for hints that have triggered
		var result = new List<LostAndFoundHintAggregate>();

		for (var hintIndex = 0; hintIndex < maxHintIndex; hintIndex++)
		{
			var count = hintCounts[hintIndex];
			// Hints no page triggered get no record.
			if (count <= 0)
			{
				continue;
			}

			// Indexes with counts but no matching Hint are dropped, so the result can hold fewer
			// records than the non-zero counts.
			var hint = _hints.FirstOrDefault(h => h.HintIndex == hintIndex);
			if (hint == null)
			{
				continue;
			}

			// Every hit is booked as NewCount; the other counts stay zero because one crawl's
			// flags alone give nothing to compare against.
			result.Add(new LostAndFoundHintAggregate
			{
				WebsiteAuditCrawlId = _websiteAuditCrawlId,
				HintId = hint.Id,
				HintIndex = hintIndex,
				NewCount = count,
				RemainedCount = 0,
				AddedCount = 0,
				RemovedCount = 0,
				MissingCount = 0
			});
		}

		return result;
	}

	/// <summary>
	/// Count occurrences of each hint in the bitfield blob
	/// </summary>
	private static void CountTriggeredHints(byte[] hints, Span<int> counts)
	{
		var bytesPerBitfield = LostAndFoundHintAnalyzer.GetBytesPerBitfield();

		// Bytes past the bitfield size are ignored, and a shorter blob simply leaves its missing
		// hints uncounted.
		var bytesToProcess = Math.Min(hints.Length, bytesPerBitfield);

		for (var byteIndex = 0; byteIndex < bytesToProcess; byteIndex++)
		{
			var value = hints[byteIndex];
			if (value != 0)
			{
				// Bit b of byte n maps to hint index n*8+b, least significant bit first; for
				// example, byte 2 with value 0x05 counts hints 16 and 18.
				CountBitsInByte(value, counts, byteIndex * 8);
			}
		}
	}

	/// <summary>
	/// Count bits in a single byte and increment corresponding hint counters
	/// </summary>
	private static void CountBitsInByte(byte value, Span<int> counts, int bitOffset)
	{
		if (value == 0)
		{
			return;
		}

		for (var bitIndex = 0; bitIndex < 8; bitIndex++)
		{
			if ((value & (1 << bitIndex)) != 0)
			{
				counts[bitOffset + bitIndex]++;
			}
		}
	}
}
