/*
 * Decides whether a failed browser launch should lead to a re-download, and remembers how many
 * re-downloads have happened. Classify maps an exception chain to a LaunchFailureReason.
 * IsCorruptInstall and CheckIntegrity separate disk-level causes from other failures. Decide turns
 * a persisted RecoveryState into a decision using a count cap and a minimum gap between attempts.
 * Read, Write and Clear keep that state in a JSON file under the application data directory, and
 * Read discards it when the stored build id differs from the current one.
 */
using System;
using System.IO;
using System.Text.Json;
using Serilog;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// Pure helpers behind the one-shot recover-on-launch-failure retry. Recognises
/// when a launch error is actually disk-level (a missing file or a failed
/// ICU read), tracks how many times we've already re-downloaded, and
/// persists that count so the in-session state survives process restarts.
/// </summary>
public static class ChromeLaunchRecovery
{
    /// <summary>
    /// Decide refuses once RedownloadCount reaches this value, so with the default a count of 0 or
    /// 1 may proceed and a count of 2 or more may not.
    /// </summary>
    public const int DefaultHardCap = 2;

    /// <summary>
    /// Classifies a launch failure: only disk-level causes flag the install
    /// as corrupt; everything else (e.g. a system-level sandbox / media-init
    /// failure) won't be helped by re-downloading and must NOT trigger a
    /// recover pass.
    /// </summary>
    public static LaunchFailureReason Classify(Exception exception)
    {
        if (exception is null)
        {
            return LaunchFailureReason.None;
        }

        // Walks from the outer exception through each InnerException and returns the first match,
        // so a wrapper with an unrelated message doesn't hide a cause deeper in the chain.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Detect a missing file via the Win32Exception NativeErrorCode,
            // then fall back to message substrings.
            if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 2)
            {
                return LaunchFailureReason.MissingExecutable;
            }

            var message = current.Message;
            if (string.IsNullOrEmpty(message))
            {
                continue;
            }

            // The exact descriptor phrase is tested before the broader icudtl substring, so a
            // message containing both maps to IcuDescriptorError.
            if (message.Contains("Invalid file descriptor to ICU data", StringComparison.Ordinal))
            {
                return LaunchFailureReason.IcuDescriptorError;
            }

            if (message.Contains("icudtl", StringComparison.OrdinalIgnoreCase))
            {
                return LaunchFailureReason.MissingIcuData;
            }

            if (message.Contains("system cannot find the file specified", StringComparison.OrdinalIgnoreCase))
            {
                return LaunchFailureReason.FileNotFound;
            }
        }

        // Reached when no level of the chain matched, including a chain whose messages are all
        // empty; Other is not treated as a corrupt install.
        return LaunchFailureReason.Other;
    }

    public static bool IsCorruptInstall(LaunchFailureReason reason) =>
        reason is LaunchFailureReason.MissingExecutable
            or LaunchFailureReason.MissingIcuData
            or LaunchFailureReason.IcuDescriptorError
            or LaunchFailureReason.FileNotFound;

    /// <summary>
    /// Returns the classified reason if the install at <paramref name="executablePath"/>
    /// is missing required disk-level files; otherwise <see cref="LaunchFailureReason.None"/>.
    /// </summary>
    public static LaunchFailureReason CheckIntegrity(string? executablePath)
    {
        // A null or empty path is reported as a missing executable, so the caller still gets a
        // corrupt-install reason.
        if (executablePath is null || string.IsNullOrEmpty(executablePath))
        {
            return LaunchFailureReason.MissingExecutable;
        }

        // A zero-length file counts as missing, which catches a truncated file as well as an
        // absent one.
        if (!FileExistsWithContent(executablePath))
        {
            return LaunchFailureReason.MissingExecutable;
        }

        var executableDir = Path.GetDirectoryName(executablePath);
        // A path with no directory part skips the ICU check and reports no problem.
        if (string.IsNullOrEmpty(executableDir))
        {
            return LaunchFailureReason.None;
        }

        var icuPath = Path.Combine(executableDir, IcuDataFileName);
        if (!FileExistsWithContent(icuPath))
        {
            return LaunchFailureReason.MissingIcuData;
        }

        return LaunchFailureReason.None;
    }

    public static readonly TimeSpan DefaultMinInterval = TimeSpan.FromMinutes(5);

    public static RecoveryDecision Decide(
        RecoveryState state,
        DateTime utcNow,
        int hardCap = DefaultHardCap,
        TimeSpan? minInterval = null)
    {
        var interval = minInterval ?? DefaultMinInterval;

        // The cap is checked before the time gap. For example, a count of 2 with a cap of 2 gives
        // ExhaustedBudget. A count of 1 with the last attempt 3 minutes ago, using the default 5
        // minutes, gives SkipRecentAttempt. The same count with the last attempt 6 minutes ago
        // gives Redownload.
        if (state.RedownloadCount >= hardCap)
        {
            return RecoveryDecision.ExhaustedBudget;
        }

        if (state.LastRedownloadAttemptUtc is { } last && (utcNow - last) < interval)
        {
            return RecoveryDecision.SkipRecentAttempt;
        }

        return RecoveryDecision.Redownload;
    }

    private const string StateFileName = "chrome-recovery-state.json";
    private const string IcuDataFileName = "icudtl.dat";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static RecoveryState Read(string applicationDataDirectory, string? currentBuildId, ILogger? logger)
    {
        var fresh = RecoveryState.Fresh(currentBuildId);
        var path = Path.Combine(applicationDataDirectory, StateFileName);

        try
        {
            if (!System.IO.File.Exists(path))
            {
                return fresh;
            }

            using var stream = System.IO.File.OpenRead(path);
            var parsed = JsonSerializer.Deserialize<RecoveryState>(stream, JsonOptions);
            if (parsed is null)
            {
                return fresh;
            }

            // State from a different build id is replaced by fresh state, so the count and last
            // attempt start over after the build changes; two null ids count as equal.
            return string.Equals(parsed.BuildId, currentBuildId, StringComparison.Ordinal)
                ? parsed
                : fresh;
        }
        catch (Exception ex)
        {
            // Any failure while reading or parsing, including malformed JSON, falls back to fresh
            // state.
            logger?.Warning(ex, "Could not read recovery state from {Path}; using fresh state", path);
            return fresh;
        }
    }

    public static void Write(string applicationDataDirectory, RecoveryState state, ILogger? logger)
    {
        var path = Path.Combine(applicationDataDirectory, StateFileName);
        var tmp = path + ".tmp";

        try
        {
            Directory.CreateDirectory(applicationDataDirectory);
            var json = JsonSerializer.Serialize(state, JsonOptions);
            // Writing to a .tmp file and then moving it over the target leaves the previous state
            // file intact if the write fails partway.
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not write recovery state to {Path}", path);
            try
            {
                if (System.IO.File.Exists(tmp))
                {
                    System.IO.File.Delete(tmp);
                }
            }
            catch
            {
                // ignored: best-effort cleanup of the temp file
            }
        }
    }

    public static void Clear(string applicationDataDirectory, ILogger? logger)
    {
        var path = Path.Combine(applicationDataDirectory, StateFileName);
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not delete recovery state at {Path}", path);
        }
    }

    /// <summary>
    /// Any exception from FileInfo, such as one caused by an invalid path, is reported as the file
    /// being missing.
    /// </summary>
    private static bool FileExistsWithContent(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
