using System.IO.Hashing;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// A bloom filter for fast, probabilistic checks of whether a resource has been crawled or discovered.
/// </summary>
public sealed class LocalBloomFilter
{
	private readonly byte[] _bits;
	private readonly int _numHashFunctions;
	private readonly int _numBits;

	/// <summary>
	/// Creates a new LocalBloomFilter with auto-calculated bit allocation from expected item count and false-positive rate.
	/// </summary>
	public LocalBloomFilter(long expectedItems = 10_000_000, double falsePositiveRate = 0.001)
	{
		// Bit count follows m = -n·ln(p) / (ln 2)², capped at int.MaxValue. With the defaults
		// (10,000,000 items at 0.001) that gives about 143.8 million bits, roughly 18 MB.
		_numBits = OptimalNumOfBits(expectedItems, falsePositiveRate);
		// The hash count k = m/n·ln 2 is rounded and kept at least 1. The defaults give about 10
		// probes per item.
		_numHashFunctions = OptimalNumOfHashFunctions(expectedItems, _numBits);
		// Rounds up to whole bytes, so a bit count that isn't a multiple of 8 still has room for
		// its last partial byte.
		_bits = new byte[(_numBits + 7) / 8];
	}

    /// <summary>
    /// Private constructor for deserialization, preserving the exact persisted filter dimensions.
    /// </summary>
    private LocalBloomFilter(byte[] bits, int numBits, int numHashFunctions)
	{
		// The array is taken as is, with no copy. Deserialize hands over a fresh copy so this
		// instance owns it.
		_bits = bits;
		_numBits = numBits;
		_numHashFunctions = numHashFunctions;
	}

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool MightContain(long item)
	{
		// The second hash comes from the bitwise complement of the item, so both hashes come from
		// one hash function with a single seed. Double hashing then derives every probe index from
		// them.
		Span<byte> itemBytes = stackalloc byte[8];
		MemoryMarshal.Write(itemBytes, in item);
		var hash1 = XxHash64.HashToUInt64(itemBytes);
		var complement = ~item;
		MemoryMarshal.Write(itemBytes, in complement);
		var hash2 = XxHash64.HashToUInt64(itemBytes);

		for (var i = 0; i < _numHashFunctions; i++)
		{
			// This arithmetic must stay identical to Add's, or lookups would probe different bits
			// than were set. It wraps unchecked and is reduced as unsigned, so the index always
			// lands in [0, numBits).
			var bitIndex = (int)(unchecked((ulong)((long)hash1 + (i * (long)hash2))) % (ulong)_numBits);
			if ((_bits[bitIndex / 8] & (1 << (bitIndex % 8))) == 0)
			{
				// A single clear bit proves the item was never added. Only a true result can be a
				// false positive.
				return false;
			}
		}

		return true;
	}

    /// <summary>
    /// Thread-safe add via CAS loop on the shared byte array. Multiple threads may add concurrently.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void Add(long item)
	{
		Span<byte> itemBytes = stackalloc byte[8];
		MemoryMarshal.Write(itemBytes, in item);
		var hash1 = XxHash64.HashToUInt64(itemBytes);
		var complement = ~item;
		MemoryMarshal.Write(itemBytes, in complement);
		var hash2 = XxHash64.HashToUInt64(itemBytes);

		for (var i = 0; i < _numHashFunctions; i++)
		{
			var bitIndex = (int)(unchecked((ulong)((long)hash1 + (i * (long)hash2))) % (ulong)_numBits);
			var byteIndex = bitIndex / 8;
			var mask = (byte)(1 << (bitIndex % 8));

			byte currentByte;
			byte newByte;

			// A plain read-modify-write could lose another thread's bit in the same byte. The
			// compare-exchange retries until the OR is applied on top of the latest value.
			do
			{
				currentByte = Volatile.Read(ref _bits[byteIndex]);
				newByte = (byte)(currentByte | mask);
			} while (Interlocked.CompareExchange(ref _bits[byteIndex], newByte, currentByte) != currentByte);
		}
	}

	/// <summary>
	/// Serializes the bloom filter to a byte array for persistence. The resulting data can be
	/// restored with <see cref="Deserialize"/> or <see cref="SqliteBloomFilter"/>.
	/// Layout: [4 bytes numBits][4 bytes hashFunctions][N bytes bit array].
	/// </summary>
	public byte[] Serialize()
	{
		// An 8-byte header is followed by the raw bits. The header ints use the machine's byte
		// order, so a file is read back correctly only on a machine with the same endianness.
		var data = new byte[8 + _bits.Length];

		// Write the header: numBits and numHashFunctions as little-endian ints
		BitConverter.TryWriteBytes(data.AsSpan(0, 4), _numBits);
		BitConverter.TryWriteBytes(data.AsSpan(4, 4), _numHashFunctions);

		// Write the bit array after the header
		_bits.CopyTo(data.AsSpan(8));

		return data;
	}

    /// <summary>
    /// Deserializes a bloom filter from a byte array previously produced by <see cref="Serialize"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="data"/> is too short or contains invalid bit/hash dimensions.</exception>
    /// <param name="data">Bloom filter data produced by <see cref="Serialize"/>.</param>
    public static LocalBloomFilter Deserialize(byte[] data)
	{
		ArgumentNullException.ThrowIfNull(data);
		if (data.Length < 8)
		{
			throw new ArgumentException("Data is too short to contain a valid Bloom filter header.", nameof(data));
		}

		var numBits = BitConverter.ToInt32(data, 0);
		var numHashFunctions = BitConverter.ToInt32(data, 4);

		if (numBits <= 0)
		{
			throw new ArgumentException($"Invalid numBits value ({numBits}) in Bloom filter data.", nameof(data));
		}

		if (numHashFunctions <= 0)
		{
			throw new ArgumentException($"Invalid numHashFunctions value ({numHashFunctions}) in Bloom filter data.", nameof(data));
		}

		// Copy only the bit array portion — don't alias the caller's data
		var bits = new byte[data.Length - 8];
		Array.Copy(data, 8, bits, 0, bits.Length);

		// Use the private constructor to preserve the exact filter dimensions
		return new LocalBloomFilter(bits, numBits, numHashFunctions);
	}

    /// <summary>
    /// Approximate observed unique-ish item estimate derived from the current bit occupancy.
    /// Returns 0 for an empty filter, and saturates at <see cref="long.MaxValue"/> if every bit is set.
    /// </summary>
    public long ApproximateCount
	{
		get
		{
			var bitsSet = 0;
			foreach (var b in _bits)
			{
				bitsSet += BitOperations.PopCount(b);
			}

			if (bitsSet == 0)
			{
				return 0;
			}

			// Avoid division by zero: when all bits are set, the filter is saturated;
			// return long.MaxValue as an indication that the count exceeds the filter's capacity.
			if (bitsSet >= _numBits)
			{
				return long.MaxValue;
			}

			var fillRatio = (double)bitsSet / _numBits;
			// The estimate is n ≈ -(m/k)·ln(1 - X/m), where X is the number of set bits. For
			// example, m=1000, k=5 and X=500 gives 200·ln 2 ≈ 138.
			return (long)(-_numBits * Math.Log(1.0 - fillRatio) / _numHashFunctions);
		}
	}

    /// <summary>
    /// Total number of bytes backing the in-memory bit array (not including SQLite overhead when persisted).
    /// </summary>
    public int MemoryUsedBytes => _bits.Length;

	public int BitCount => _numBits;

	public int HashCount => _numHashFunctions;

	// Alias methods for API consistency

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool Contains(long hash) => MightContain(hash);

	public long Count => ApproximateCount;

    public byte[] ToBytes() => Serialize();

    public static LocalBloomFilter FromBytes(byte[] data) => Deserialize(data);

    /// <summary>
    /// ln(falsePositiveRate) must be negative, so the rate has to lie strictly between 0 and 1 for
    /// the result to be positive.
    /// </summary>
    private static int OptimalNumOfBits(long expectedItems, double falsePositiveRate)
		=> (int)Math.Min(Math.Ceiling(-expectedItems * Math.Log(falsePositiveRate) / (Math.Log(2.0) * Math.Log(2.0))), int.MaxValue);

	private static int OptimalNumOfHashFunctions(long expectedItems, int numBits)
		=> Math.Max(1, (int)Math.Round((double)numBits / expectedItems * Math.Log(2.0)));
}
