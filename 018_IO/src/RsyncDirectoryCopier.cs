/*
 * Runs the rsync executable as a child process to copy the contents of one directory into another
 * and packages its exit code and output in RsyncResult. CopyDirectoryAsync validates the paths,
 * BuildRsyncArguments assembles a command line with QuoteArgument protecting each path, and
 * ExecuteRsyncAsync starts the process and collects both output streams. IsRsyncAvailableAsync
 * reuses ExecuteRsyncAsync with --version as a probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

public class RsyncDirectoryCopier
{
	private readonly string _rsyncPath;

	public RsyncDirectoryCopier(string rsyncPath = "rsync")
	{
		_rsyncPath = rsyncPath;
	}

	public async Task<RsyncResult> CopyDirectoryAsync(string sourceDirectory, string destinationDirectory, bool preservePermissions = true, bool deleteExtraFiles = false, bool dryRun = false)
	{
		if (string.IsNullOrWhiteSpace(sourceDirectory))
		{
			throw new ArgumentException("Source directory cannot be null or empty", "sourceDirectory");
		}

		if (string.IsNullOrWhiteSpace(destinationDirectory))
		{
			throw new ArgumentException("Destination directory cannot be null or empty", "destinationDirectory");
		}

		if (!Directory.Exists(sourceDirectory))
		{
			throw new DirectoryNotFoundException("Source directory not found: " + sourceDirectory);
		}

		string arguments = BuildRsyncArguments(sourceDirectory, destinationDirectory, preservePermissions, deleteExtraFiles, dryRun);
		return await ExecuteRsyncAsync(arguments);
	}

	public RsyncResult CopyDirectory(string sourceDirectory, string destinationDirectory, bool preservePermissions = true, bool deleteExtraFiles = false, bool dryRun = false)
	{
		// Blocks on the async call. Exceptions arrive wrapped in AggregateException rather than
		// being thrown directly.
		return CopyDirectoryAsync(sourceDirectory, destinationDirectory, preservePermissions, deleteExtraFiles, dryRun).Result;
	}

	private static string BuildRsyncArguments(string sourceDirectory, string destinationDirectory, bool preservePermissions, bool deleteExtraFiles, bool dryRun)
	{
		string arguments = "-av";

		if (preservePermissions)
		{
			arguments += "p";
		}

		if (deleteExtraFiles)
		{
			arguments += " --delete";
		}

		if (dryRun)
		{
			arguments += " --dry-run";
		}

		arguments += " --progress";

		// Trailing slashes are normalised to exactly one, which makes rsync copy the source's
		// contents rather than the folder itself. With the defaults, source /a/b// and destination
		// /x produce -avp --progress "/a/b/" "/x/".
		string sourcePath = sourceDirectory.TrimEnd('/') + "/";
		string destinationPath = destinationDirectory.TrimEnd('/') + "/";
		arguments += $" {QuoteArgument(sourcePath)} {QuoteArgument(destinationPath)}";
		return arguments;
	}

	/// <summary>
	/// Wraps the value in double quotes for ProcessStartInfo.Arguments. Backslashes are kept as
	/// they are unless they come before a quote; then they are doubled and one more is added to
	/// escape the quote, so a\"b becomes "a\\\"b". Trailing backslashes are doubled before the
	/// closing quote.
	/// </summary>
	private static string QuoteArgument(string value)
	{
		StringBuilder builder = new StringBuilder("\"");
		int backslashes = 0;
		foreach (char c in value)
		{
			if (c == '\\')
			{
				backslashes++;
				continue;
			}

			builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			builder.Append(c);
		}

		builder.Append('\\', backslashes * 2);
		builder.Append('"');
		return builder.ToString();
	}

	private async Task<RsyncResult> ExecuteRsyncAsync(string arguments)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo
		{
			FileName = _rsyncPath,
			Arguments = arguments,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};

		using (Process process = new Process { StartInfo = startInfo })
		{
			process.Start();
			// Both streams are drained at the same time while waiting, so a full pipe buffer
			// cannot stall rsync before it exits.
			Task<string> outputTask = Task.Run(() => process.StandardOutput.ReadToEnd());
			Task<string> errorTask = Task.Run(() => process.StandardError.ReadToEnd());
			await process.WaitForExitAsync();
			string output = await outputTask;
			string error = await errorTask;

			return new RsyncResult
			{
				ExitCode = process.ExitCode,
				Output = output,
				Error = error,
				Success = (process.ExitCode == 0)
			};
		}
	}

	/// <summary>
	/// Check if rsync is available on the system
	/// </summary>
	public async Task<bool> IsRsyncAvailableAsync()
	{
		// Process.Start throws when the executable cannot be found. That exception is caught here
		// and reported as rsync being unavailable.
		try
		{
			RsyncResult result = await ExecuteRsyncAsync("--version");
			return result.Success;
		}
		catch
		{
			return false;
		}
	}
}

public class RsyncResult
{
	public int ExitCode { get; set; }

	public string Output { get; set; } = string.Empty;

	public string Error { get; set; } = string.Empty;

	public bool Success { get; set; }

	public override string ToString()
	{
		if (!Success)
		{
			return $"Failed (Exit Code: {ExitCode}): {Error}";
		}

		return "Success: " + Output;
	}
}
