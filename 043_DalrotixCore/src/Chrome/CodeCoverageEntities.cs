/*
 * Finds or creates one pooled coverage entity per URL hash in a caller-owned concurrent
 * dictionary, and keeps a side index for each dictionary in a weak table. GetOrAdd first checks
 * the dictionary and the alias map without locking, then repeats both checks under the index's
 * lock. It then reuses an entity whose body and query-free URL match, enforces a row cap per URL
 * path, and only after that takes a new entity from the pool. Restore refills a dictionary from
 * saved rows and rebuilds the same index. FontDisplayOf caches a caller's check per URL hash in
 * that index.
 */
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Chrome;

internal static class CodeCoverageEntities
{
    /// <summary>
    /// GetOrAdd returns null for a new URL once this many rows share its query-free path; Restore
    /// counts rows but is not stopped by this limit.
    /// </summary>
    internal const int RowsPerPathLimit = 200;
    internal const int FontDisplayCacheLimit = 10_000;

    /// <summary>
    /// Keyed by the dictionary instance itself, so each entities dictionary gets its own index, and
    /// the index can be collected along with the dictionary.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ContentIndex> Indexes = new();

    private sealed class ContentIndex
    {
        /// <summary>
        /// Maps an alias URL hash to the entity that took it over after a content match; an owner's
        /// own hash is never put here.
        /// </summary>
        private readonly ConcurrentDictionary<long, BaseCodeCoverageEntity> _members = [];
        private readonly ConcurrentDictionary<long, BaseCodeCoverageEntity> _byContent = [];
        /// <summary>
        /// A plain Dictionary, because every read and write of it in this file happens while Gate
        /// is held.
        /// </summary>
        private readonly Dictionary<long, int> _rowsByPath = [];

        public ConcurrentDictionary<long, (int Font, int Fallback)> FontDisplay { get; } = [];

        public Lock Gate { get; } = new();

        public bool TryGetMember<T>(
            ConcurrentDictionary<long, T> entities,
            long urlHash,
            out T member) where T : BaseCodeCoverageEntity
        {
            // An index entry counts only while the dictionary still holds that exact instance and
            // the instance still lists the hash, so entries left behind after an entity is removed
            // or replaced are ignored.
            if (_members.TryGetValue(urlHash, out var candidate) &&
                IsHeld(entities, candidate) &&
                candidate.HasMember(urlHash))
            {
                member = (T)candidate;
                return true;
            }

            member = null;
            return false;
        }

        public bool TryGetByContent<T>(
            ConcurrentDictionary<long, T> entities,
            long contentKey,
            out T owner) where T : BaseCodeCoverageEntity
        {
            // Uses the same staleness check as TryGetMember, and the owner's ContentHash must also
            // still equal the key.
            if (_byContent.TryGetValue(contentKey, out var candidate) &&
                IsHeld(entities, candidate) &&
                candidate.ContentHash == contentKey)
            {
                owner = (T)candidate;
                return true;
            }

            owner = null;
            return false;
        }

        public void AddMember(long urlHash, BaseCodeCoverageEntity owner)
        {
            _members[urlHash] = owner;
        }

        public void SetContent(long contentKey, BaseCodeCoverageEntity owner)
        {
            _byContent[contentKey] = owner;
        }

        public int RowsAt(long pathKey)
        {
            return _rowsByPath.TryGetValue(pathKey, out var count) ? count : 0;
        }

        /// <summary>
        /// Returns the new count, so the caller can detect the exact addition that reaches the
        /// limit.
        /// </summary>
        public int CountRow(long pathKey)
        {
            var count = RowsAt(pathKey) + 1;
            _rowsByPath[pathKey] = count;
            return count;
        }

        public void ClearCounts() => _rowsByPath.Clear();

        /// <summary>
        /// Compares by reference, so a different entity stored under the same URL hash makes the
        /// candidate stale.
        /// </summary>
        private static bool IsHeld<T>(
            ConcurrentDictionary<long, T> entities,
            BaseCodeCoverageEntity candidate) where T : BaseCodeCoverageEntity
        {
            return entities.TryGetValue(candidate.UrlHash, out var held) &&
                   ReferenceEquals(held, candidate);
        }
    }

    public static ParsedScript GetOrAddParsedScript(
        ConcurrentDictionary<long, ParsedScript> parsedScripts,
        EntryItem entry,
        Serilog.ILogger logger = null)
    {
        // Scripts pass no unused percentage, so GetOrAdd leaves UnusedPercentage untouched.
        var script = GetOrAdd(parsedScripts, ObjectPoolRegistry.ParsedScriptPool, entry, null, logger);
        if (script != null)
        {
            EnsureOriginalText(script, entry);
        }

        return script;
    }

    public static ParsedStyleSheet GetOrAddParsedStyleSheet(
        ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets,
        EntryItem entry,
        Serilog.ILogger logger = null)
    {
        // A newly created style sheet starts as fully unused; an existing or content-shared one is
        // returned without this value being applied.
        var unusedPercentage = 100m;

        var styleSheet = GetOrAdd(
            parsedStyleSheets,
            ObjectPoolRegistry.ParsedStyleSheetPool,
            entry,
            unusedPercentage,
            logger);

        if (styleSheet != null)
        {
            EnsureOriginalText(styleSheet, entry);
        }

        return styleSheet;
    }

    public static void Restore<T>(
        ConcurrentDictionary<long, T> entities,
        IReadOnlyList<T> rows,
        IReadOnlyDictionary<long, List<long>> members) where T : BaseCodeCoverageEntity
    {
        // Takes the same lock as GetOrAdd, so row counts and index entries are not interleaved
        // with live additions.
        var index = Indexes.GetValue(entities, _ => new ContentIndex());

        using var scope = index.Gate.EnterScope();

        foreach (var row in rows)
        {
            // A URL hash already in the dictionary keeps its entity, and the saved row is skipped
            // entirely, including its members and its row count.
            if (!entities.TryAdd(row.UrlHash, row))
            {
                continue;
            }

            if (members.TryGetValue(row.UrlHash, out var memberHashes))
            {
                row.LoadMembers(memberHashes);

                foreach (var memberHash in memberHashes)
                {
                    // The owner's own hash lives in the dictionary, so only its other hashes go
                    // into the alias map.
                    if (memberHash != row.UrlHash)
                    {
                        index.AddMember(memberHash, row);
                    }
                }
            }

            if (row.ContentHash is { } contentKey)
            {
                index.SetContent(contentKey, row);
            }

            // Restored rows count toward the path limit, so restoring 200 rows for one path blocks
            // further live additions for it.
            index.CountRow(PathKey(row.Url));
        }
    }

    /// <summary>
    /// Returns null for an empty body or a missing Uri, which turns off content sharing for that
    /// entry. The hash of the URL without its query or fragment seeds the hash of the body, so
    /// app.js?v=1 and app.js?v=2 with identical bytes get one key, while the same bytes at another
    /// path get a different key.
    /// </summary>
    internal static long? ContentKey(EntryItem entry)
    {
        var body = entry.GetBodySpan();
        if (body.IsEmpty || entry.Uri is null)
        {
            return null;
        }

        var path = entry.Uri.AbsoluteUri.AsSpan();
        var queryOrFragment = path.IndexOfAny('?', '#');
        if (queryOrFragment >= 0)
        {
            path = path[..queryOrFragment];
        }

        // MemoryMarshal.AsBytes hashes the UTF-16 bytes of the characters, not a UTF-8 encoding of
        // them.
        var urlKey = XxHash64.HashToUInt64(MemoryMarshal.AsBytes(path));
        return unchecked((long)XxHash64.HashToUInt64(body, unchecked((long)urlKey)));
    }

    internal static (int Font, int Fallback) FontDisplayOf<TState>(
        ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets,
        long urlHash,
        TState state,
        Func<TState, (int Font, int Fallback)> check)
    {
        var index = Indexes.GetValue(parsedStyleSheets, _ => new ContentIndex());

        if (index.FontDisplay.TryGetValue(urlHash, out var cached))
        {
            return cached;
        }

        // When callers race, check can run more than once for one URL hash; TryAdd keeps the first
        // stored result.
        var display = check(state);

        // Once the cache holds 10,000 entries, new results are still computed and returned but are
        // no longer stored.
        if (index.FontDisplay.Count < FontDisplayCacheLimit)
        {
            index.FontDisplay.TryAdd(urlHash, display);
        }

        return display;
    }

    /// <summary>
    /// Null and empty URLs all map to 0 and so share one row count.
    /// </summary>
    internal static long PathKey(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return 0;
        }

        var path = url.AsSpan();
        var queryOrFragment = path.IndexOfAny('?', '#');
        if (queryOrFragment >= 0)
        {
            path = path[..queryOrFragment];
        }

        return unchecked((long)XxHash64.HashToUInt64(MemoryMarshal.AsBytes(path)));
    }

    private static T GetOrAdd<T>(
        ConcurrentDictionary<long, T> entities,
        TrackedObjectPool<T> pool,
        EntryItem entry,
        decimal? unusedPercentage,
        Serilog.ILogger logger) where T : BaseCodeCoverageEntity, IPoolable<T>, new()
    {
        // Fast path that takes no lock; a null stored under the hash is treated as absent and is
        // replaced further down.
        if (entities.TryGetValue(entry.UrlHash, out var existing) && existing != null)
        {
            return existing;
        }

        var index = Indexes.GetValue(entities, _ => new ContentIndex());

        if (index.TryGetMember(entities, entry.UrlHash, out T memberOwner))
        {
            return memberOwner;
        }

        // The body is hashed before the lock is taken, which keeps the locked section short.
        var contentKey = ContentKey(entry);

        using var scope = index.Gate.EnterScope();

        // The checks repeat under the lock because another thread may have added the entity or the
        // alias since the unlocked checks.
        if (entities.TryGetValue(entry.UrlHash, out existing) && existing != null)
        {
            return existing;
        }

        if (index.TryGetMember(entities, entry.UrlHash, out memberOwner))
        {
            return memberOwner;
        }

        // A match on the query-free path and identical body makes the existing entity record this
        // URL hash as a member, and the alias map then points to it. No new row is made and the
        // path limit is not consulted.
        if (contentKey is { } key && index.TryGetByContent(entities, key, out T owner))
        {
            owner.AddMember(entry.UrlHash);
            index.AddMember(entry.UrlHash, owner);
            return owner;
        }

        // Emptying the dictionary resets every path count, so it starts again with fresh limits.
        if (entities.IsEmpty)
        {
            index.ClearCounts();
        }

        var pathKey = PathKey(entry.OriginalRequestUrl);
        // Example: with 200 rows already counted for /app.js, a new /app.js?v=3 with a different
        // body gets null.
        if (index.RowsAt(pathKey) >= RowsPerPathLimit)
        {
            return null;
        }

        var entity = pool.Get();
        entity.UrlHash = entry.UrlHash;
        entity.Url = entry.OriginalRequestUrl;
        entity.ContentHash = contentKey;

        if (unusedPercentage.HasValue)
        {
            entity.UnusedPercentage = unusedPercentage.Value;
        }

        // Loops until the entity is stored. If a non-null entity is already there, it is returned
        // and the pooled one goes back to the pool. A null placeholder is swapped out with
        // TryUpdate. If the key vanished in between, TryAdd is tried again.
        while (!entities.TryAdd(entry.UrlHash, entity))
        {
            if (entities.TryGetValue(entry.UrlHash, out var resolved))
            {
                if (resolved != null)
                {
                    pool.Return(entity);
                    return resolved;
                }

                if (entities.TryUpdate(entry.UrlHash, entity, null))
                {
                    break;
                }
            }
        }

        if (contentKey is { } addedKey)
        {
            index.SetContent(addedKey, entity);
        }

        // Testing equality rather than >= logs only when the count lands exactly on the limit.
        if (index.CountRow(pathKey) == RowsPerPathLimit)
        {
            logger?.Information(
                "Code coverage reached {RowsPerPathLimit} rows for the path of {Url} and adds no more for it",
                RowsPerPathLimit,
                entry.OriginalRequestUrl);
        }

        return entity;
    }

    /// <summary>
    /// Decodes the body as UTF-8 only when the entity has no text yet, so an entity shared by
    /// several URLs keeps the text from the first one. OrginalSize is read back from TextLength
    /// after the text is assigned.
    /// </summary>
    private static void EnsureOriginalText(BaseCodeCoverageEntity entity, EntryItem entry)
    {
        if (entity.TextLength > 0)
        {
            return;
        }

        entity.OrginalText = Encoding.UTF8.GetString(entry.GetBodySpan());
        entity.OrginalSize = entity.TextLength;
    }
}
