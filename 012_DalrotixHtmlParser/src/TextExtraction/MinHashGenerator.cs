using System.Globalization;

namespace Dalrotix.HtmlParser.TextExtraction;

/// <summary>
/// Builds MinHash signatures over a page's word ids, so that the share of equal signature values of
/// two pages estimates how much of their text they share (Jaccard similarity of their word
/// shingles). Signatures are written as comma-separated unsigned integers, the form the
/// near-duplicate detection reads back.
/// </summary>
public sealed class MinHashGenerator
{
    /// <summary>
    /// 200 values: 40 bands of 5 rows for the banding in near-duplicate detection.
    /// </summary>
    public const int SignatureSize = 200;

    /// <summary>
    /// Consecutive words hashed together, so word order counts and not only the vocabulary.
    /// </summary>
    private const int ShingleSize = 3;

    private const ulong Prime = 4294967311UL; // the first prime above 2^32

    public static MinHashGenerator Instance { get; } = new();

    private readonly ulong[] _a = new ulong[SignatureSize];
    private readonly ulong[] _b = new ulong[SignatureSize];

    private MinHashGenerator()
    {
        // A fixed seed keeps the hash functions, and so stored signatures, the same in every run.
        var random = new Random(20240611);
        for (var i = 0; i < SignatureSize; i++)
        {
            _a[i] = (ulong)random.NextInt64(1, (long)Prime - 1);
            _b[i] = (ulong)random.NextInt64(0, (long)Prime - 1);
        }
    }

    /// <summary>
    /// The signature of the given word ids (in text order); empty when there are none.
    /// </summary>
    public uint[] GetMinHashSignatures(List<int> wordIds)
    {
        if (wordIds == null || wordIds.Count == 0)
        {
            return [];
        }

        var shingles = new HashSet<uint>();
        if (wordIds.Count < ShingleSize)
        {
            shingles.Add(Shingle(wordIds, 0, wordIds.Count));
        }
        else
        {
            for (var i = 0; i <= wordIds.Count - ShingleSize; i++)
            {
                shingles.Add(Shingle(wordIds, i, ShingleSize));
            }
        }

        var signature = new uint[SignatureSize];
        Array.Fill(signature, uint.MaxValue);
        foreach (var shingle in shingles)
        {
            for (var i = 0; i < SignatureSize; i++)
            {
                var value = (uint)((_a[i] * shingle + _b[i]) % Prime);
                if (value < signature[i])
                {
                    signature[i] = value;
                }
            }
        }

        return signature;
    }

    public string GetMinHashSignaturesAsString(List<int> wordIds)
    {
        var signature = GetMinHashSignatures(wordIds);
        return string.Join(',', signature.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    private static uint Shingle(List<int> wordIds, int start, int length)
    {
        unchecked
        {
            var hash = 2166136261u;
            for (var i = start; i < start + length; i++)
            {
                hash = (hash ^ (uint)wordIds[i]) * 16777619u;
            }

            return hash;
        }
    }
}
