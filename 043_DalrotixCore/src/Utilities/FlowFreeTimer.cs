namespace Dalrotix.Core.Utilities;

/// <summary>
/// Timer helper that prevents execution context (AsyncLocal state) from flowing
/// into timer callbacks, which otherwise keeps logger scopes alive forever if
/// the timer is never disposed before a scope exits.
/// </summary>
internal static class FlowFreeTimer
{
	/// <summary>
	/// Suppresses flow only when not already suppressed, and restores it straight after creation so
	/// the caller's context is unchanged.
	/// </summary>
	public static Timer Start(TimerCallback callback, TimeSpan dueTime, TimeSpan period)
	{
		var flow = ExecutionContext.IsFlowSuppressed() ? default : ExecutionContext.SuppressFlow();
		try
		{
			return new Timer(callback, state: null, dueTime, period);
		}
		finally
		{
			// Disposing the default AsyncFlowControl does nothing when flow was already
			// suppressed.
			flow.Dispose();
		}
	}
}
