/*
 * Asynchronous contract for copying directories, either whole for archiving or filtered by include
 * and exclude patterns. Each call reports progress text through an optional callback and takes an
 * optional bandwidth limit in KB per second and a cancellation token.
 */
namespace Dalrotix.Core.IO.Rsync;

public interface IRsyncDirectoryCopier
{
    Task<RsyncResult> CopyDirectoryForArchiveAsync(
        string sourceDirectory,
        string destinationDirectory,
        Action<string>? onProgress = null,
        int? bandwidthLimitKBps = null,
        CancellationToken cancellationToken = default);

    Task<RsyncResult> CopySectionAsync(
        string sourceDirectory,
        string destinationDirectory,
        IReadOnlyList<string>? includePatterns = null,
        IReadOnlyList<string>? excludePatterns = null,
        Action<string>? onProgress = null,
        int? bandwidthLimitKBps = null,
        CancellationToken cancellationToken = default);
}
