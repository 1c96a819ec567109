/*
 * Checks the reference counting of the Windows audit wake lock through a fake power API that
 * records each call in order. The first Acquire creates a power request and sets its flags. Later
 * Acquires share that request, and only the last release clears the flags and closes it. A failed
 * set must close the handle at once.
 */
using Serilog.Core;
using Dalrotix.Desktop.Core.Power;
using Xunit;

namespace Dalrotix.Tests.Host;

public class WindowsAuditWakeLockTests
{
    /// <summary>
    /// Records each call as a short string such as "set SystemRequired". When FailSet is true, Set
    /// throws after recording.
    /// </summary>
    private sealed class RecordingPowerApi : IPowerRequestApi
    {
        public List<string> Calls { get; } = [];
        public bool FailSet { get; init; }

        public PowerRequest Create(string reason)
        {
            Calls.Add("create");
            return new PowerRequest();
        }

        public void Set(PowerRequest request, PowerRequestType type)
        {
            Calls.Add("set " + type);
            if (FailSet)
            {
                throw new InvalidOperationException("refused");
            }
        }

        public void Clear(PowerRequest request, PowerRequestType type) => Calls.Add("clear " + type);

        public void Close(PowerRequest request) => Calls.Add("close");
    }

    [Fact]
    public void ConcurrentAuditsShareOneRequestThatOnlyTheLastReleaseClears()
    {
        var api = new RecordingPowerApi();
        var wakeLock = new WindowsAuditWakeLock(api, Logger.None);

        var first = wakeLock.Acquire(1);
        var second = wakeLock.Acquire(2);
        // The second Dispose of the same handle must not count as a second release, otherwise the
        // lock held for audit 2 would be cleared too early.
        first.Dispose();
        first.Dispose();
        Assert.Equal(["create", "set SystemRequired", "set ExecutionRequired"], api.Calls);

        second.Dispose();
        // Flags are cleared in the reverse of the order they were set, and Close comes last.
        Assert.Equal(
            ["create", "set SystemRequired", "set ExecutionRequired", "clear ExecutionRequired", "clear SystemRequired", "close"],
            api.Calls);
    }

    [Fact]
    public void AFailedSetClosesTheHandleAndTheAuditRunsWithoutALock()
    {
        var api = new RecordingPowerApi { FailSet = true };
        var wakeLock = new WindowsAuditWakeLock(api, Logger.None);

        using (wakeLock.Acquire(1))
        {
            // The SystemRequired set throws, so ExecutionRequired is never tried and the request
            // is closed straight away.
            Assert.Equal(["create", "set SystemRequired", "close"], api.Calls);
        }

        // Nothing was held, so the release has nothing to clear; the next audit tries again.
        Assert.Equal(3, api.Calls.Count);
        wakeLock.Acquire(2);
        // Three more calls, create, set SystemRequired and close, because FailSet is still on.
        Assert.Equal(6, api.Calls.Count);
    }
}
