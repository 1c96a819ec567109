/*
 * Watches a running process by id and reports on it through three optional callbacks. Watch finds
 * the process by scanning the full process list, then blocks on WaitForExit in a background task,
 * and a continuation raises Exit. If the lookup finds nothing, NotFound fires instead. A lookup
 * exception raises Error and then NotFound.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotix.Desktop.Electron;

/// <summary>
/// Watches an Electron-style host process and triggers cleanup when the process exits, errors, or fails to start.
/// </summary>
public sealed class ElectronProcessWatcher
{
	private readonly ILogger _logger;

	public Action? Exit { get; set; }
	public Action<Exception>? Error { get; set; }
	public Action<int>? NotFound { get; set; }

	public ElectronProcessWatcher(ILogger logger)
	{
		_logger = logger.ForContext(GetType());
	}

	public void Watch(int electronProcessId)
	{
		// An id of 0 only logs a warning and raises none of the callbacks.
		if (electronProcessId == 0)
		{
			_logger.Warning("Invalid Electron process id {ElectronProcessId}", electronProcessId);
			return;
		}

		var electronProcess = GetElectronProcessById(electronProcessId);
		if (electronProcess != null)
		{
			Task.Run(() =>
				{
					try
					{
						_logger.Information("Awaiting Electron Process ID {ProcessId} Exit", electronProcessId);
						electronProcess.WaitForExit();
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Error tracking Electron process {ElectronProcessId}", electronProcessId);
						Error?.Invoke(ex);
					}
				})
				.ContinueWith(_ =>
				{
					// The task's catch handles any wait failure, so this continuation still runs
					// and Exit fires after Error.
					Exit?.Invoke();
				});
		}
		else
		{
			_logger.Error("Electron process {ElectronProcessId} not found", electronProcessId);
			NotFound?.Invoke(electronProcessId);
		}
	}

	private Process? GetElectronProcessById(int processId)
	{
		try
		{
			// A missing id yields null here rather than an exception, and Watch turns that null
			// into NotFound.
			return Process.GetProcesses().FirstOrDefault(p => p.Id == processId);
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Error getting process {ProcessId}", processId);
			Error?.Invoke(ex);
		}

		return null;
	}
}
