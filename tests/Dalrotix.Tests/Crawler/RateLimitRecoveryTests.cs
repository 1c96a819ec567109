using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Crawler.Scheduling;
using Microsoft.Extensions.Time.Testing;
using Serilog;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class RateLimitRecoveryTests
{
    sealed class NoJitter : IJitterSource
    {
        public TimeSpan Sample(TimeSpan maxInclusive) => TimeSpan.Zero;
    }

    static RateLimitAttemptCandidate Page(long hash) => new(new RateLimitRetryKey(hash, "0"), $"http://127.0.0.1/p{hash}");

    // A 429 freezes the crawl: no new page starts, the throttled page is held until its Retry-After has passed
    // (not only the cooldown), then it alone is sent as a probe; a good answer lets ordinary pages start again.
    [Fact]
    public void TooManyRequestsFreezesUntilRetryAfterThenProbes()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        using var coordinator = new RateLimitRecoveryCoordinator(
            RateLimitRecoveryPolicy.Default, new RateLimitRecoveryLimits(2, null), time, new NoJitter(), new LoggerConfiguration().CreateLogger());

        Assert.True(coordinator.TryAdmit(Page(1), RateLimitAttemptKind.Ordinary, out var first));
        var report = coordinator.ReportOutcome(first!, RateLimitAttemptOutcome.Http(429, time.GetUtcNow(), ["120"]));
        Assert.Equal(RateLimitOutcomeDisposition.PendingRetry, report.Disposition);
        Assert.True(coordinator.IsRetryDebt(first!.Key));

        Assert.False(coordinator.TryAdmit(Page(2), RateLimitAttemptKind.Ordinary, out _));

        // The 30 s cooldown is over, the server's 120 s are not.
        time.Advance(TimeSpan.FromSeconds(60));
        Assert.False(coordinator.TryAdmit(Page(1), RateLimitAttemptKind.Probe, out _));
        Assert.False(coordinator.TryAdmit(Page(2), RateLimitAttemptKind.Ordinary, out _));

        time.Advance(TimeSpan.FromSeconds(61));
        Assert.True(coordinator.TryAdmit(Page(1), RateLimitAttemptKind.Probe, out var probe));
        Assert.Equal(RateLimitRecoveryState.Probing, coordinator.State);

        coordinator.ReportOutcome(probe!, RateLimitAttemptOutcome.Http(200, time.GetUtcNow()));
        Assert.False(coordinator.IsRetryDebt(probe!.Key));
        Assert.Equal(RateLimitRecoveryState.Recovering, coordinator.State);
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.True(coordinator.TryAdmit(Page(2), RateLimitAttemptKind.Ordinary, out _));
    }

    // A stop while a page is being processed: once that page is done, waiting for the crawl to complete ends.
    [Fact]
    public async Task StopWhileAPageIsProcessingStillCompletes()
    {
        var started = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var served = 0;
        using var scheduler = new RateLimitedCrawlScheduler(
            null, 1, new LoggerConfiguration().CreateLogger(),
            shouldStop: () => false,
            hasPagesToCrawl: () => false,
            getPageToCrawl: () => Interlocked.Exchange(ref served, 1) == 0 ? new PageToCrawl(new Uri("http://127.0.0.1/a")) : null,
            processPage: async (_, _) => { started.TrySetResult(); await release.Task; });

        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        scheduler.Stop();
        release.SetResult();

        await scheduler.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
