using System;
using Serilog;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Failures count up while closed; after failureThreshold of them the breaker opens, and once
/// recoveryTimeout has passed since the last failure one trial is let through in the half-open
/// state.
/// </summary>
public sealed class CircuitBreaker(int failureThreshold, TimeSpan recoveryTimeout, ILogger logger)
{
	private readonly int _failureThreshold = failureThreshold;
	private readonly TimeSpan _recoveryTimeout = recoveryTimeout;
	private readonly ILogger _logger = logger.ForContext(typeof(CircuitBreaker));

	private int _failureCount;
	private DateTime _lastFailureTime;
	private volatile CircuitBreakerState _state = CircuitBreakerState.Closed;

	/// <summary>
	/// This can only ever be called by the scheduler loop, and therefore cannot be called
	/// twice, so we don't need locks in this method. 
	/// </summary>
	public bool CanExecute()
	{
		if (_state == CircuitBreakerState.Closed)
		{
			return true;
		}
		
		if (_state == CircuitBreakerState.Open)
		{
			// Check if enough time has passed to potentially retry
			if (DateTime.UtcNow - _lastFailureTime >= _recoveryTimeout)
			{
				_state = CircuitBreakerState.HalfOpen;
				_logger.Information("Circuit breaker transitioning to Half-Open");
				return true;
			}

			return false;
		}

		// Half-Open state - allow execution
		return true;
	}

	public void RecordSuccess()
	{
		if (_state == CircuitBreakerState.HalfOpen)
		{
			_state = CircuitBreakerState.Closed;
			_failureCount = 0;
			_logger.Information("Circuit breaker closed after successful recovery");
		}
	}

	public void RecordFailure()
	{
		// The count is only reset by a success in the half-open state, so failures spread over a
		// long closed period still add up toward the threshold.
		_failureCount++;
		_lastFailureTime = DateTime.UtcNow;

		// A single failure during the half-open trial reopens at once, whatever the count, and
		// restarts the recovery timeout.
		if (_state == CircuitBreakerState.HalfOpen)
		{
			_state = CircuitBreakerState.Open;
			_logger.Warning("Circuit breaker opened after failure in half-open state");
			return;
		}

		if (_failureCount >= _failureThreshold)
		{
			_state = CircuitBreakerState.Open;
			_logger.Warning("Circuit breaker opened after {FailureCount} failures", _failureCount);
		}
	}
}
