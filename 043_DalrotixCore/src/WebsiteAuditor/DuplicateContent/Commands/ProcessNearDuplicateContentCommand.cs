/*
 * Finds near-duplicate HTML pages from their stored MinHash signatures using locality-sensitive
 * hashing in SQLite, then records each similar pair and a count for each page. Execute counts the
 * eligible pages, reads them in Id-ordered chunks, parses each signature into memory and writes
 * one band key per slice into the temporary tmp_lsh table. Rows that share a band and key form
 * buckets. Each bucket is expanded into candidate pairs, each pair is checked once against the
 * in-memory signatures, and passing pairs are written in batches to NearDuplicateContent. Per-page
 * totals are then built in tmp_nd_counts and copied onto UrlResource, and the finally block drops
 * both temporary tables even when a step throws or is cancelled.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

using Dapper;

using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Commands;

public sealed class ProcessNearDuplicateContentCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Number of pages read per keyset chunk; also the step at which banding progress is reported.
    /// </summary>
    private const int PageChunk = 100_000;
    /// <summary>
    /// Confirmed pairs are held until this many accumulate, then written in one multi-row INSERT.
    /// </summary>
    private const int InsertBatchSize = 5_000;
    /// <summary>
    /// Upper limit on bands per signature; shorter signatures get fewer bands, down to one value
    /// per band.
    /// </summary>
    private const int Bands = 40;                  
    /// <summary>
    /// Jaccard ratio a candidate pair must reach to be stored; 0.90 is stored as a Similarity of
    /// 90.
    /// </summary>
    private const double MinSimilarity = 0.90;
    
    public ProcessNearDuplicateContentCommand(Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
    }
    
    public override void Execute(IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            // SQLite tuning before the heavy work: temporary storage in memory, up to 268435456
            // bytes (256 MiB) of memory-mapped I/O, and a 5000 ms wait on a locked database before
            // an error.
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        var total = 0;
        Query(databaseSession, (conn, _) =>
        {
            // The chunk query below repeats this filter; both must change together, or the
            // progress totals and the dictionary capacity will not match the pages actually
            // banded.
            total = conn.ExecuteScalar<int>("""
                    SELECT COUNT(1)
                    FROM UrlResource
                    WHERE UrlType = 0
                      AND CrawlStatus = 1
                      AND ContentType = 1
                      AND IndexableStatus = 0
                      AND Minhash IS NOT NULL AND Minhash <> ''
                      AND WordCount > 150;
                """);
        });

        // Returning here, before the try block, means no temporary tables are created, so none
        // need dropping.
        if(total == 0)
        {
            return;
        }

        SendMessage("Processing near-duplicate content (banding signatures)", 0, total);

        try
        {
            // Setup temp tables
            Query(databaseSession, (conn, tx) =>
            {
                // Dropping first clears tables left behind by a run that stopped before its
                // cleanup.
                conn.Execute("DROP TABLE IF EXISTS tmp_lsh;", transaction: tx);
                conn.Execute("DROP TABLE IF EXISTS tmp_nd_counts;", transaction: tx);

                conn.Execute("""
                        CREATE TABLE tmp_lsh
                        ( Id INTEGER NOT NULL,
                          Band INTEGER NOT NULL, 
                          BandKey TEXT NOT NULL );
                    """, transaction: tx);

                // Column order (Band, BandKey, Id) serves both the GROUP BY over buckets and the
                // per-bucket lookup that returns Ids in sorted order.
                conn.Execute("CREATE INDEX IF NOT EXISTS tmp_idx_lsh ON tmp_lsh(Band, BandKey, Id);", transaction: tx);

                tx.Commit();
            });

            // Load resources and pre-parse
            var byIdSig = new Dictionary<long, uint[]>(capacity: total);
            // Keyset paging: each chunk asks only for Ids above the last one read, so no page is
            // skipped or read twice.
            var lastId = 0L;
            var processed = 0;

            while(true)
            {
                ThrowIfCancellationRequested();
                
                List<(long Id, string Minhash)>? rows = null;
                Query(databaseSession, (conn, _) =>
                {
                    rows = conn.Query<(long Id, string Minhash)>("""
                            SELECT Id, Minhash
                            FROM UrlResource
                            WHERE UrlType = 0
                              AND CrawlStatus = 1
                              AND ContentType = 1
                              AND IndexableStatus = 0
                              AND Minhash IS NOT NULL AND Minhash <> ''
                              AND WordCount > 150
                              AND Id > @LastId
                            ORDER BY Id
                            LIMIT @Chunk;
                        """,
                        new { LastId = lastId, Chunk = PageChunk }).AsList();
                });

                // An empty chunk means every eligible Id has been read.
                if(rows.Count == 0)
                {
                    break;
                }

                lastId = rows[rows.Count - 1].Id;

                // Compute band keys for all signatures in the chunk
                var bandValues = new List<string>(capacity: rows.Count * Math.Max(1, Bands));

                foreach(var (id, minhash) in rows)
                {
                    ThrowIfCancellationRequested();

                    // Blank text parses to an empty array; such pages get no band rows and so can
                    // never appear in a pair.
                    var sig = ParseMinhash(minhash);
                    if(sig.Length == 0)
                    {
                        continue;
                    }

                    // Signatures stay in memory for the whole run because pair verification reads
                    // them by Id after banding has finished.
                    byIdSig[id] = sig;

                    // Splits the signature into runs of equal length. Example: 128 values give 3
                    // per band and min(40, 130/3 = 43) = 40 bands covering values 0–119, leaving
                    // the last 8 unused; 20 values give 1 per band and 20 bands.
                    var tokensPerBand = Math.Max(1, sig.Length / Bands);
                    var effectiveBands = Math.Max(1, Math.Min(Bands, (sig.Length + tokensPerBand - 1) / tokensPerBand));

                    for(var band = 0; band < effectiveBands; band++)
                    {
                        var start = band * tokensPerBand;
                        if(start >= sig.Length)
                        {
                            break;
                        }

                        var len = Math.Min(tokensPerBand, sig.Length - start);
                        // The key starts with the slice length, so slices of different lengths
                        // never share a bucket, e.g. "3:5-9-12".
                        var key = BandKey(sig, start, len);

                        // Single quotes are doubled so the key stays a valid SQL string literal
                        // inside the VALUES list built by hand.
                        bandValues.Add($"({id},{band},'{key.Replace("'", "''")}')");
                    }
                }

                if (bandValues.Count > 0)
                {
                    // One INSERT per chunk holds every band row of that chunk.
                    Execute(databaseSession, "INSERT INTO tmp_lsh(Id,Band,BandKey) VALUES " + string.Join(",", bandValues), null);
                }

                processed += rows.Count;
                // Each full chunk adds exactly PageChunk, so this reports after every full chunk;
                // a final partial chunk usually sends no message.
                if (processed % PageChunk == 0)
                {
                    SendMessage($"Banded {processed:N0}/{total:N0} pages", Math.Min(processed, total), total);
                }

                // Keep WAL small on large DBs
                Query(databaseSession, (conn, _) => { conn.Execute("PRAGMA wal_checkpoint(TRUNCATE);"); });
            }

            // Generate candidate pairs from LSH buckets and verify with exact Jaccard
            SendMessage("Generating near-duplicate pairs", 0, total);

            var confirmed = new HashSet<long>();
            var pending = new List<string>(capacity: InsertBatchSize);
            var pairs = 0L;

            List<(int Band, string BandKey)>? groups = null;
            Query(databaseSession, (conn, _) =>
            {
                // Only buckets with two or more rows can yield a pair; the full list of such
                // buckets is loaded at once.
                groups = conn.Query<(int Band, string BandKey)>("""
                        SELECT Band, BandKey
                        FROM tmp_lsh
                        GROUP BY Band, BandKey
                        HAVING COUNT(*) > 1;
                    """).AsList();
            });

            var groupCount = groups?.Count ?? 0;
            var groupIndex = 0;

            foreach(var (band, bandKey) in groups ?? [])
            {
                ThrowIfCancellationRequested();
                
                List<long>? ids = null;
                Query(databaseSession, (conn, _) =>
                {
                    // Sorting by Id makes a the smaller Id of every pair, so a pair found in
                    // several bands always hashes to the same key.
                    ids = conn.Query<long>("""
                            SELECT Id FROM tmp_lsh
                            WHERE Band = @band AND BandKey = @bandKey
                            ORDER BY Id;
                        """, new { band, bandKey }).AsList();
                });

                // A bucket of n Ids gives n(n-1)/2 candidate pairs; for example, 5 Ids give 10.
                for(var i = 0; i < ids.Count; i++)
                {
                    var a = ids[i];
                    if(!byIdSig.TryGetValue(a, out var sigA))
                    {
                        continue;
                    }

                    for(var j = i + 1; j < ids.Count; j++)
                    {
                        ThrowIfCancellationRequested();
                        
                        var b = ids[j];
                        var key = PairHash64(a, b);

                        // The key is recorded before the similarity test. A pair rejected in one
                        // band is therefore not retested in another, where Jaccard would give the
                        // same result.
                        if(!confirmed.Add(key))
                        {
                            continue; // Already processed pair (found in another band)
                        }

                        if(!byIdSig.TryGetValue(b, out var sigB))
                        {
                            continue;
                        }

                        // Exact check
                        var j_similarity = Jaccard(sigA, sigB); // 0..1
                        if(j_similarity < MinSimilarity)
                        {
                            continue;
                        }

                        // Truncates toward zero: a similarity of 0.957 is stored as 95.
                        var simPct = (int)(j_similarity * 100.0);

                        // The pair key goes into the Hash column.
                        pending.Add($"({a},{b},{key.ToString(CultureInfo.InvariantCulture)},{simPct.ToString(CultureInfo.InvariantCulture)})");

                        pairs++;

                        if(pending.Count >= InsertBatchSize)
                        {
                            Execute(databaseSession, """
                                    INSERT INTO NearDuplicateContent (UrlId, DuplicateUrlId, Hash, Similarity)
                                    VALUES
                                    """ + string.Join(",", pending), null);

                            pending.Clear();
                        }
                    }
                }

                groupIndex++;
                // Reports progress every thousand buckets and after the last bucket.
                if(groupIndex % 1_000 == 0 || groupIndex == groupCount)
                {
                    SendMessage($"Processed {groupIndex:N0}/{groupCount:N0} LSH groups — {pairs:N0} pairs confirmed", groupIndex, groupCount);
                }

                if(groupIndex % 10_000 == 0)
                {
                    Query(databaseSession, (conn, _) => { conn.Execute("PRAGMA wal_checkpoint(TRUNCATE);"); });
                }
            }

            // Flush remaining confirmed pairs
            if(pending.Count > 0)
            {
                Execute(databaseSession, """
                        INSERT INTO NearDuplicateContent (UrlId, DuplicateUrlId, Hash, Similarity)
                        VALUES
                        """ + string.Join(",", pending), null);

                pending.Clear();
            }

            // This return is inside the try block, so the finally block still drops the temporary
            // tables.
            if(pairs == 0)
            {
                SendMessage("No near-duplicate candidates found", total, total);
                return;
            }

            // Update the counts for each Id (each Id might be in multiple pairs as A or B)
            Query(databaseSession, (conn, tx) =>
            {
                conn.Execute("DROP TABLE IF EXISTS tmp_nd_counts;", transaction: tx);

                // Every row in NearDuplicateContent counts once for its UrlId and once for its
                // DuplicateUrlId. For example, pairs (1,2) and (1,3) give page 1 a count of 2, and
                // pages 2 and 3 a count of 1 each.
                conn.Execute("""
                        CREATE TABLE tmp_nd_counts AS
                        SELECT Id, SUM(Cnt) AS Count
                        FROM (
                          SELECT UrlId          AS Id, COUNT(*) AS Cnt FROM NearDuplicateContent GROUP BY UrlId
                          UNION ALL
                          SELECT DuplicateUrlId AS Id, COUNT(*) AS Cnt FROM NearDuplicateContent GROUP BY DuplicateUrlId
                        )
                        GROUP BY Id;
                    """, transaction: tx);

                // Only pages listed in tmp_nd_counts are updated, and each count there is at least
                // 1. Those rows therefore always get HasDuplicateContent = 1, and all other pages
                // keep their earlier values.
                conn.Execute("""
                        UPDATE UrlResource
                        SET
                          NearDuplicateCount = r.Count,
                          HasDuplicateContent       = CASE WHEN r.Count > 0 THEN 1 ELSE 0 END
                        FROM tmp_nd_counts r
                        WHERE UrlResource.Id = r.Id;
                    """, transaction: tx);

                tx.Commit();
            });

            SendMessage("Completed near-duplicate content processing", total, total);
        }
        finally
        {
            // Runs after success, the early return, cancellation or an exception; the tables were
            // created in committed transactions, so they must be dropped explicitly.
            Query(databaseSession, (conn, tx) =>
            {
                conn.Execute("DROP TABLE IF EXISTS tmp_lsh;", transaction: tx);
                conn.Execute("DROP TABLE IF EXISTS tmp_nd_counts;", transaction: tx);
                tx.Commit();
            });
        }
    }

    // Parsing, LSH, and similarity utilities
    // Parse CSV of uint32s
    private static uint[] ParseMinhash(string s)
    {
        // Null, empty or whitespace input gives an empty signature.
        if(string.IsNullOrWhiteSpace(s))
        {
            return [];
        }

        // Empty entries are dropped and entries are trimmed, so "5, 7,,9" parses to [5,7,9].
        var parts = s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var arr = new uint[parts.Length];

        for(var i = 0; i < parts.Length; i++)
        {
            // An entry that fails to parse stays 0 in the array rather than being removed, so the
            // array length still matches the entry count.
            uint.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out arr[i]);
        }

        return arr;
    }

    // Combine a band slice into a stable string key: "<len>:<v0>-<v1>-..."
    private static string BandKey(uint[] tokens, int start, int len)
    {
        Span<char> sep = ['-',];
        var slice = tokens.AsSpan(start, len);
        return $"{len}:{string.Join(sep.ToString(), slice.ToArray())}";
    }

    // Exact token-level Jaccard for two signatures (distinct tokens)
    private static double Jaccard(uint[] a, uint[] b)
    {
        // Convert to HashSets
        var setA = new HashSet<uint>(a);
        // Repeated values collapse, so signatures are compared as sets of distinct values, not
        // position by position. For example, {1,2,3} against {2,3,4} share 2 of 4 distinct values,
        // giving 0.5.
        var setB = new HashSet<uint>(b);

        var inter = 0;

        foreach(var x in setA)
        {
            if(setB.Contains(x))
            {
                inter++;
            }
        }

        var union = setA.Count + setB.Count - inter;

        // The union is zero only when both inputs are empty, which Execute never passes because
        // empty signatures are skipped.
        return union == 0 ? 0.0 : inter / (double)union;
    }

    // Deterministic 64-bit pair key (for dedup across bands) — FNV-1a over "A|B"
    private static long PairHash64(long a, long b)
    {
        // Hashes the UTF-16 characters of the decimal text; swapping a and b gives a different
        // key.
        var s = $"{a}|{b}";
        const ulong offset = 1469598103934665603UL;
        const ulong prime = 1099511628211UL;

        var h = offset;

        foreach(var ch in s)
        {
            h ^= ch;
            h *= prime;
        }

        // Reinterprets the 64-bit value as signed, so keys can be negative.
        return unchecked((long)h);
    }
}
