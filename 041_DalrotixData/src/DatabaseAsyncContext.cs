/*
 * Abstract base for asynchronous database contexts. Subclasses supply command execution, query
 * execution with cancellation, and a Pagination string. They can time their work with
 * GetElapsedTime, which turns a Stopwatch timestamp into a TimeSpan.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Data;


public abstract class DatabaseAsyncContext : IDatabaseAsyncContext
{
	/// <summary>
	/// Converts Stopwatch ticks to TimeSpan ticks of 100 ns. For example, a 10 MHz Stopwatch gives
	/// a factor of exactly 1.0.
	/// </summary>
	private static readonly double TimeStampToTicks = TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency;

	public abstract Task<TResult> ExecuteAsync<TResult>(IAsyncCommand<TResult> command, CancellationToken cancellationToken = default);

	public abstract Task<TResult> QueryAsync<TResult>(IAsyncQuery<TResult> query, CancellationToken cancellationToken = default);

	public abstract string Pagination(int rows, int offset);

	/// <summary>
	/// The start value must come from Stopwatch.GetTimestamp, or the delta is meaningless.
	/// </summary>
	protected static TimeSpan GetElapsedTime(long startTimestamp)
	{
		long timestampDelta = Stopwatch.GetTimestamp() - startTimestamp;
		return new TimeSpan((long)(TimeStampToTicks * timestampDelta));
	}
}
