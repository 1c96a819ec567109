/*
 * Mirrors a source directory's contents into a destination by running an external rsync process,
 * either in full or filtered by include and exclude patterns. Both public copy methods build an
 * argument list (archive mode, progress output, checksum comparison, resumable partial files,
 * optional unbuffered output and bandwidth limit) and hand it to ExecuteRsyncAsync. That method
 * starts the process, streams stdout line by line to an optional progress callback, collects
 * stderr, and returns an RsyncResult. Whether the binary understands --outbuf is probed on the
 * first copy through its --help text and cached for the instance. Cancellation kills the process
 * tree and rethrows instead of returning a result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotix.Core.IO.Rsync
{
    public class RsyncDirectoryCopier : IRsyncDirectoryCopier
    {
        private readonly ILogger _logger;
        private readonly string _rsyncPath;
        /// <summary>
        /// Holds the cached answer from SupportsOutbuf. It is null until the first copy call probes
        /// the binary, then fixed for this instance, including a false stored after a failed probe.
        /// </summary>
        private bool? _supportsOutbuf;

        /// <summary>
        /// rsyncPath is used directly as the executable name, so the default "rsync" depends on the
        /// process-start lookup of the system PATH.
        /// </summary>
        public RsyncDirectoryCopier(ILogger logger, string rsyncPath = "rsync")
        {
            _logger = logger.ForContext(GetType());
            _rsyncPath = rsyncPath;
        }

        public async Task<RsyncResult> CopyDirectoryForArchiveAsync(
            string sourceDirectory,
            string destinationDirectory,
            Action<string> onProgress = null,
            int? bandwidthLimitKBps = null,
            CancellationToken cancellationToken = default)
        {
            _logger.Information(
                "Starting full directory copy from {Source} to {Destination}, bandwidthLimitKBps={BandwidthLimit}",
                sourceDirectory, destinationDirectory, bandwidthLimitKBps);

            // -a keeps the tree and file attributes, and -v with --progress produce the lines fed
            // to onProgress. --checksum compares file contents rather than size and time.
            // --partial-dir keeps interrupted files under .rsync-partial so that a rerun can
            // resume them.
            var argsList = new List<string>
            {
                "-av",
                "--progress",
                "--checksum",
                "--partial",
                "--partial-dir=.rsync-partial"
            };

            // --outbuf=N makes rsync's stdout unbuffered, so progress lines reach the reader as
            // they are printed. The first call may start a probe process.
            if (SupportsOutbuf())
                argsList.Add("--outbuf=N");

            if (bandwidthLimitKBps.HasValue)
                argsList.Add($"--bwlimit={bandwidthLimitKBps.Value}");

            // The trailing slash makes rsync copy the source's contents into the destination
            // rather than a subfolder named after the source. "/data/a" and "/data/a//" both
            // become "/data/a/".
            var src = sourceDirectory.TrimEnd('/') + "/";
            var dst = destinationDirectory.TrimEnd('/') + "/";

            argsList.Add(src);
            argsList.Add(dst);

            var result = await ExecuteRsyncAsync(argsList, onProgress, cancellationToken).ConfigureAwait(false);

            _logger.Information("Completed: exitCode={ExitCode}, success={Success}", result.ExitCode, result.Success);

            return result;
        }

        public async Task<RsyncResult> CopySectionAsync(
            string sourceDirectory,
            string destinationDirectory,
            IReadOnlyList<string> includePatterns = null,
            IReadOnlyList<string> excludePatterns = null,
            Action<string> onProgress = null,
            int? bandwidthLimitKBps = null,
            CancellationToken cancellationToken = default)
        {
            _logger.Information(
                "Starting section copy from {Source} to {Destination}, includes={IncludeCount}, excludes={ExcludeCount}, bandwidthLimit={BandwidthLimit}",
                sourceDirectory, destinationDirectory, includePatterns?.Count ?? 0, excludePatterns?.Count ?? 0,
                bandwidthLimitKBps);

            var argsList = BuildSectionArguments(sourceDirectory, destinationDirectory, includePatterns, excludePatterns,
                bandwidthLimitKBps, SupportsOutbuf());

            var result = await ExecuteRsyncAsync(argsList, onProgress, cancellationToken).ConfigureAwait(false);

            _logger.Information("Completed: exitCode={ExitCode}, success={Success}", result.ExitCode, result.Success);

            return result;
        }

        /// <summary>
        /// This is public and static so the argument list can be checked without starting rsync.
        /// Apart from the filter rules, it builds the same list as the full copy.
        /// </summary>
        public static List<string> BuildSectionArguments(
            string sourceDirectory,
            string destinationDirectory,
            IReadOnlyList<string> includePatterns,
            IReadOnlyList<string> excludePatterns,
            int? bandwidthLimitKBps,
            bool supportsOutbuf)
        {
            var argsList = new List<string>
            {
                "-av",
                "--progress",
                "--checksum",
                "--partial",
                "--partial-dir=.rsync-partial"
            };

            if (supportsOutbuf)
                argsList.Add("--outbuf=N");

            if (bandwidthLimitKBps.HasValue)
                argsList.Add($"--bwlimit={bandwidthLimitKBps.Value}");

            // rsync applies the first filter rule that matches a path. Includes are added before
            // excludes, so an include wins over an exclude that matches the same path.
            if (includePatterns != null)
            {
                foreach (var pattern in includePatterns)
                    argsList.Add("--include=" + pattern);
            }

            if (excludePatterns != null)
            {
                foreach (var pattern in excludePatterns)
                    argsList.Add("--exclude=" + pattern);
            }

            if (includePatterns?.Count > 0 && (excludePatterns == null || excludePatterns.Count == 0))
            {
                argsList.Add("--include=*/");
                argsList.Add("--exclude=*");
            }

            var src = sourceDirectory.TrimEnd('/') + "/";
            var dst = destinationDirectory.TrimEnd('/') + "/";

            argsList.Add(src);
            argsList.Add(dst);

            return argsList;
        }

        private async Task<RsyncResult> ExecuteRsyncAsync(
            IReadOnlyList<string> arguments,
            Action<string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            _logger.Information("Executing: {RsyncPath} {Arguments}", _rsyncPath, string.Join(" ", arguments));

            var processStartInfo = new ProcessStartInfo
            {
                FileName = _rsyncPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // ArgumentList passes each entry as one argument without shell parsing. Patterns such
            // as "*.log" reach rsync unexpanded, and paths with spaces need no quoting.
            foreach (var argument in arguments)
                processStartInfo.ArgumentList.Add(argument);

            var process = new Process
            {
                StartInfo = processStartInfo
            };

            try
            {
                process.Start();
                _logger.Information("Process started (PID {ProcessId})", process.Id);

                var outputBuilder = new StringBuilder();

                // stdout is drained on its own task while stderr is read concurrently, so neither
                // pipe fills up and stalls rsync.
                var stdoutTask = Task.Run(async () =>
                {
                    var reader = process.StandardOutput; // <-- capture instance
                    var charBuffer = new char[4096];
                    var segment = new StringBuilder();

                    int charsRead;
                    while ((charsRead = await reader.ReadAsync(charBuffer.AsMemory(0, charBuffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        for (var i = 0; i < charsRead; i++)
                        {
                            var ch = charBuffer[i];

                            // Both CR and LF end a segment because --progress redraws its line
                            // with a carriage return, so each redraw becomes its own callback. The
                            // empty segment inside "\r\n" is skipped: "a\r\nb" yields just "a" and
                            // "b".
                            if (ch == '\n' || ch == '\r')
                            {
                                if (segment.Length > 0)
                                {
                                    var lineText = segment.ToString();
                                    outputBuilder.AppendLine(lineText);
                                    onProgress?.Invoke(lineText);
                                    segment.Clear();
                                }
                            }
                            else
                            {
                                segment.Append(charBuffer[i]);
                            }
                        }
                    }

                    // This flushes output that ended without a newline.
                    if (segment.Length > 0)
                    {
                        var remainder = segment.ToString();
                        outputBuilder.AppendLine(remainder);
                        onProgress?.Invoke(remainder);
                    }
                }, cancellationToken);

                var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

                try
                {
                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    // The PID is attached to the exception's Data so callers can identify the
                    // process. No RsyncResult is returned on cancellation.
                    ex.Data["ProcessId"] = process.Id;

                    try
                    {
                        // Kill(true) ends the whole process tree. A failure to kill is only
                        // logged, so the original cancellation still propagates.
                        process.Kill(true);
                    }
                    catch (Exception e)
                    {
                        _logger.Warning(e, "Failed to kill process tree for {ProcessId}", process.Id);
                    }

                    throw;
                }

                // This is awaited after exit so that all stdout is in outputBuilder before the
                // result is built.
                await stdoutTask.ConfigureAwait(false);

                var stderr = await stderrTask.ConfigureAwait(false);

                _logger.Information("Process exited with code {ExitCode} for {ProcessId}", process.ExitCode, process.Id);

                if (!string.IsNullOrEmpty(stderr))
                {
                    _logger.Warning("Rsync process {ProcessId} wrote to stderr: {StdErr}", process.Id, stderr);
                }
                
                // Success depends only on a zero exit code; text on stderr is logged but does not
                // change it.
                return new RsyncResult
                {
                    ExitCode = process.ExitCode,
                    Output = outputBuilder.ToString(),
                    Error = stderr,
                    Success = process.ExitCode == 0
                };
            }
            finally
            {
                process.Dispose();
            }
        }
        /// <summary>
        /// Runs "rsync --help" synchronously and looks for the option name in its text. Any
        /// failure, such as a missing binary, caches false, so later calls skip the probe too.
        /// </summary>
        private bool SupportsOutbuf()
        {
            if (_supportsOutbuf.HasValue)
                return _supportsOutbuf.Value;

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = _rsyncPath,
                    Arguments = "--help",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(startInfo);
                var output = proc.StandardOutput.ReadToEnd();
                // The output has already been read to the end of the stream; this wait is capped
                // at five seconds.
                proc.WaitForExit(5000);
                _supportsOutbuf = output.Contains("--outbuf");
                _logger.Information("--outbuf support detected: {Supported}", _supportsOutbuf.Value);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to detect --outbuf support for {FilePath}, defaulting to false", _rsyncPath);
                _supportsOutbuf = false;
            }

            return _supportsOutbuf.Value;
        }
    }
    
    /// <summary>
    /// Output holds each stdout line followed by a newline; Error is the raw stderr text.
    /// </summary>
    public class RsyncResult
    {
        public int ExitCode { get; init; }
        public string Output { get; init; } = string.Empty;
        public string Error { get; init; } = string.Empty;
        public bool Success { get; init; }
    }
}
