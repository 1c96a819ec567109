/*
 * Holds one process's progress; each property reads or writes its backing field under _sync, and
 * Completion is clamped on read. UpdateCompletion sets the progress fields together and derives
 * the percentage.
 */
namespace Dalrotix.Core.Processing;

/// <summary>
/// Thread-safe representation of a particular process's statistics.
/// </summary>
public class ProcessStatistics
{
	private readonly System.Threading.Lock _sync = new();
	
	public long Id { get; set; }

	public string? Name { get; set; }

	public string? Description { get; set; }

	public bool IsComplete
	{
		get
		{
			using (_sync.EnterScope())
				return _isComplete;
		}
		set
		{
			using (_sync.EnterScope())
				_isComplete = value;
		}
	}

	public int Total
	{
		get
		{
			using (_sync.EnterScope())
				return _total;
		}
		set
		{
			using (_sync.EnterScope())
				_total = value;
		}
	}

	public int Processed
	{
		get
		{
			using (_sync.EnterScope())
				return _processed;
		}
		set
		{
			using (_sync.EnterScope())
				_processed = value;
		}
	}

	public int Completion
	{
		// A stored 150 reads as 100 and a stored -5 reads as 0.
		get
		{
			using (_sync.EnterScope())
				return Math.Clamp(_completion, 0, 100);
		}
		set
		{
			using (_sync.EnterScope())
				_completion = value;
		}
	}

	public bool IsStarted
	{
		get
		{
			using (_sync.EnterScope())
				return _isStarted;
		}
		set
		{
			using (_sync.EnterScope())
				_isStarted = value;
		}
	}

	private int _total;
	private int _completion;
	private int _processed;
	private bool _isComplete;
	private bool _isStarted;

	/// <summary>
	/// When total is zero or negative, the percentage and IsComplete keep their earlier values
	/// while total, processed and the started flag still change.
	/// </summary>
	public void UpdateCompletion(int total, int processed, object? processState)
	{
		_isStarted = true;
		_total = total;
		_processed = processed;
		
		// Work out the completion
		if (total > 0)
		{
			// Decimal division keeps the fraction before truncation: 2 of 3 gives 66 where int
			// division would give 0, and processed above total gives over 100 and marks it
			// complete.
			_completion = (int)((decimal) processed / total * 100);
			_isComplete = _completion >= 100;
		}
	}
}
