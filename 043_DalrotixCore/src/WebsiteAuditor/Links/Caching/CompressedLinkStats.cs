/*
 * Converts a link-stats record between three forms: a binary blob of eleven variable-length
 * integers (optionally gzip-wrapped), a Redis hash of named fields, and the record itself.
 * Compress and Decompress both go through WriteStats and ReadStats, which share one fixed field
 * order. The hash form matches fields by name instead, so order does not matter there. Merge keeps
 * the existing HrefHash and sums the ten counts. Every method that returns a record sets Update to
 * true. The two Estimate methods return fixed numbers whatever record they are given.
 */
using System.IO;
using System.IO.Compression;
using StackExchange.Redis;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching
{
    /// <summary>
    /// Provides compression and decompression for link stats.
    /// Uses a binary format with variable-length encoding for compact storage.
    /// </summary>
    public static class CompressedLinkStats
    {
        /// <summary>
        /// Compress link stats to a compact blob.
        /// </summary>
        public static byte[] Compress(LinkStatsStruct stats, bool useGzip = false)
        {
            // The returned bytes are copied out of this stream by ToArray after every wrapping
            // stream has been disposed. ToArray still works on a closed MemoryStream, so closing
            // it through the wrappers is harmless.
            using var ms = new MemoryStream();
            
            // A gzip frame adds a 10-byte header and an 8-byte trailer. For a payload this small,
            // the gzip blob is usually larger than the plain one.
            if (useGzip)
            {
                // The inner block must end before ToArray runs. Disposing the GZipStream writes
                // its final block and trailer, and a blob read before that would be truncated.
                using (var gzip = new GZipStream(ms, CompressionLevel.Fastest))
                using (var writer = new BinaryWriter(gzip))
                {
                    // Writes the same field sequence as the plain branch. Only the stream
                    // underneath differs, so Decompress needs the matching flag.
                    WriteStats(writer, stats);
                }
            }
            else
            {
                // A using declaration is disposed at the end of this else block, so the writer is
                // flushed before ms.ToArray runs.
                using var writer = new BinaryWriter(ms);
                WriteStats(writer, stats);
            }
            
            // Without gzip and with small counts, the blob is about 12 to 21 bytes. Every count
            // under 128 takes one byte, and the hash takes up to 10.
            return ms.ToArray();
        }

        /// <summary>
        /// Decompress link stats from a blob.
        /// </summary>
        public static LinkStatsStruct Decompress(byte[] data, bool useGzip = false)
        {
            // The caller must pass the same useGzip flag used when compressing. A mismatch
            // misreads the bytes or throws. A blob shorter than eleven fields throws
            // EndOfStreamException.
            using var ms = new MemoryStream(data);
            
            // Must mirror the useGzip branch in Compress. ReadStats itself does not know whether
            // the bytes were wrapped.
            if (useGzip)
            {
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                using (var reader = new BinaryReader(gzip))
                {
                    // Returning inside the using blocks is fine, because the record is fully built
                    // before the reader and gzip stream are disposed.
                    return ReadStats(reader);
                }
            }
            else
            {
                // ReadStats reads exactly eleven values. Any bytes after them are ignored rather
                // than rejected.
                using var reader = new BinaryReader(ms);
                return ReadStats(reader);
            }
        }
        
        /// <summary>
        /// Merge incoming stats into existing stats (for incremental updates).
        /// </summary>
        public static LinkStatsStruct Merge(LinkStatsStruct existing, LinkStatsStruct incoming)
            => new()
            {
                Update = true,
                HrefHash = existing.HrefHash,
                InternalInlinkCount = existing.InternalInlinkCount + incoming.InternalInlinkCount,
                InternalInlinkUrlCount = existing.InternalInlinkUrlCount + incoming.InternalInlinkUrlCount,
                InternalFollowInlinkCount = existing.InternalFollowInlinkCount + incoming.InternalFollowInlinkCount,
                InternalFollowedInlinkUrlCount = existing.InternalFollowedInlinkUrlCount +
                                                 incoming.InternalFollowedInlinkUrlCount,
                InternalNofollowedInlinkUrlCount = existing.InternalNofollowedInlinkUrlCount +
                                                   incoming.InternalNofollowedInlinkUrlCount,
                InternalNofollowInlinkCount = existing.InternalNofollowInlinkCount +
                                              incoming.InternalNofollowInlinkCount,
                InternalFollowContentInlinkCount = existing.InternalFollowContentInlinkCount +
                                                   incoming.InternalFollowContentInlinkCount,
                InternalNofollowContentInlinkCount = existing.InternalNofollowContentInlinkCount +
                                                     incoming.InternalNofollowContentInlinkCount,
                FollowInlinksWithNonDescriptiveText = existing.FollowInlinksWithNonDescriptiveText +
                                                      incoming.FollowInlinksWithNonDescriptiveText,
                JavaScriptLinkCount = existing.JavaScriptLinkCount + incoming.JavaScriptLinkCount,
            };

        /// <summary>
        /// Convert to HashEntry array for Redis HSET.
        /// </summary>
        public static HashEntry[] ToHashEntries(LinkStatsStruct stats) =>
        [
            new("HrefHash", stats.HrefHash),
            new("InternalInlinkCount", stats.InternalInlinkCount),
            new("InternalInlinkUrlCount", stats.InternalInlinkUrlCount),
            new("InternalFollowInlinkCount", stats.InternalFollowInlinkCount),
            new("InternalFollowedInlinkUrlCount", stats.InternalFollowedInlinkUrlCount),
            new("InternalNofollowedInlinkUrlCount", stats.InternalNofollowedInlinkUrlCount),
            new("InternalNofollowInlinkCount", stats.InternalNofollowInlinkCount),
            new("InternalFollowContentInlinkCount", stats.InternalFollowContentInlinkCount),
            new("InternalNofollowContentInlinkCount", stats.InternalNofollowContentInlinkCount),
            new("FollowInlinksWithNonDescriptiveText", stats.FollowInlinksWithNonDescriptiveText),
            new("JavaScriptLinkCount", stats.JavaScriptLinkCount)
        ];

        /// <summary>
        /// Convert from HashEntry array from Redis HGETALL.
        /// </summary>
        public static LinkStatsStruct FromHashEntries(HashEntry[] entries)
        {
            // Any field missing from the entries keeps its default of zero. An empty array
            // therefore yields a record with a zero hash and zero counts.
            var stats = new LinkStatsStruct { Update = true };
            
            // If a name appears twice, the later entry overwrites the earlier one.
            foreach (var entry in entries)
            {
                // Names are compared as exact, case-sensitive strings. An entry whose name is not
                // listed below is skipped without error.
                switch (entry.Name.ToString())
                {
                    // The hash is stored and read as a 64-bit value. It is the only field not cast
                    // to int.
                    case "HrefHash": stats.HrefHash = (long)entry.Value; break;
                    // The names here must match those written by ToHashEntries. A renamed key on
                    // one side leaves that count at zero on read.
                    case "InternalInlinkCount": stats.InternalInlinkCount = (int)entry.Value; break;
                    case "InternalInlinkUrlCount": stats.InternalInlinkUrlCount = (int)entry.Value; break;
                    case "InternalFollowInlinkCount": stats.InternalFollowInlinkCount = (int)entry.Value; break;
                    case "InternalFollowedInlinkUrlCount": stats.InternalFollowedInlinkUrlCount = (int)entry.Value; break;
                    case "InternalNofollowedInlinkUrlCount": stats.InternalNofollowedInlinkUrlCount = (int)entry.Value; break;
                    case "InternalNofollowInlinkCount": stats.InternalNofollowInlinkCount = (int)entry.Value; break;
                    case "InternalFollowContentInlinkCount": stats.InternalFollowContentInlinkCount = (int)entry.Value; break;
                    case "InternalNofollowContentInlinkCount": stats.InternalNofollowContentInlinkCount = (int)entry.Value; break;
                    case "FollowInlinksWithNonDescriptiveText": stats.FollowInlinksWithNonDescriptiveText = (int)entry.Value; break;
                    case "JavaScriptLinkCount": stats.JavaScriptLinkCount = (int)entry.Value; break;
                }
            }
            
            // The result is not checked for completeness. Callers cannot tell a stored zero from a
            // missing field.
            return stats;
        }

        /// <summary>
        /// The write order below is the binary format. Adding, removing or reordering a field here
        /// needs the same change in ReadStats, or old blobs will be misread.
        /// </summary>
        private static void WriteStats(BinaryWriter writer, LinkStatsStruct stats)
        {
            // The hash uses the 64-bit variant. A negative hash has its top bit set, so it always
            // takes the full 10 bytes.
            writer.Write7BitEncodedInt64(stats.HrefHash);
            // Each count is written low 7 bits first, with the high bit of each byte marking that
            // more bytes follow. For example, 300 becomes 0xAC 0x02, two bytes. A negative count
            // takes 5 bytes.
            writer.Write7BitEncodedInt(stats.InternalInlinkCount);
            writer.Write7BitEncodedInt(stats.InternalInlinkUrlCount);
            writer.Write7BitEncodedInt(stats.InternalFollowInlinkCount);
            writer.Write7BitEncodedInt(stats.InternalFollowedInlinkUrlCount);
            writer.Write7BitEncodedInt(stats.InternalNofollowedInlinkUrlCount);
            writer.Write7BitEncodedInt(stats.InternalNofollowInlinkCount);
            writer.Write7BitEncodedInt(stats.InternalFollowContentInlinkCount);
            writer.Write7BitEncodedInt(stats.InternalNofollowContentInlinkCount);
            writer.Write7BitEncodedInt(stats.FollowInlinksWithNonDescriptiveText);
            writer.Write7BitEncodedInt(stats.JavaScriptLinkCount);
        }

        /// <summary>
        /// Reads in exactly the order WriteStats wrote. A short or truncated blob throws partway
        /// through this initializer, and no partial record is returned.
        /// </summary>
        private static LinkStatsStruct ReadStats(BinaryReader reader) => new LinkStatsStruct
        {
            Update = true,
            HrefHash = reader.Read7BitEncodedInt64(),
            InternalInlinkCount = reader.Read7BitEncodedInt(),
            InternalInlinkUrlCount = reader.Read7BitEncodedInt(),
            InternalFollowInlinkCount = reader.Read7BitEncodedInt(),
            InternalFollowedInlinkUrlCount = reader.Read7BitEncodedInt(),
            InternalNofollowedInlinkUrlCount = reader.Read7BitEncodedInt(),
            InternalNofollowInlinkCount = reader.Read7BitEncodedInt(),
            InternalFollowContentInlinkCount = reader.Read7BitEncodedInt(),
            InternalNofollowContentInlinkCount = reader.Read7BitEncodedInt(),
            FollowInlinksWithNonDescriptiveText = reader.Read7BitEncodedInt(),
            JavaScriptLinkCount = reader.Read7BitEncodedInt()
        };
        
        /// <summary>
        /// Get the expected serialized size of the stats for documentation/estimation.
        /// </summary>
        public static int EstimateSize(LinkStatsStruct stats)
            // 64 bytes uncompressed (estimated)
            => 64;

        /// <summary>
        /// Get the compressed size estimate.
        /// </summary>
        public static int EstimateCompressedSize(LinkStatsStruct stats)
            // ~26 bytes with variable-length encoding
            => 26;
    }
}
