namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Minimal cancellation observation for in-process writers. A deadline
/// cancels through its tracked linked source, not through this flag.
/// </summary>
public interface IPageSchedulerShutdownState
{
	/// <summary>True once the coordinator has accepted the stop-accepting boundary.</summary>
	bool HasStoppedAcceptingPages { get; }
}
