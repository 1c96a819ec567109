using System.Runtime.CompilerServices;
using System.Threading;
using Dalrotix.Core.Crawler.Scheduling;

namespace Dalrotix.Core.Crawler.Frontier;

/// <summary>
/// An open-addressed hash set of 64-bit URI hashes. Lookups take no lock
/// (synchronisation happens through volatile slot accesses).
///
/// The table is 64 independently locked stripes chosen by the hash's top bits, so
/// multiple writers add in parallel and a resize only blocks the writers of one
/// stripe. Doubling a stripe copies it into a fresh array and publishes it with a
/// volatile write; a reader that races a resize may miss an entry. A zero hash is
/// tracked separately, so zero in a slot always means an empty slot.
/// </summary>
public sealed class ConcurrentUriHashSet : IScheduledUriHashCache
{
    const int StripeCount = 64;
    /// <summary>
    /// Shifting by 58 keeps the top 6 bits, one index for each of the 64 stripes.
    /// </summary>
    const int StripeShift = 58;
    const double MaxLoadFactor = 0.75;
    /// <summary>
    /// Multiplying by this odd constant spreads input bits into the top bits used for the stripe
    /// and into the low bits used for the slot.
    /// </summary>
    const ulong Mix = 0x9E3779B97F4A7C15UL;

    readonly Stripe[] _stripes;
    int _containsZero;

    public ConcurrentUriHashSet(long expectedItems = 1_000_000)
    {
        var perStripe = expectedItems / StripeCount;
        // Sizes each stripe so expected items fill it to about 70%, below the 0.75 growth
        // threshold; one million items gives 15625 per stripe, 22321 slots, rounded up to 32768.
        // Minimum 16.
        var initialCapacity = NextPowerOfTwo((int)Math.Max(16, Math.Min((1 << 30) - 1, perStripe * 10 / 7)));

        _stripes = new Stripe[StripeCount];
        for (var i = 0; i < StripeCount; i++)
        {
            _stripes[i] = new Stripe(initialCapacity);
        }
    }

    public int Count
    {
        get
        {
            // Zero is kept outside the stripes, so it is counted separately. The total is a
            // snapshot while writers run.
            long count = Volatile.Read(ref _containsZero);
            foreach (var stripe in _stripes)
            {
                count += Volatile.Read(ref stripe.Count);
            }

            // Clamped because stripe counts are summed in a long and could exceed int.
            return (int)Math.Min(int.MaxValue, count);
        }
    }

    public bool Contains(long uriHash)
    {
        if (uriHash == 0)
        {
            return Volatile.Read(ref _containsZero) != 0;
        }

        var mixed = unchecked((ulong)uriHash * Mix);
        // The slots array is read once so a concurrent Grow cannot swap it mid-probe; the probe
        // finishes on the old array.
        var slots = Volatile.Read(ref _stripes[mixed >> StripeShift].Slots);
        var mask = slots.Length - 1;
        var index = (int)(mixed & (ulong)mask);

        while (true)
        {
            var slot = Volatile.Read(ref slots[index]);
            if (slot == uriHash)
            {
                return true;
            }

            // An empty slot ends the probe because entries are never removed, so no later slot can
            // hold the hash.
            if (slot == 0)
            {
                return false;
            }

            index = (index + 1) & mask;
        }
    }

    /// <returns><c>true</c> when the hash was not already present.</returns>
    public bool Add(long uriHash)
    {
        if (uriHash == 0)
        {
            // Exchange returns the old flag, so only the first concurrent caller adding zero gets
            // true.
            return Interlocked.Exchange(ref _containsZero, 1) == 0;
        }

        var mixed = unchecked((ulong)uriHash * Mix);
        var stripe = _stripes[mixed >> StripeShift];

        using (stripe.Gate.EnterScope())
        {
            // Grows before inserting so load never passes 0.75 and linear probing always finds an
            // empty slot.
            if (stripe.Count + 1 > stripe.Slots.Length * MaxLoadFactor)
            {
                Grow(stripe);
            }

            var slots = stripe.Slots;
            var mask = slots.Length - 1;
            var index = (int)(mixed & (ulong)mask);

            while (true)
            {
                var slot = slots[index];
                if (slot == uriHash)
                {
                    return false;
                }

                if (slot == 0)
                {
                    // The slot is published with a volatile write so lock-free readers see the
                    // full value.
                    Volatile.Write(ref slots[index], uriHash);
                    // Count is incremented with Interlocked because Count reads it outside the
                    // gate.
                    Interlocked.Increment(ref stripe.Count);
                    return true;
                }

                index = (index + 1) & mask;
            }
        }
    }

    /// <summary>
    /// Reports the number of hashes held by the set.
    /// </summary>
    public int UpdateScheduledUriCount()
    {
        return Count;
    }

    public void Dispose()
    {
        // Nothing pooled - the slot arrays are garbage collected with the instance.
    }

    /// <summary>
    /// Rehashes one stripe into a table twice the size, then publishes it with a
    /// volatile write. Called under the stripe gate, so the old array is not being
    /// written while it is copied.
    /// </summary>
    static void Grow(Stripe stripe)
    {
        var oldSlots = stripe.Slots;
        var newSlots = new long[oldSlots.Length * 2];
        var mask = newSlots.Length - 1;

        foreach (var slot in oldSlots)
        {
            if (slot == 0)
            {
                continue;
            }

            // Same mixed low-bit index as Add and Contains, so entries stay findable after the
            // doubling.
            var index = (int)(unchecked((ulong)slot * Mix) & (ulong)mask);
            while (newSlots[index] != 0)
            {
                index = (index + 1) & mask;
            }

            newSlots[index] = slot;
        }

        // Published only after the copy is complete, so readers never see a half-filled table.
        Volatile.Write(ref stripe.Slots, newSlots);
    }

    /// <summary>
    /// Result is at least 16 and always a power of two, which the slot masks require.
    /// </summary>
    static int NextPowerOfTwo(int value)
    {
        var capacity = 16;
        while (capacity < value)
        {
            capacity <<= 1;
        }

        return capacity;
    }

    sealed class Stripe
    {
        public long[] Slots;
        public int Count;
        public readonly System.Threading.Lock Gate = new();

        public Stripe(int initialCapacity)
        {
            Slots = new long[initialCapacity];
        }
    }
}
