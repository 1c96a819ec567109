/*
 * Tracks redownload attempts for a build; Fresh starts with no attempt time and zero count.
 */
using System;

namespace Dalrotix.Core.Chrome;

public sealed record RecoveryState(
    string BuildId,
    DateTime? LastRedownloadAttemptUtc,
    int RedownloadCount)
{
    public static RecoveryState Fresh(string buildId) =>
        new(buildId, LastRedownloadAttemptUtc: null, RedownloadCount: 0);
}
