namespace Dalrotix.Desktop.Diagnostic;

/// <summary>
/// Tracks process state information to help diagnose suspended or zombie processes.
/// </summary>
public sealed class ProcessStateInfo
{
	public int ProcessId { get; set; }
	public bool IsCurrentProcess { get; set; }
	public bool HasExited { get; set; }
	public int ThreadCount { get; set; }
	public int HandleCount { get; set; }
	/// <summary>
	/// Starts true, so a process whose health was never checked is not reported as unresponsive.
	/// </summary>
	public bool IsResponding { get; set; } = true;
	public double WorkingSetMB { get; set; }
	public bool PossiblyShuttingDown { get; set; }
}
