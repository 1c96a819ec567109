using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;

namespace Dalrotix.Desktop.Diagnostic;

/// <summary>
/// Platform-aware utilities to ensure only one legitimate Dalrotix.Desktop instance is active.
/// Implements single-instance detection and graceful shutdown mechanisms.
/// </summary>
public static class SingleInstanceGuard
{
	/// <summary>
	/// Returns true when <c>/tmp/dalrotix.desktop.single-{user}-{pid}.heartbeat</c> exists and its
	/// last-write timestamp is within <paramref name="maxAge"/> of now.
	/// </summary>
	public static bool IsProcessHeartbeatActive(int processId, TimeSpan maxAge)
	{
		var user = Environment.GetEnvironmentVariable("USER") ?? "default";
		// The file's last-write time is what gets checked; its contents, an ISO timestamp, are
		// never read here.
		var heartbeatFile = Path.Combine("/tmp", $"dalrotix.desktop.single-{user}-{processId}.heartbeat");

		try
		{
			if (!File.Exists(heartbeatFile))
				return false;

			var lastWrite = File.GetLastWriteTimeUtc(heartbeatFile);
			// A write within maxAge counts as alive; with a 10 s window and 2 s refreshes, about
			// four refreshes can be missed before the process is flagged.
			return (DateTime.UtcNow - lastWrite) < maxAge;
		}
		catch
		{
			return false;
		}
	}
	/// <summary>
	/// Enhanced process diagnostics to identify zombie processes and other duplicate instances.
	/// </summary>
	public static void LogDalrotixProcessDiagnostics(Action<string> logger)
	{
		try
		{
			// Diagnostics are logged only when more than one instance is found; a count of -1 from
			// a failed probe also returns here.
			if (GetDalrotixProcessCount() <= 1)
				return;

			var currentProcessId = Environment.ProcessId;
			var processes = Process.GetProcessesByName("Dalrotix.Desktop");

			logger("=== Dalrotix.Desktop Process Diagnostics (Enhanced) ===");
			logger($"Found {processes.Length} instance(s) of Dalrotix.Desktop");
			logger($"Current Process ID: {currentProcessId}");
			logger($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			logger("");

			foreach (var proc in processes)
			{
				try
				{
					var isCurrentProcess = proc.Id == currentProcessId;
					var processState = GetProcessState(proc);

					if (processState.HasExited)
					{
						logger($"Process ID: {proc.Id} - Already exited");
						logger("");
						continue;
					}

					var startTime = proc.StartTime;
					var runningDuration = DateTime.Now - startTime;

					// Calculate CPU usage
					proc.Refresh();
					var cpuTime = proc.TotalProcessorTime;
					// Average CPU over the whole lifetime, spread across all cores. Example: 30 s
					// of CPU in 600 s on 4 cores gives 30000/600000*100/4 = 1.25%.
					var cpuPercent = (cpuTime.TotalMilliseconds / runningDuration.TotalMilliseconds * 100) / Environment.ProcessorCount;

					var memoryMB = proc.WorkingSet64 / (1024.0 * 1024.0);
					var privateMemoryMB = proc.PrivateMemorySize64 / (1024.0 * 1024.0);
					var hasHeartbeat = IsProcessHeartbeatActive(proc.Id, TimeSpan.FromSeconds(10));

					var status = isCurrentProcess ? " *** CURRENT PROCESS ***" : "";
					var flags = new List<string>();
					if (!hasHeartbeat && !isCurrentProcess)
						flags.Add("NO HEARTBEAT");
					if (processState.PossiblyShuttingDown)
						flags.Add("POSSIBLY SHUTTING DOWN");
					if (!processState.IsResponding)
						flags.Add("NOT RESPONDING");
					// The 60 s minimum keeps a freshly started process, which has built up little
					// CPU time, from being flagged.
					if (cpuPercent < 5 && runningDuration.TotalSeconds > 60)
						flags.Add("LOW CPU - POSSIBLE ZOMBIE");

					var flagsStr = flags.Count > 0 ? $" [{string.Join(", ", flags)}]" : "";

					logger($"Process ID: {proc.Id}{status}{flagsStr}");
					logger($"  Start Time:       {startTime:yyyy-MM-dd HH:mm:ss}");
					logger($"  Running Duration: {(int)runningDuration.TotalHours}h {runningDuration.Minutes}m {runningDuration.Seconds}s");
					logger($"  CPU Time:         {cpuTime.TotalSeconds:F2}s");
					logger($"  CPU % (avg):      {cpuPercent:F1}%");
					logger($"  Working Set:      {memoryMB:F1} MB");
					logger($"  Private Memory:   {privateMemoryMB:F1} MB");
					logger($"  Threads:          {processState.ThreadCount}");
					logger($"  Handles:          {processState.HandleCount}");
					logger($"  Heartbeat Active: {(hasHeartbeat ? "Yes" : "No")}");

					if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					{
						logger($"  Responding:       {(processState.IsResponding ? "Yes" : "No")}");
					}

					logger("");
				}
				catch (Exception innerEx)
				{
					logger($"Process ID: {proc.Id} - Error reading details: {innerEx.Message}");
					logger("");
				}
				finally
				{
					proc.Dispose();
				}
			}

			logger("=== End Diagnostics ===");
		}
		catch (Exception ex)
		{
			logger($"Error during diagnostics: {ex.Message}");
		}
	}


	/// <summary>
	/// Lightweight cross-platform check for existing Dalrotix.Desktop processes.
	/// Returns -1 when the probe fails, allowing callers to continue optimistically.
	/// </summary>
	public static int GetDalrotixProcessCount()
	{
		try
		{
			var procs = Process.GetProcessesByName("Dalrotix.Desktop");
			// The count is read before the handles are disposed, since disposing them does not
			// change the array length.
			var c = procs.Length;
			foreach (var p in procs) p.Dispose();
			return c;
		}
		catch
		{
			return -1;
		}
	}

	/// <summary>
	/// Gets detailed process state to help diagnose issues.
	/// </summary>
	public static ProcessStateInfo GetProcessState(Process process)
	{
		var state = new ProcessStateInfo
		{
			ProcessId = process.Id,
			IsCurrentProcess = process.Id == Environment.ProcessId
		};

		try
		{
			process.Refresh();
			state.HasExited = process.HasExited;

			if (!state.HasExited)
			{
				state.ThreadCount = process.Threads.Count;
				state.HandleCount = process.HandleCount;
				state.WorkingSetMB = process.WorkingSet64 / (1024.0 * 1024.0);

				// Very few threads suggests the process is winding down
				state.PossiblyShuttingDown = state.ThreadCount < 5;

				// Additional health check
				state.IsResponding = IsProcessHealthy(process);

				// On Windows, Responding replaces the health result worked out just above.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
					state.IsResponding = process.Responding;
					state.PossiblyShuttingDown = state.PossiblyShuttingDown || !state.IsResponding;
				}
			}
		}
		catch (InvalidOperationException)
		{
			// Refresh or HasExited throws InvalidOperationException when the process is gone, so
			// it is recorded as exited.
			state.HasExited = true;
		}
		catch
		{
			// Process might be in weird state
			state.HasExited = true;
		}

		return state;
	}

	/// <summary>
	/// Checks if a process is healthy by verifying basic OS health indicators.
	/// This is simpler and faster than communication-based checks.
	/// </summary>
	public static bool IsProcessHealthy(Process process)
	{
		try
		{
			process.Refresh();

			if (process.HasExited)
				return false;

			var threadCount = process.Threads.Count;
			var handleCount = process.HandleCount;

			// Healthy processes should have reasonable thread and handle counts
			var tooFewThreads = threadCount < 3;
			var tooFewHandles = handleCount < 10;

			// Zombie process: no threads or handles
			if (tooFewThreads && tooFewHandles)
				return false;

			// On Windows, check if the process is responding to window messages
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				try
				{
					// Processes without a main window skip the Responding check, since it applies
					// to window message handling.
					if (process.MainWindowHandle != IntPtr.Zero)
					{
						if (!process.Responding)
							return false;
					}
				}
				catch
				{
					// Ignore if we can't check responding status
				}
			}

			return true;
		}
		catch
		{
			// If we can't check, assume unhealthy for terminated/inaccessible processes
			return false;
		}
	}

	/// <summary>
	/// Checks whether a process appears to be responsive.
	/// </summary>
	public static bool IsProcessResponsive(Process process)
	{
		try
		{
			process.Refresh();

			if (process.HasExited)
				return false;

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Windows: check if process is responding to messages
				// Processes with no window handle fall through to the thread check
				if (process.MainWindowHandle != IntPtr.Zero)
				{
					return process.Responding;
				}
			}
			else
			{
				try
				{
					return process.Responding;
				}
				catch
				{
					// Fall through to the thread check
				}
			}

			// Basic check: process hasn't exited and can enumerate threads
			return process.Threads.Count > 3;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Attempts to bind a Unix domain socket as a single-instance marker on macOS/Linux.
	/// Returns an IDisposable handle on success; returns null if another process already holds the socket.
	/// </summary>
	private static IDisposable? TryAcquireUnixDomainSocket(string socketPath, ILogger? logger = null)
	{
		var logger_ = logger?.ForContext(typeof(SingleInstanceGuard));

		// The parent folder must exist before Bind, because binding creates the socket file there.
		Directory.CreateDirectory(Path.GetDirectoryName(socketPath)!);
		if (logger_?.IsEnabled(LogEventLevel.Debug) == true)
		{
			logger_.Debug("Attempting to bind single-instance socket {SocketPath} (exists {SocketFileExists})",
				socketPath, File.Exists(socketPath));
		}

		const int maxAttempts = 3;

		for (int attempt = 0; attempt < maxAttempts; attempt++)
		{
			if (attempt > 0)
			{
				if (logger_ != null)
				{
					logger_.Debug("Retrying single-instance socket bind, attempt {Attempt} of {MaxAttempts}",
						attempt, maxAttempts);
				}

				// Linear backoff between attempts: 50 ms, then 100 ms.
				Thread.Sleep(50 * attempt);
			}

			Socket? socket = null;
			try
			{
				socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
				var endPoint = new UnixDomainSocketEndPoint(socketPath);
				socket.Bind(endPoint);
				// The listener is what makes IsSocketPathActive in another process see a
				// successful connect.
				socket.Listen(1);

				logger_?.Debug("Bound single-instance socket {SocketPath}", socketPath);
				return new UnixSocketLockHandle(socket, socketPath);
			}
			catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
			{
				logger_?.Debug(
					"Single-instance socket {SocketPath} is already in use ({SocketErrorCode}, native {NativeErrorCode})",
					socketPath, ex.SocketErrorCode, ex.NativeErrorCode);
				socket?.Dispose();
				socket = null;

				// Socket is already in use - check if another Dalrotix.Desktop instance actually holds it.
				var socketActive = IsSocketPathActive(socketPath, logger);
				logger_?.Debug("Single-instance socket {SocketPath} active check returned {SocketActive}",
					socketPath, socketActive);
				if (socketActive)
				{
					logger_?.Debug("Another instance already holds single-instance socket {SocketPath}", socketPath);
					return null;
				}

				// Socket file exists but no listener - stale socket from previous instance
				// Try to delete and retry
				logger_?.Debug("Single-instance socket {SocketPath} appears stale; deleting it", socketPath);
				try
				{
					// When the file is already gone, this falls to the continue below and retries
					// the bind without deleting anything.
					if (File.Exists(socketPath))
					{
						File.Delete(socketPath);
						logger_?.Debug("Deleted stale single-instance socket {SocketPath}", socketPath);
						continue;
					}
				}
				catch (Exception deleteEx)
				{
					logger_?.Warning(deleteEx, "Could not delete stale single-instance socket {SocketPath}", socketPath);
					// Re-check before giving up: another process could have taken it over
					// between our IsSocketPathActive check and the delete attempt (race window).
					if (IsSocketPathActive(socketPath, logger))
					{
						return null;
					}

					continue;
				}
				continue;
			}
			catch (Exception ex)
			{
				logger_?.Error(ex, "Unexpected error binding single-instance socket {SocketPath}", socketPath);
				socket?.Dispose();
				// Any other bind failure is treated as "another instance is running", not as
				// permission to start.
				return null;
			}
		}

		logger_?.Warning("Could not acquire single-instance socket {SocketPath} after {MaxAttempts} attempts; assuming another instance is running", socketPath, maxAttempts);
		return null;
	}

	/// <summary>
	/// Checks whether a socket/lock path belongs to an active Dalrotix.Desktop process.
	/// Returns false for stale sockets (process dead but socket file remains).
	/// </summary>
	private static bool IsSocketPathActive(string socketPath, ILogger? logger = null)
	{
		var logger_ = logger?.ForContext(typeof(SingleInstanceGuard));
		logger_?.Debug("Checking whether single-instance socket {SocketPath} is active", socketPath);
		// With no socket file there can be no listener, so the path is treated as inactive without
		// connecting.
		if (!File.Exists(socketPath))
		{
			logger_?.Debug("Single-instance socket {SocketPath} does not exist; treating it as inactive", socketPath);
			return false;
		}

		const int maxAttempts = 2;

		for (int attempt = 0; attempt < maxAttempts; attempt++)
		{
			if (attempt > 0)
			{
				logger_?.Debug("Re-probing single-instance socket {SocketPath}, attempt {Attempt}", socketPath, attempt + 1);
				Thread.Sleep(50);
			}

			Socket? probeSocket = null;
			try
			{
				probeSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
				probeSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 500);
				probeSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
				var endPoint = new UnixDomainSocketEndPoint(socketPath);

				// Bound the connect attempt with a 500 ms watchdog so a hung listener
				// cannot block the probe indefinitely.
				var connectOutcome = false;
				var connectRefused = false;
				// Connect runs on a task so that the 500 ms Wait below limits how long it can
				// block.
				var task = Task.Run(() =>
				{
					try
					{
						probeSocket.Connect(endPoint);
						return (connected: true, refused: false);
					}
					catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
					{
						return (connected: false, refused: true);
					}
					catch
					{
						return (connected: false, refused: false);
					}
				});

				// On timeout the task may still be running against probeSocket, which is disposed
				// just after.
				if (task.Wait(500) && task.IsCompletedSuccessfully)
				{
					(connectOutcome, connectRefused) = task.Result;
					if (connectOutcome)
					{
						// Successfully connected - another Dalrotix.Desktop instance holds this socket.
						logger_?.Debug("Connected to single-instance socket {SocketPath}; an instance is active", socketPath);
						probeSocket.Dispose();
						return true;
					}

					if (connectRefused)
					{
						// Connection refused - listener closed but socket file exists (stale).
						logger_?.Debug("Connection to single-instance socket {SocketPath} refused; it is stale", socketPath);
						probeSocket.Dispose();
						// A refused connection is probed once more after 50 ms before the socket
						// is declared stale.
						continue;
					}
				}
				else
				{
					logger_?.Debug("Connect to single-instance socket {SocketPath} timed out or did not complete", socketPath);
					// A connect that stalls means a listener exists but has not answered, so the
					// socket is treated as held.
					probeSocket.Dispose();
					return true;
				}

				probeSocket.Dispose();
			}
			catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
			{
				// Connection refused - listener closed but socket file exists (stale).
				logger_?.Debug("Connection to single-instance socket {SocketPath} refused; it is stale", socketPath);
				probeSocket?.Dispose();
				continue;
			}
			catch (Exception ex)
			{
				// Unknown probe errors count as active, so this instance backs off and does not
				// delete the socket.
				logger_?.Warning(ex, "Probing single-instance socket {SocketPath} failed; assuming an instance is active", socketPath);
				probeSocket?.Dispose();
				return true;
			}
		}

		logger_?.Debug("No active listener on single-instance socket {SocketPath} after repeated probes", socketPath);
		return false;
	}



	/// <summary>
	/// Gets the platform-appropriate socket path for Unix-based systems.
	/// </summary>
	private static string GetSocketPath(string name)
	{
		return Path.Combine("/tmp", $"{name}.sock");
	}

	/// <summary>
	/// Attempts to claim the current user's single-instance lock.
	/// Returns IDisposable if this is the first instance, or null if another instance holds the lock.
	/// </summary>
	public static IDisposable? InitializeSingleInstanceGuard(
		bool forceCleanup = false,
		ILogger? logger = null)
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			// The Global\ prefix puts the mutex in the machine-wide namespace rather than the
			// session one.
			var mutexName = @"Global\Dalrotix.Desktop.SingleInstance.Mutex";

			if (forceCleanup)
			{
				CleanupUnhealthyInstances();
			}

			// When createdNew is false the mutex already exists elsewhere, so this handle is
			// released and null means "another instance".
			var mutex = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
			if (!createdNew)
			{
				mutex.Dispose();
				return null;
			}

			return mutex;
		}
		else
		{
			if (forceCleanup)
			{
				CleanupUnhealthyInstances();
			}

			var socketPath = GetSocketPath("dalrotix.desktop.single");
			return TryAcquireUnixDomainSocket(socketPath, logger);
		}
	}


	/// <summary>
	/// Attempts to clean up only truly unhealthy Dalrotix.Desktop processes.
	/// Returns the number of processes terminated.
	/// </summary>
	public static int CleanupUnhealthyInstances()
	{
		var terminatedCount = 0;
		var currentProcessId = Environment.ProcessId;

		try
		{
			var processes = Process.GetProcessesByName("Dalrotix.Desktop");
			foreach (var process in processes)
			{
				// The current process is skipped so cleanup never terminates itself.
				if (process.Id == currentProcessId)
				{
					process.Dispose();
					continue;
				}

				try
				{
					if (ShouldTerminateProcess(process))
					{
						if (TryGracefulShutdown(process, TimeSpan.FromSeconds(3)))
						{
							terminatedCount++;
						}
						else
						{
							// Force kill as last resort
							try
							{
								process.Kill();
								// Waits at most 2 s after Kill; the count is increased even when
								// the process has not exited by then.
								process.WaitForExit(2000);
								terminatedCount++;
							}
							catch
							{
								// Process might have terminated
							}
						}
					}
				}
				catch
				{
					// Process might have terminated already
				}
				finally
				{
					process.Dispose();
				}
			}
		}
		catch
		{
			// Ignore enumeration errors
		}

		return terminatedCount;
	}

	/// <summary>
	/// Determines if a process should be terminated (unhealthy but not current).
	/// </summary>
	private static bool ShouldTerminateProcess(Process process)
	{
		try
		{
			process.Refresh();
			if (process.HasExited)
				return false;

			var startTime = process.StartTime;
			var age = DateTime.Now - startTime;

			// Processes younger than 5 s are left alone, since they may still be starting up.
			if (age.TotalSeconds < 5)
				return false;

			if (!IsProcessHealthy(process))
				return true;

			// Additional check on Unix, where the lock handle writes a heartbeat: process running for >10s should have an active heartbeat
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && age.TotalSeconds > 10 && !IsProcessHeartbeatActive(process.Id, TimeSpan.FromSeconds(10)))
				return true;

			if (age.TotalMinutes > 1)
			{
				var totalCpuMs = process.TotalProcessorTime.TotalMilliseconds;
				// Same lifetime-average formula as the diagnostics, but with a 2% threshold that
				// only applies after one minute.
				var cpuPercent = totalCpuMs / age.TotalMilliseconds * 100 / Environment.ProcessorCount;
				if (cpuPercent < 2 && !IsProcessResponsive(process))
					return true;
			}

			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Attempts graceful shutdown of a process within specified timeout.
	/// </summary>
	private static bool TryGracefulShutdown(Process process, TimeSpan timeout)
	{
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Windows processes without a main window get no graceful attempt and return
				// false, which leads to Kill.
				if (process.MainWindowHandle != IntPtr.Zero)
				{
					process.CloseMainWindow();
					return process.WaitForExit((int)timeout.TotalMilliseconds);
				}
			}
			else
			{
				// On Unix, send SIGTERM and wait for the process to exit
				try
				{
					var processInfo = new ProcessStartInfo
					{
						FileName = "kill",
						Arguments = $"-TERM {process.Id}",
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						UseShellExecute = false,
						CreateNoWindow = true
					};

					using var killProcess = new Process { StartInfo = processInfo };
					killProcess.Start();
					// This waits for the kill command itself to finish, not for the target
					// process; the target is waited on below.
					killProcess.WaitForExit(1000);

					return process.WaitForExit((int)timeout.TotalMilliseconds);
				}
				catch
				{
					// Fallback: just wait for natural termination
					return process.WaitForExit((int)timeout.TotalMilliseconds);
				}
			}

			return false;
		}
		catch
		{
			return false;
		}
	}
}

/// <summary>
/// Internal handle for Unix domain socket lock that cleans up on disposal.
/// </summary>
internal sealed class UnixSocketLockHandle : IDisposable
{
	private Socket? _socket;
	private readonly string _path;
	private readonly ProcessHeartbeat? _heartbeat;

	public UnixSocketLockHandle(Socket socket, string path)
	{
		_socket = socket;
		_path = path;
		// The heartbeat name matches the prefix that IsProcessHeartbeatActive looks for.
		_heartbeat = new ProcessHeartbeat("dalrotix.desktop.single");
	}

	public void Dispose()
	{
		// The heartbeat is stopped first, then the socket is closed, and only then is the socket
		// file deleted, so a new instance can bind the path.
		_heartbeat?.Dispose();

		try
		{
			_socket?.Close();
		}
		catch
		{
			// Ignore errors during cleanup
		}
		finally
		{
			_socket?.Dispose();
			_socket = null;

			try
			{
				if (File.Exists(_path))
				{
					File.Delete(_path);
				}
			}
			catch
			{
				// Ignore deletion errors
			}
		}
	}
}
