#region using

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Serialization;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Json.Convertors;

#endregion

namespace Dalrotix.Core.Frontend
{
    /// <summary>
    /// Coverage record for one script or stylesheet body: a used-byte bit map, the text it was
    /// measured against, the URLs sharing that content, and dirty flags that tell persistence what
    /// to write.
    /// </summary>
    public class BaseCodeCoverageEntity : IPoolable<BaseCodeCoverageEntity>
    {
        /// <summary>
        /// One bit per byte, 64 bytes per word; bit i lives in word i &gt;&gt; 6 at position i
        /// &amp; 63.
        /// </summary>
        private ulong[] _usedBits;
        private int _bodyLength; // the length of the tracked text
        /// <summary>
        /// Bumped on every map change so the cached used size can tell it is stale.
        /// </summary>
        private int _mapVersion;
        private const long NoUsedSizeCache = -1;

        // Serializes the original-text lease and cuts along with text and the used bits.
        private readonly System.Threading.Lock _sizeLock = new();
        private readonly System.Threading.Lock _textLock = new();
        /// <summary>
        /// Packs the map version in the high 32 bits and the used count in the low 32, so one
        /// 64-bit volatile read checks both.
        /// </summary>
        private long _usedSizeCache = NoUsedSizeCache;

        // True while the entity holds fields its last write has not yet flushed, so persistence can skip clean entities. Starts true so a fresh entity is always written.
        private int _unwritten = 1;

        // Tracked separately from _unwritten so the text charge can be released before the next write.
        private int _originalTextUnwritten = 1;
        /// <summary>
        /// -1 means no text, which CutToText treats as nothing to cut against.
        /// </summary>
        private int _textLength = -1; // length of the text

        // Members are kept as URL hash references. When listed, the first entry is the owner's own URL hash.
        private readonly System.Threading.Lock _membersLock = new();
        /// <summary>
        /// Insertion order decides which members TakeUnwrittenMembers hands out; _memberSet only
        /// guards against duplicates.
        /// </summary>
        private List<long> _memberUrlHashes;
        private HashSet<long> _memberSet;
        /// <summary>
        /// Members before _writtenMembers are persisted and those before _takenMembers are claimed;
        /// both only move forward, except ReturnUnwrittenMembers rolls taken back to written.
        /// </summary>
        private int _writtenMembers;
        private int _takenMembers;

        public long Id { get; set; }

        [JsonIgnore]
        public bool IsFirstLease { get; set; }
        [JsonIgnore]
        public bool IsCheckedOut { get; set; }

        private string _url;
        public string Url { get => _url; set => this.SetTracked(ref _url, value); }


        private long _urlHash;
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get => _urlHash; set => this.SetTracked(ref _urlHash, value); }


        // The body text the coverage model is measured against. Whenever the text changes, _usedBits and _bodyLength are cut to it.
        // A cut sizes the map and drops bits past the end; ranges from an uncut raw body set bits as-is and defer the size to the next cut.
        private string _orginalText;
        private bool _textIsAscii;

        public string OrginalText
        {
            get => System.Threading.Volatile.Read(in _orginalText);
            set
            {
                using (_textLock.EnterScope())
                {
                    // An ordinal-equal value returns early, so it neither marks the entity dirty
                    // nor re-cuts the map.
                    if (string.Equals(_orginalText, value, StringComparison.Ordinal))
                    {
                        return;
                    }
                    _textLength = value?.Length ?? -1;
                    _textIsAscii = value != null && System.Text.Ascii.IsValid(value.AsSpan());
                    System.Threading.Volatile.Write(ref _orginalText, value);
                    // Handlers run inside the text lock, so they must not set OrginalText on this
                    // entity or take locks that wait on it.
                    WhileSettingText?.Invoke(this);
                    // Raised under the lock so the flag cannot lag a concurrent reader's text lease.
                    System.Threading.Volatile.Write(ref _originalTextUnwritten, 1);
                }

                // Done outside the lock; CutToText takes _sizeLock and reads _textLength itself.
                MarkUnwritten();

                CutToText();
            }
        }

        // Unsynchronised and possibly stale; read by work that weighs the lease before taking it.
        internal int TextLength => _textLength;
        internal bool TextIsAscii => _textIsAscii;

        // Drops the raw text once nothing in the process needs it; readers check for null.
        // A still-unwritten value pins it until written so persistence always has the full text.
        internal void ReleaseOriginalText()
        {
            using (_textLock.EnterScope())
            {
                // A pending unwritten text or a subclass that still needs it keeps the text; the
                // check and the clear share the lock that OrginalText writes under.
                if (_orginalText == null || System.Threading.Volatile.Read(in _originalTextUnwritten) != 0 || HoldsTextForChecks)
                {
                    return;
                }
                System.Threading.Volatile.Write(ref _orginalText, null);
            }
        }

        // Instances whose checks still hold body text on the entity stop the process releasing it.
        protected virtual bool HoldsTextForChecks => false;

        public int OrginalSize { get; set; }
        // Raised after OrginalText changes while the text lock is held.
        internal static Action<BaseCodeCoverageEntity> WhileSettingText;

        private string _unusedText;
        public string UnusedText { get => _unusedText; set => this.SetTracked(ref _unusedText, value); }

        public decimal UnusedPercentage { get; set; }
        public int UsedSize { get; set; }

        private int _incomingReferences;
        public int IncomingReferences { get => _incomingReferences; set => this.SetTracked(ref _incomingReferences, value); }

        private int _wastedIncomingReferences;
        public int WastedIncomingReferences { get => _wastedIncomingReferences; set => this.SetTracked(ref _wastedIncomingReferences, value); }

        // Legacy encoding of [_usedBits | _bodyLength], kept so records written by earlier versions stay readable.
        public string SerializedRanges { get; set; }

        // Used byte runs "start,end,...", the primary persisted encoding. Whichever of the two encodings persisted with the entity sets the initial map.
        public string UsedRuns { get; set; }

        // The length the used bits were sized to, for callers that need to bound an index.
        public int BodyByteLength => _bodyLength;

        // Hash of the text the used bits were measured against; NULL for records written before it was recorded.
        public long? ContentHash { get; set; }

        internal long[] GetMemberUrlHashes()
        {
            using (_membersLock.EnterScope())
            {
                if (_memberUrlHashes == null)
                {
                    // With no members the result is just the owner's own hash, so it is never
                    // empty.
                    return new[] { _urlHash };
                }
                var result = new long[_memberUrlHashes.Count + 1];
                result[0] = _urlHash;
                _memberUrlHashes.CopyTo(result, 1);
                return result;
            }
        }

        // True when the given entity also holds this content. The entity's own URL hash always counts.
        internal bool HasMember(long urlHash)
        {
            if (urlHash == _urlHash)
            {
                return true;
            }

            using (_membersLock.EnterScope())
            {
                return _memberSet != null && _memberSet.Contains(urlHash);
            }
        }

        // Adds a member and returns false when it was already present or is this entity's own URL hash.
        internal bool AddMember(long urlHash)
        {
            if (urlHash == _urlHash)
            {
                return false;
            }

            using (_membersLock.EnterScope())
            {
                _memberSet ??= new HashSet<long>();
                if (!_memberSet.Add(urlHash))
                {
                    return false;
                }
                (_memberUrlHashes ??= new List<long>()).Add(urlHash);
                return true;
            }
        }

        // Claims the members not yet handed off to a writer. Parallel writers claim disjoint ranges, so each member row is persisted by exactly one of them.
        internal long[] TakeUnwrittenMembers()
        {
            using (_membersLock.EnterScope())
            {
                if (_memberUrlHashes == null || _takenMembers == _memberUrlHashes.Count)
                {
                    return Array.Empty<long>();
                }
                // Everything from _takenMembers on is claimed at once; e.g. with 5 members and 3
                // taken, this returns entries 3 and 4 and moves _takenMembers to 5.
                var members = _memberUrlHashes.GetRange(_takenMembers, _memberUrlHashes.Count - _takenMembers).ToArray();
                _takenMembers = _memberUrlHashes.Count;
                return members;
            }
        }

        // Confirms rows that claimed hashes actually persisted.
        internal void MembersWritten()
        {
            using (_membersLock.EnterScope())
            {
                // Confirms everything claimed so far, so it must follow the write of the latest
                // claim, not an earlier one.
                _writtenMembers = _takenMembers;
            }
        }

        // Returns hashes whose rows were claimed but then failed to persist, for the next attempt.
        internal void ReturnUnwrittenMembers()
        {
            using (_membersLock.EnterScope())
            {
                _takenMembers = _writtenMembers;
            }
        }

        // True once any member has been recorded against the entity. Unlike HasUnwrittenMembers this stays true after a write.
        internal bool HasMembers
        {
            get
            {
                using (_membersLock.EnterScope())
                {
                    return _memberUrlHashes?.Count > 0;
                }
            }
        }

        // True when members have arrived since the last flush.
        internal bool HasUnwrittenMembers
        {
            get
            {
                using (_membersLock.EnterScope())
                {
                    return _memberUrlHashes != null && _writtenMembers < _memberUrlHashes.Count;
                }
            }
        }

        // Rebuilds the member list from their entity keys.
        internal void LoadMembers(IEnumerable<long> urlHashes)
        {
            using (_membersLock.EnterScope())
            {
                foreach (var urlHash in urlHashes)
                {
                    if (urlHash == _urlHash)
                    {
                        continue;
                    }
                    _memberSet ??= new HashSet<long>();
                    if (_memberSet.Add(urlHash))
                    {
                        (_memberUrlHashes ??= new List<long>()).Add(urlHash);
                    }
                }
                // Loaded members came from storage, so they count as both taken and written.
                _takenMembers = _writtenMembers = _memberUrlHashes?.Count ?? 0;
            }
        }

        // Bit fields are the usage model: they deduplicate overlapping ranges, which would otherwise sum to over 100%. Unused space is derived from the bits.
        public bool IsUsed(int index)
        {
            // The uint casts reject negative indexes and indexes past _bodyLength in a single
            // compare; 1UL << index uses only the low 6 bits of index on a ulong.
            return _usedBits != null && (uint)index < (uint)_bodyLength && (_usedBits[index >> 6] & (1UL << index)) != 0;
        }

        // Dense per-byte view, for callers that walk every position. Prefer the bit field operations below.
        public int[] GetUsedRanges()
        {
            if (_usedBits == null || _bodyLength == 0)
            {
                return Array.Empty<int>();
            }

            // Allocates one int per byte, four bytes per tracked byte, so large bodies cost far
            // more than the bit map.
            var map = new int[_bodyLength];
            for (var i = 0; i < map.Length; i++)
            {
                map[i] = IsUsed(i) ? 1 : 0;
            }
            return map;
        }

        public void Serialized()
        {
            // A null map is stored as the literal "null", which TryRead then takes as no coverage.
            UsedRuns = _usedBits == null ? "null" : CodeCoverageRanges.Write(_usedBits, _bodyLength);
            // Dropped after the first persist, or the entity carries both the bits and their file form in memory.
            SerializedRanges = null;
        }

        // Rebuilds the used bits from the persisted runs, or failing that the old file. When both survived the unions are kept, sized to the larger recording.
        // A file body that does not deserialise degrades to no coverage rather than aborting the read, same as a malformed runs column.
        public void InitRanges()
        {
            var haveRuns = !UsedRuns.IsNullOrWhiteSpace();
            var haveFile = !SerializedRanges.IsNullOrWhiteSpace();
            if (!haveRuns && !haveFile)
            {
                return;
            }

            ulong[] runUsed = null, fileUsed = null;
            var runLength = 0;
            var fileLength = 0;
            var haveRunUsed = haveRuns && CodeCoverageRanges.TryRead(UsedRuns, out runUsed, out runLength);
            var haveFileUsed = haveFile && CodeCoverageRanges.TryRead(SerializedRanges, out fileUsed, out fileLength);

            if (haveRunUsed && haveFileUsed)
            {
                // OR-ing the shorter words into the longer array keeps every bit either recording
                // marked; the longer array is reused in place.
                var (longer, longerLength, shorter, shorterLength) = fileLength > runLength
                    ? (fileUsed, fileLength, runUsed, runLength)
                    : (runUsed, runLength, fileUsed, fileLength);
                for (var i = 0; i < shorter.Length; i++)
                {
                    longer[i] |= shorter[i];
                }
                _usedBits = longer;
                _bodyLength = longerLength;
            }
            else if (haveRunUsed || haveFileUsed)
            {
                _usedBits = haveRunUsed ? runUsed : fileUsed;
                _bodyLength = haveRunUsed ? runLength : fileLength;
            }
            else
            {
                _usedBits = null;
                _bodyLength = 0;
            }
            // Bumped directly rather than through MapChanged so a load does not set the dirty
            // flag; MarkLoaded decides that.
            Interlocked.Increment(ref _mapVersion);
            CutToText();
        }

        // Marks a freshly loaded entity up to date, unless its persisted form is the stale legacy one held in memory alongside the bits.
        internal void MarkLoaded()
        {
            MarkWritten();
            // Both encodings present means the legacy column is still stored, so the entity stays
            // dirty until a write drops it.
            if (_usedBits != null && !UsedRuns.IsNullOrWhiteSpace() && !SerializedRanges.IsNullOrWhiteSpace())
            {
                MarkUnwritten();
            }
        }

        // Drops used bits past OrginalText. Runs only when the text changes or the map is rebuilt, so the synchronisation cost is off the hot path.
        private void CutToText()
        {
            var length = _textLength; // unsynchronised, so read once; _textLength only moves under the text lock
            // A cheap pre-check without the lock; it returns when the text is as long as the map
            // or longer, since only shrinking needs work.
            if (length < 0 || Volatile.Read(in _usedBits) == null || length >= _bodyLength)
            {
                return;
            }

            using (_sizeLock.EnterScope())
            {
                var usedBits = _usedBits; // read under the lock so a concurrent SizeMap, which holds the same lock, cannot swap the array out from under the writes below
                if (usedBits == null || length >= _bodyLength)
                {
                    return;
                }

                _bodyLength = length;
                // Starts at the word holding the new end and clears every later word; e.g. length
                // 70 keeps bits 0-5 of word 1 and zeroes words from 2 on.
                for (var i = length >> 6; i < usedBits.Length; i++)
                {
                    // Interlocked: a plain read-modify-write on a masked word would lose an unrelated used bit another thread set there.
                    ref var bits = ref usedBits[i];
                    // When length is a multiple of 64 the mask is (1UL << 0) - 1, which is 0, so
                    // the boundary word is cleared entirely.
                    Interlocked.And(ref bits, i == length >> 6 ? (1UL << length) - 1 : 0);
                }

                MapChanged();
            }
        }

        public int TotalUsedSize()
        {
            var version = Volatile.Read(in _mapVersion);
            var cached = Volatile.Read(in _usedSizeCache);
            // Only valid when the stored version matches; a concurrent change that bumps the
            // version forces a recount.
            if (cached != NoUsedSizeCache && (int)(cached >> 32) == version)
            {
                return (int)cached;
            }

            var usedBits = _usedBits; // one read, so the walk below cannot straddle a map swap
            var length = _bodyLength;
            if (usedBits == null || length == 0)
            {
                return 0;
            }

            var words = length >> 6;
            var total = 0;
            for (var word = 0; word < words; word++)
            {
                total += BitOperations.PopCount(usedBits[word]);
            }
            if ((length & 63) != 0)
            {
                // Masks the tail so bits past _bodyLength in the last word are never counted.
                total += BitOperations.PopCount(usedBits[words] & ((1UL << length) - 1));
            }

            // Only reusable while the map version stays the same.
            Volatile.Write(ref _usedSizeCache, ((long)version << 32) | (uint)total);
            return total;
        }

        public decimal CalculateUnusedPercentage()
        {
            var used = TotalUsedSize();
            // With no map the persisted OrginalSize is the denominator, so an entity with no bits
            // still reports against its size.
            var total = _bodyLength > 0 ? _bodyLength : OrginalSize;
            if (total <= 0)
            {
                return 100;
            }

            // No used bytes counts as fully unused, the same as having no size.
            if (used <= 0)
            {
                return 100;
            }

            if (used >= total)
            {
                return 0;
            }

            // Rounded to two places before subtracting; e.g. 333 used of 1000 gives 100 - 33.30 =
            // 66.70.
            return 100 - Math.Round((decimal)used / total * 100, 2);
        }

        // Returns the raw covered byte count from the ranges, which can exceed the used size when ranges overlap.
        public int AddRanges(int textLength, List<ChromeCoverageEntryRange> ranges)
        {
            if (Volatile.Read(in _usedBits) == null)
            {
                // The first ranges size the map to textLength; later calls keep that size even if
                // textLength differs.
                SizeMap(textLength);
            }

            if (ranges == null)
            {
                return 0;
            }

            var coveredByteCount = 0;
            var changed = false;
            var length = _bodyLength; // the map may have been sized past the text, but coverage only counts real bytes
            for (var i = 0; i < ranges.Count; i++)
            {
                var coverage = ranges[i];
                // Ends are clamped to _bodyLength and starts to 0, so out-of-range coverage cannot
                // index past the array.
                changed |= SetUsed(Math.Max(coverage.Start, 0), Math.Min(coverage.End, length));

                // Counts the unclamped span, so overlapping or out-of-range ranges raise this
                // total without raising the used size.
                coveredByteCount += coverage.End - coverage.Start;
            }
            if (changed)
            {
                MapChanged();
            }
            return coveredByteCount;
        }

        private void SizeMap(int textLength)
        {
            using (_sizeLock.EnterScope())
            {
                // Checked again under the lock so two first callers cannot both allocate and one
                // overwrite the other's bits.
                if (_usedBits != null)
                {
                    return;
                }
                _bodyLength = textLength;
                // The volatile write publishes _bodyLength before the array becomes visible to
                // readers that see it non-null.
                Volatile.Write(ref _usedBits, new ulong[(textLength + 63) >> 6]);
                MapChanged();
            }
        }

        // Set 64 bits a word at a time against the shared bit words.
        // Atomically so tracking can record page load and interactions at the same time; a racy read-modify-write would lose bits.
        // Only writes when a bit changes, so marks against an unchanged map do not dirty the entity.
        private bool SetUsed(int start, int end)
        {
            var changed = false;
            while (start < end)
            {
                var word = start >> 6;
                var bit = start & 63;
                var span = Math.Min(64 - bit, end - start);
                // A full 64-bit span is handled separately because 1UL << 64 shifts by 0 and would
                // give 0 instead of all ones.
                var mask = (span == 64 ? ulong.MaxValue : (1UL << span) - 1) << bit;
                // The plain read skips the interlocked op when every bit is already set; the Or
                // result then reports whether this call set any new bit.
                if ((Volatile.Read(in _usedBits[word]) & mask) != mask && (Interlocked.Or(ref _usedBits[word], mask) & mask) != mask)
                {
                    changed = true; // only touches shared state when a new bit was set
                }
                start += span;
            }
            return changed;
        }

        // Persistence skips entities with nothing to flush.
        internal bool HasUnwrittenChanges => Volatile.Read(in _unwritten) != 0;

        // Claims the flag before the write it selects; mutations landing mid-write re-set it.
        // The text flag is claimed with it.
        internal bool TakeUnwritten()
        {
            // The text flag is exchanged first and recorded so ReturnUnwritten can restore it if
            // the write is abandoned.
            WriteIncludesOriginalText = Interlocked.Exchange(ref _originalTextUnwritten, 0) != 0;
            return Interlocked.Exchange(ref _unwritten, 0) != 0 || WriteIncludesOriginalText;
        }

        // Whether the claimed write included the original text, so its release waits on persistence.
        internal bool WriteIncludesOriginalText { get; private set; }

        // Undoes a claim for a write that did not happen.
        internal void ReturnUnwritten()
        {
            // Only restores the text flag this claim took, so a text already persisted is not
            // pinned again.
            if (WriteIncludesOriginalText)
            {
                Volatile.Write(ref _originalTextUnwritten, 1);
            }
            MarkUnwritten();
        }

        internal void MarkUnwritten()
        {
            Volatile.Write(ref _unwritten, 1);
        }

        internal void MarkWritten()
        {
            Volatile.Write(ref _unwritten, 0);
            Volatile.Write(ref _originalTextUnwritten, 0);
        }

        // Stores the value and flags pending writes only when it changed, so rebinding identical URLs and counts marks nothing dirty.
        protected void SetTracked<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            MarkUnwritten();
        }

        // Bumping the version invalidates the cached used size; the dirty flag schedules a write.
        private void MapChanged()
        {
            Interlocked.Increment(ref _mapVersion);
            MarkUnwritten();
        }

        public virtual void Reset()
        {
            // Map fields are cleared directly so no map change is raised, but the tracked setters
            // below still mark dirty, which the flag reset at the end overrides.
            _usedBits = null;
            _bodyLength = 0;
            _usedSizeCache = NoUsedSizeCache;

            Id = 0;
            Url = null;
            UrlHash = 0;
            // Setting through the property also raises WhileSettingText while the text lock is
            // held.
            OrginalText = null;
            _textLength = -1;
            _textIsAscii = false;
            OrginalSize = 0;
            UnusedText = null;
            UnusedPercentage = 0;
            UsedSize = 0;
            IncomingReferences = 0;
            WastedIncomingReferences = 0;
            SerializedRanges = null;
            UsedRuns = null;
            ContentHash = null;
            using (_membersLock.EnterScope())
            {
                _memberUrlHashes = null;
                _memberSet = null;
                _writtenMembers = 0;
                _takenMembers = 0;
            }
            _unwritten = 1;
            _originalTextUnwritten = 1;
            WriteIncludesOriginalText = false;
        }
    }
}
