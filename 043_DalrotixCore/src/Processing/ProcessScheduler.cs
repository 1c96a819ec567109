/*
 * Holds a crawl's progress counters and run flags; Finished and Cancel only set their flags, and
 * TotalUrls comes from the constructor argument.
 */
using Dalrotix.Core.Crawler.Frontier;

namespace Dalrotix.Core.Processing;

public class ProcessScheduler : IProcessScheduler
{
	public int TotalUrls { get; set; }

	public int UrlsRemaining { get; set; }

	public int TotalUrlsCrawled { get; init; }

	public bool IsRunning { get; set; }

	public bool IsCancelled { get; set; }

	public bool IsFinished { get; set; }

	public ProcessScheduler(int total)
	{
		TotalUrls = total;
	}

	public void Finished()
	{
		IsFinished = true;
	}

	public void Cancel()
	{
		IsCancelled = true;
	}
	
	public static void IncrementProcessed()
	{		
		return;
	}
}
