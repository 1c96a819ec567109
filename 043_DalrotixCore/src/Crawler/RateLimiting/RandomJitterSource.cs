using System;
using System.Threading;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Uniform jitter for congestion backoff.
///
/// Each retry uses jitter to avoid synchronized retries from many concurrent workers.
/// This reduces retry herd effects and helps overloaded servers recover.
/// </summary>
/// <remarks>
/// <see cref="Random"/> is not thread-safe, so all use is serialized through
/// an internal lock. Prefer a stateless source in schedulers where possible;
/// this type is the small default for callers that need injectable {0,J} jitter.
/// </remarks>
public sealed class RandomJitterSource : IJitterSource
{
    private readonly Lock _gate = new();
    private readonly Random _random;

    public RandomJitterSource()
        : this(new Random())
    {
    }

    public RandomJitterSource(int seed)
        : this(new Random(seed))
    {
    }

    private RandomJitterSource(Random random)
    {
        _random = random;
    }

    public TimeSpan Sample(TimeSpan maxInclusive)
    {
        // A zero or negative maximum gives no delay, which also keeps the upper bound valid for
        // NextInt64.
        if (maxInclusive <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        long sampled;
        using (_gate.EnterScope())
        {
            // The upper bound of NextInt64 is exclusive, so one tick is added to make maxInclusive
            // reachable.
            sampled = _random.NextInt64(0L, maxInclusive.Ticks + 1L);
        }

        return TimeSpan.FromTicks(sampled);
    }
}
