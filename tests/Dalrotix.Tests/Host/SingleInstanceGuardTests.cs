/*
 * Starts the single-instance guard twice on a Unix socket path to check that the second start gets
 * null while the first is held. It then checks that a plain file left at that path does not block
 * the next start.
 */
using Dalrotix.Desktop.Diagnostic;
using Xunit;

namespace Dalrotix.Tests.Host;

/// <summary>
/// Being in the same xUnit collection as the desktop host tests keeps them from running at the same
/// time and contending for the guard's socket.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public class SingleInstanceGuardTests
{
    private const string SocketPath = "/tmp/dalrotix.desktop.single.sock";

    [Fact]
    public void ASecondStartIsRefusedWhileTheFirstHoldsTheLockAndAStaleSocketIsTakenOver()
    {
        // The test checks a Unix socket file, so on Windows it returns at once.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using (var first = SingleInstanceGuard.InitializeSingleInstanceGuard())
        {
            Assert.NotNull(first);
            Assert.Null(SingleInstanceGuard.InitializeSingleInstanceGuard());
        }

        // A lock file left behind by a process that died: nothing listens on it.
        File.WriteAllText(SocketPath, string.Empty);
        using var next = SingleInstanceGuard.InitializeSingleInstanceGuard();
        Assert.NotNull(next);
    }
}
