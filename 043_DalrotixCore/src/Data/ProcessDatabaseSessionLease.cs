using System;
using Serilog;

namespace Dalrotix.Core.Data;

/// <summary>
/// Scoped lease for a cached <see cref="ProcessDatabaseSession"/>.
/// Disposes by decrementing cache ref-count.
/// </summary>
public sealed class ProcessDatabaseSessionLease : IDisposable
{
	private readonly string _normalizedPath;
	private readonly ILogger _logger;
	/// <summary>
	/// Not synchronised: two threads disposing one lease at the same moment can both call Release.
	/// </summary>
	private bool _released;

	internal ProcessDatabaseSessionLease(ProcessDatabaseSession session, string normalizedPath, ILogger logger)
	{
		Session = session;
		_normalizedPath = normalizedPath;
		// The logger is tagged with this type, so release messages show they came from a lease.
		_logger = logger.ForContext(GetType());
	}

	/// <summary>
	/// Gets the leased session instance.
	/// </summary>
	public ProcessDatabaseSession Session { get; }

	/// <summary>
	/// Releases the leased session by decrementing refcount exactly once.
	/// </summary>
	public void Dispose()
	{
		// Repeat disposal is a no-op, so one lease decrements the ref-count only once.
		if (_released)
		{
			return;
		}

		_released = true;
		ProcessDatabaseSessionCache.Release(_normalizedPath, _logger);
	}
}
