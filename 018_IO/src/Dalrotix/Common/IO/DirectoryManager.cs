/*
 * Deletes, recreates and probes directories for the rest of the app, with optional logging through
 * a Serilog logger that may be null. DeleteAndCreateDirectory runs DeleteDirectory and then
 * CreateDirectory on the same path. Both reject null or empty paths and loosen permissions to 0777
 * through FilePermissions, which acts only on Linux. Deletion retries when the failure message
 * looks like a busy NFS file, and IsWritable tests writability by writing a throwaway file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Serilog;

namespace Dalrotix.Common.IO;

public static class DirectoryManager
{
	/// <summary>
	/// Deletes the directory at the specified path and then creates a new directory at the same path.
	/// </summary>
	public static void DeleteAndCreateDirectory(string directoryPath, ILogger _logger = null)
	{
		if (string.IsNullOrEmpty(directoryPath))
		{
			throw new ArgumentException("Directory path cannot be null or empty.", "directoryPath");
		}

		DeleteDirectory(directoryPath, _logger);
		CreateDirectory(directoryPath, _logger);
	}

	public static void DeleteDirectory(string directoryPath, ILogger _logger = null)
	{
		if (string.IsNullOrEmpty(directoryPath))
		{
			throw new ArgumentException("Directory path cannot be null or empty.", "directoryPath");
		}

		if (!Directory.Exists(directoryPath))
		{
			return;
		}

		try
		{
			FilePermissions.Set(directoryPath, FilePermissionMode.Default0777);
		}
		catch (DirectoryNotFoundException)
		{
			return;
		}

		// NFS silly-rename workaround: delete fails while another process still holds a descriptor.
		// Retry with increasing backoff.
		TimeSpan[] retryDelays =
		{
			TimeSpan.FromSeconds(1),
			TimeSpan.FromSeconds(5),
			TimeSpan.FromSeconds(30),
		};
		// This gives four attempts, with waits of 1, 5 and 30 s between them. If attempt 4 still
		// hits a transient error, the filter's attempt < maxAttempts test is false, so the error
		// falls to the general catch and is logged as fatal and rethrown after about 36 s of
		// waiting.
		int maxAttempts = retryDelays.Length + 1;
		for (int attempt = 1; attempt <= maxAttempts; attempt++)
		{
			try
			{
				Directory.Delete(directoryPath, recursive: true);
				break;
			}
			catch (DirectoryNotFoundException)
			{
				// Already deleted — nothing to do.
				break;
			}
			catch (IOException ex) when (IsTransientNfsBusy(ex) && attempt < maxAttempts)
			{
				// attempt is 1-based, so a failure on attempt 1 sleeps for retryDelays[0], which
				// is 1 s.
				TimeSpan delay = retryDelays[attempt - 1];
				if (_logger != null)
				{
					_logger.Information("[DirectoryManager.DeleteDirectory] NFS silly-rename pending on {Path}; attempt {Attempt}/{MaxAttempts}, retrying in {DelaySeconds}s", directoryPath, attempt, maxAttempts, delay.TotalSeconds);
				}
				Thread.Sleep(delay);
			}
			catch (Exception ex)
			{
				if (_logger != null)
				{
					_logger.Fatal(ex, "[DirectoryManager.DeleteDirectory] Error deleting directory: {Path}", directoryPath);
				}
				throw;
			}
		}
	}

	private static bool IsTransientNfsBusy(IOException ex)
	{
		// The match is on message text and is case-sensitive. Any other IOException is treated as
		// permanent and is not retried.
		string message = ex.Message ?? string.Empty;
		return message.Contains("Device or resource busy", StringComparison.Ordinal) ||
		       message.Contains(".nfs", StringComparison.Ordinal);
	}

	/// <summary>
	/// Creates the specified directory if it doesn't exist.
	/// </summary>
	public static void CreateDirectory(string directoryPath, ILogger _logger = null)
	{
		if (string.IsNullOrEmpty(directoryPath))
		{
			throw new ArgumentException("Directory path cannot be null or empty.", "directoryPath");
		}

		try
		{
			Stopwatch stopwatch = Stopwatch.StartNew();

			if (_logger != null)
			{
				_logger.Information("[DirectoryManager.CreateDirectory] Creating directory: {Path}", directoryPath);
			}

			if (!Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}

			if (_logger != null)
			{
				_logger.Information("[DirectoryManager.CreateDirectory] Setting file permissions: {Path}", directoryPath);
			}

			FilePermissions.Set(directoryPath, FilePermissionMode.Default0777);

			stopwatch.Stop();
			if (_logger != null)
			{
				_logger.Information("[DirectoryManager.CreateDirectory] Created directory {Path} in {ElapsedMs}ms", directoryPath, stopwatch.ElapsedMilliseconds);
			}
		}
		catch (Exception ex)
		{
			if (_logger != null)
			{
				_logger.Fatal(ex, "[DirectoryManager.CreateDirectory] Error creating directory: {Path}", directoryPath);
			}
			throw;
		}
	}

	/// <summary>
	/// Returns false for blank paths without touching the disk. Otherwise it creates the directory
	/// if needed, so the directory is left in place even when the result is false, and then writes
	/// an empty, uniquely named probe file.
	/// </summary>
	public static bool IsWritable(string directoryPath)
	{
		if (string.IsNullOrWhiteSpace(directoryPath))
		{
			return false;
		}

		string probe = null;
		try
		{
			Directory.CreateDirectory(directoryPath);
			probe = Path.Combine(directoryPath, $".dalrotix-write-probe-{Guid.NewGuid():N}");
			File.WriteAllText(probe, string.Empty);
		}
		catch (Exception)
		{
			try { if (probe != null && File.Exists(probe)) File.Delete(probe); } catch (Exception) { }
			return false;
		}

		// The write already succeeded, so a failed cleanup still reports the directory as writable
		// and leaves the probe file behind.
		try { File.Delete(probe); }
		catch (Exception) { return true; }

		return true;
	}
}
