/*
 * Synchronous base for contexts running Dapper commands and queries, whose result type is fixed by
 * the command or query itself. GetElapsedTime works the same way as the asynchronous base's
 * helper.
 */
using System;
using System.Diagnostics;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Data;


public abstract class IDapperDatabaseDatabaseContext : IDapperDatabaseContext
{
	private static readonly double TimeStampToTicks = TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency;

	public abstract TResult Execute<TResult>(IDapperCommand<TResult> command);

	public abstract TResult Query<TResult>(IDapperQuery<TResult> query);

	protected static TimeSpan GetElapsedTime(long startTimestamp)
	{
		long timestampDelta = Stopwatch.GetTimestamp() - startTimestamp;
		// The cast to long drops fractional TimeSpan ticks.
		return new TimeSpan((long)(TimeStampToTicks * timestampDelta));
	}
}
