using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Runs an external rsync process to mirror one directory's contents into another and reports its
/// exit code and captured output.
/// </summary>
public class RsyncDirectoryCopier
{
    private readonly string _rsyncPath;

    public RsyncDirectoryCopier(string rsyncPath = "rsync")
    {
        _rsyncPath = rsyncPath;
    }

    /// <summary>
    /// Copies contents of source directory to destination directory using rsync
    /// </summary>
    /// <param name="sourceDirectory">Source directory path (trailing slash optional)</param>
    /// <param name="destinationDirectory">Destination directory path</param>
    /// <param name="preservePermissions">Whether to preserve file permissions</param>
    /// <param name="deleteExtraFiles">Whether to delete files in destination that don't exist in source</param>
    /// <param name="dryRun">Whether to perform a dry run (no actual changes)</param>
    /// <returns>Result containing exit code and output</returns>
    public async Task<RsyncResult> CopyDirectoryAsync(
        string sourceDirectory,
        string destinationDirectory,
        bool preservePermissions = true,
        bool deleteExtraFiles = false,
        bool dryRun = false)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(sourceDirectory))
            throw new ArgumentException("Source directory cannot be null or empty", nameof(sourceDirectory));

        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("Destination directory cannot be null or empty", nameof(destinationDirectory));

        // Only the source must exist; rsync itself creates or reports on the destination.
        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException($"Source directory not found: {sourceDirectory}");

        // Construct the rsync command with the specified options
        var rsyncArgs = BuildRsyncArguments(sourceDirectory, destinationDirectory, preservePermissions, deleteExtraFiles, dryRun);

        // Execute rsync command
        return await ExecuteRsyncAsync(rsyncArgs);
    }

    /// <summary>
    /// Synchronous version of CopyDirectoryAsync
    /// </summary>
    public RsyncResult CopyDirectory(
        string sourceDirectory,
        string destinationDirectory,
        bool preservePermissions = true,
        bool deleteExtraFiles = false,
        bool dryRun = false)
    {
        // Blocks on the async call; exceptions arrive wrapped in an AggregateException.
        return CopyDirectoryAsync(sourceDirectory, destinationDirectory, preservePermissions, deleteExtraFiles, dryRun)
            .Result;
    }

    private string BuildRsyncArguments(string sourceDirectory, string destinationDirectory,
        bool preservePermissions, bool deleteExtraFiles, bool dryRun)
    {
        // Archive mode already includes permission preservation, so appending "p" adds nothing
        // beyond -a.
        var args = "-av"; // archive and verbose mode

        if (preservePermissions)
            args += "p";

        if (deleteExtraFiles)
            args += " --delete";

        if (dryRun)
            args += " --dry-run";

        // Add progress flag for better output
        args += " --progress";

        // Ensure both paths end with "/" to copy contents, not the directory itself
        var source = EscapeArgument(sourceDirectory.TrimEnd('/') + "/");
        // The trailing slash makes rsync copy the source's contents into the destination, not a
        // nested folder; "/data" and "/data/" both become "/data/".
        var destination = EscapeArgument(destinationDirectory.TrimEnd('/') + "/");

        // Paths are wrapped in double quotes so spaces survive argument splitting; EscapeArgument
        // must run first so embedded quotes do not end the quoting.
        args += $" \"{source}\" \"{destination}\"";

        return args;
    }

    /// <summary>
    /// Doubles any backslashes directly before a double quote and then escapes the quote, following
    /// Windows command-line parsing rules; a\"b becomes a\\\"b.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        return Regex.Replace(value, @"(\\*)""", @"$1$1\""");
    }

    /// <summary>
    /// Shared by the copy and the version check; the exit code alone decides Success.
    /// </summary>
    private async Task<RsyncResult> ExecuteRsyncAsync(string arguments)
    {
        var processStartInfo = new ProcessStartInfo
        {
            FileName = _rsyncPath,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = processStartInfo };

        // Throws if the executable cannot be started, which IsRsyncAvailableAsync relies on.
        process.Start();

        // Capture output asynchronously to prevent deadlocks
        var outputTask = Task.Run(() => process.StandardOutput.ReadToEnd());
        // Both streams are drained at the same time; reading only one could stall rsync once the
        // other pipe's buffer fills.
        var errorTask = Task.Run(() => process.StandardError.ReadToEnd());

        // Waiting for exit before reading the results is fine because the readers are already
        // running.
        await process.WaitForExitAsync();

        var output = await outputTask;
        var error = await errorTask;

        return new RsyncResult
        {
            ExitCode = process.ExitCode,
            Output = output,
            Error = error,
            Success = process.ExitCode == 0
        };
    }

    /// <summary>
    /// Checks if rsync is available on the system
    /// </summary>
    public async Task<bool> IsRsyncAvailableAsync()
    {
        try
        {
            // A missing executable throws from Process.Start, so the catch maps it to false.
            var result = await ExecuteRsyncAsync("--version");
            return result.Success;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Result of one rsync run; Success matches ExitCode being zero.
/// </summary>
public class RsyncResult
{
    public int ExitCode { get; set; }
    public string Output { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public bool Success { get; set; }

    public override string ToString()
    {
        return Success
            ? $"Success: {Output}"
            : $"Failed (Exit Code: {ExitCode}): {Error}";
    }
}
