namespace Dalrotix.Desktop.Diagnostic;

/// <summary>
/// Writes a small heartbeat file to /tmp that is refreshed every two seconds.
/// Used to detect stuck or zombie Dalrotix.Desktop processes.
/// </summary>
internal sealed class ProcessHeartbeat : IDisposable
{
	private readonly string _heartbeatPath;
	private readonly Timer? _timer;
	private bool _disposed;

	public ProcessHeartbeat(string name)
	{
		var user = Environment.GetEnvironmentVariable("USER") ?? "default";
		// This pattern must stay identical to the one IsProcessHeartbeatActive rebuilds, or live
		// processes will look like they have no heartbeat.
		_heartbeatPath = Path.Combine("/tmp", $"{name}-{user}-{Environment.ProcessId}.heartbeat");

		// The first write happens at once so the file exists before the first two-second tick.
		WriteHeartbeat();

		// Start timer to update heartbeat every two seconds
		_timer = new Timer(_ =>
		{
			// Stops a tick that was already queued from rewriting the file after Dispose has
			// deleted it.
			if (!_disposed)
			{
				WriteHeartbeat();
			}
		}, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
	}

	private void WriteHeartbeat()
	{
		try
		{
			File.WriteAllText(_heartbeatPath, DateTime.UtcNow.ToString("o"));
		}
		catch
		{
			// Ignore write errors
		}
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
		_timer?.Dispose();

		// Clean up heartbeat file
		try
		{
			if (File.Exists(_heartbeatPath))
			{
				File.Delete(_heartbeatPath);
			}
		}
		catch
		{
			// Ignore cleanup errors
		}
	}
}
