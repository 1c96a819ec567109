using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Data;

/// <summary>
/// Provides a process-wide shared cache for <see cref="ProcessDatabaseSession"/> instances,
/// ensuring only one session (and one write lock) exists per database file path.
/// </summary>
/// <remarks>
/// <para>
/// Multiple consumer processes (web app, renderer, API server) run with MaxConcurrency=1,
/// and if each created its own ProcessDatabaseSession for the same audit.db file, multiple
/// SqliteConnection objects would contend on the same file with separate write locks,
/// causing SQLITE_BUSY (error code 5).
/// </para>
/// <para>
/// This cache uses <see cref="ConcurrentDictionary{TKey,TValue}"/> with
/// <see cref="StringComparer.OrdinalIgnoreCase"/> to deduplicate sessions per Windows path.
/// Lifecycle: sessions stay cached while in use; sessions with no refs that have been idle
/// are removed by a periodic cleanup (ref-counted for observability).
/// </para>
/// </remarks>
public static class ProcessDatabaseSessionCache
{
	/// <summary>
	/// Sessions with no refs are disposed once LastAccessed is older than this, so a released
	/// session can stay open for up to about six minutes with a 60-second sweep.
	/// </summary>
	private const int IdleTimeoutMinutes = 5;
	/// <summary>
	/// Sweep period for CleanupTimer, used as both the first delay and the repeat interval.
	/// </summary>
	private const int CleanupIntervalSeconds = 60;

	/// <summary>
	/// Wraps a cached <see cref="ProcessDatabaseSession"/> with an explicit operation lock
	/// and ref-count for cleanup/observability. The Lock is held while the session is disposed.
	/// </summary>
	private sealed class CachedSession
	{
		/// <summary>
		/// Changed only through Interlocked, so concurrent Acquire and Release calls do not lose
		/// counts.
		/// </summary>
		private int _refCount;

		public ProcessDatabaseSession Session { get; }
		public DateTime LastAccessed { get; private set; }
		public int RefCount => _refCount;

		/// <summary>
		/// Explicit lock object held while this cached session is disposed.
		/// </summary>
		public Lock OperationLock { get; } = new();

		/// <summary>
		/// Starts at zero refs; Acquire raises the count right after GetOrAdd.
		/// </summary>
		public CachedSession(ProcessDatabaseSession session)
		{
			Session = session;
			LastAccessed = DateTime.UtcNow;
			_refCount = 0;
		}

		public void IncrementRefCount()
		{
			Interlocked.Increment(ref _refCount);
			// Only acquiring refreshes the idle clock, so a session held for a long time can still
			// look idle the moment it is released.
			LastAccessed = DateTime.UtcNow;
		}

		public void DecrementRefCount()
		{
			// No floor at zero: a Release with no matching Acquire makes the count negative, and a
			// negative count passes the cleanup pre-check.
			Interlocked.Decrement(ref _refCount);
		}

		internal void SetLastAccessedForTest(DateTime when) => LastAccessed = when;
	}

	/// <summary>
	/// Keys are full paths compared ignoring case, so "C:\A\audit.db" and "c:\a\AUDIT.DB" share one
	/// session.
	/// </summary>
	private static readonly ConcurrentDictionary<string, CachedSession> Sessions = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Acquires (or creates) a cached <see cref="ProcessDatabaseSession"/> for the given database file.
	/// Increments the ref-count for observability; does not manage connection lifetime.
	/// </summary>
	public static ProcessDatabaseSession Acquire(string databasePath, ILogger logger)
	{
		// Normalising here is what lets relative and absolute spellings of one file map to a
		// single cache entry.
		var path = Path.GetFullPath(databasePath);

		while (true)
		{
			// GetOrAdd can run the factory on more than one thread for the same key; only one
			// CachedSession is stored, and any other ProcessDatabaseSession it built is dropped
			// without being disposed here.
			var cached = Sessions.GetOrAdd(path, (key, log) =>
			{
				log.Debug("Creating new cached session for {Path}", key);
				return new CachedSession(new ProcessDatabaseSession(key, log));
			}, logger);

			// Raised under the operation lock and only while the entry is still cached, so cleanup
			// cannot remove and dispose it between the lookup and this line.
			using (cached.OperationLock.EnterScope())
			{
				if (Sessions.TryGetValue(path, out var current) && ReferenceEquals(current, cached))
				{
					cached.IncrementRefCount();
					return cached.Session;
				}
			}
		}
	}

	/// <summary>
	/// Acquires a cached session using the <c>DatabasePath</c> property from a
	/// <see cref="WebsiteAuditCrawl"/> entity. This avoids manual extraction of
	/// the database path at each call site and ensures all callers use the same
	/// path resolution and validation logic.
	/// </summary>
	/// <param name="websiteAuditCrawl">The website audit crawl entity containing the database path.</param>
	/// <param name="logger">Logger instance.</param>
	/// <returns>The shared <see cref="ProcessDatabaseSession"/> instance for the database path.</returns>
	/// <exception cref="InvalidOperationException">
	/// Thrown when the crawl entity has no valid <c>DatabasePath</c>.
	/// </exception>
	public static ProcessDatabaseSession Acquire(WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
	{
		if (string.IsNullOrEmpty(websiteAuditCrawl.DatabasePath))
		{
			logger.Error(
				"Database file is null or empty for {WebsiteAuditCrawlId}",
				websiteAuditCrawl.Id);
			throw new InvalidOperationException(
				$"Cannot acquire database session: DatabasePath is null or empty. " +
				$"CrawlId={websiteAuditCrawl.Id}");
		}

		// An archived crawl is only logged; the session is still opened on the local path.
		if (websiteAuditCrawl.ArchiveState == Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.ArchivedAndOnlineOnly)
		{
			logger.Warning("Website audit is archived {FilePath}", websiteAuditCrawl.DatabasePath);
		}

		return Acquire(websiteAuditCrawl.DatabasePath, logger);
	}

	/// <summary>
	/// Acquires a cached <see cref="ProcessDatabaseSession"/> and returns a disposable lease.
	/// Caller must dispose lease to decrement ref-count.
	/// </summary>
	public static ProcessDatabaseSessionLease AcquireScoped(string databasePath, ILogger logger)
	{
		var session = Acquire(databasePath, logger);
		// Normalised the same way Acquire does, so the later Release hits the same key.
		var normalizedPath = Path.GetFullPath(databasePath);
		return new ProcessDatabaseSessionLease(session, normalizedPath, logger);
	}

	/// <summary>
	/// Acquires a cached session using <see cref="WebsiteAuditCrawl.DatabasePath"/> and returns a disposable lease.
	/// Caller must dispose lease to decrement ref-count.
	/// </summary>
	public static ProcessDatabaseSessionLease AcquireScoped(WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
	{
		var session = Acquire(websiteAuditCrawl, logger);
		// Null or empty DatabasePath never gets here, because Acquire above throws first.
		var normalizedPath = Path.GetFullPath(websiteAuditCrawl.DatabasePath);
		return new ProcessDatabaseSessionLease(session, normalizedPath, logger);
	}

	/// <summary>
	/// Releases a reference to the cached session for the given database path.
	/// Decrements ref-count for observability; does not dispose the session.
	/// </summary>
	/// <remarks>
	/// The session remains cached until it is evicted or removed by the idle cleanup.
	/// This prevents SQLITE_BUSY errors from repeated acquire/release cycles while keeping
	/// the write lock stable across consumers.
	/// </remarks>
	public static void Release(string databasePath, ILogger logger)
	{
		var path = Path.GetFullPath(databasePath);
		// Read once so the counts in the two debug messages are only computed when they will be
		// written.
		var debugEnabled = logger.IsEnabled(Serilog.Events.LogEventLevel.Debug);
		if (Sessions.TryGetValue(path, out var cached))
		{
			if (debugEnabled)
			logger.Debug("Releasing cached session for {Path}, refCount before={RefCount}",
				path, cached.RefCount);
			// The session stays cached and open; cleanup or eviction alone closes it.
			cached.DecrementRefCount();
			if (debugEnabled)
				logger.Debug("Released cached session for {Path}, refCount after={RefCount}",
					path, cached.RefCount);
		}
		else
		{
			if (debugEnabled)
				logger.Debug("No cached session found for {Path}, nothing to release", path);
		}
	}

	/// <summary>
	/// Background timer that periodically checks for expired sessions (no refs, idle > timeout).
	/// Stopped when <see cref="DisposeAll"/> is called.
	/// </summary>
	private static readonly Timer CleanupTimer =
		FlowFreeTimer.Start(CleanupExpiredSessions,
			TimeSpan.FromSeconds(CleanupIntervalSeconds),
			TimeSpan.FromSeconds(CleanupIntervalSeconds));

	/// <summary>
	/// Removes and disposes sessions that have zero refs and have been idle
	/// longer than <see cref="IdleTimeoutMinutes"/> minutes.
	/// Called periodically by the background timer.
	/// </summary>
	private static void CleanupExpiredSessions(object? state)
	{
		// Entries with LastAccessed at or after this instant are still considered fresh.
		var cutoff = DateTime.UtcNow.AddMinutes(-IdleTimeoutMinutes);

		foreach (var kvp in Sessions)
		{
			try
			{
				var cached = kvp.Value;

				// Fast pre-check without lock
				if (cached.RefCount > 0 || cached.LastAccessed >= cutoff)
					continue;

				// Dispose under the operation lock.
				using (cached.OperationLock.EnterScope())
				{
					if (cached.RefCount > 0 || cached.LastAccessed >= cutoff)
						continue;

					// Atomically remove; only proceed if we successfully removed (prevents concurrent double-dispose)
					if (!Sessions.TryRemove(kvp))
						continue;

					cached.Session.Dispose();
				}
			}
			catch
			{
				// Best-effort cleanup — ignore disposal errors
			}
		}
	}

	/// <summary>
	/// Disposes all cached sessions and clears the cache.
	/// We stop the background cleanup timer FIRST to guarantee no thread races with disposal,
	/// then dispose every remaining session. Call this only when absolutely sure no in-flight
	/// database usage remains (e.g., at application teardown).
	/// </summary>
	public static void DisposeAll()
	{
		// Stops further sweeps before disposal; a sweep already running can still overlap this
		// loop.
		CleanupTimer.Change(Timeout.Infinite, Timeout.Infinite);

		foreach (var kvp in Sessions)
		{
			using (kvp.Value.OperationLock.EnterScope())
			{
				kvp.Value.Session.Dispose();
			}
		}
		// Clearing after disposal means an Acquire that ran during the loop can have its new
		// session discarded without disposal.
		Sessions.Clear();
	}

	/// <summary>
	/// Evicts (disposes and removes) the cached session for the given database path.
	/// Called when a database file is about to be physically deleted, so that
	/// the cached connection does not block the delete with an IOException.
	/// </summary>
	public static void Evict(string databasePath)
	{
		var path = Path.GetFullPath(databasePath);
		// Removed before disposal, so the next Acquire for this path builds a fresh session
		// instead of reusing the closing one.
		if (Sessions.TryRemove(path, out var cached))
		{
			using (cached.OperationLock.EnterScope())
			{
				cached.Session.Dispose();
			}
		}
	}

	/// <summary>
	/// Evicts all cached sessions whose database path starts with the given
	/// directory prefix. Called when an entire crawl directory is about to be
	/// deleted so that all cached connections are closed first.
	/// </summary>
	public static void EvictDirectory(string directoryPath)
	{
		// The trailing separator stops "C:\crawl1" from also matching "C:\crawl10\audit.db".
		var dirPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath)) + Path.DirectorySeparatorChar;
		// Keys is a snapshot, so calling Evict while looping does not disturb the enumeration.
		foreach (var key in Sessions.Keys)
		{
			if (key.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
			{
				Evict(key);
			}
		}
	}

	// UNIT TEST HELPERS — do not use in production code

	/// <summary>
	/// Returns ref-count for given DB file, or null if not found. Unit test only.
	/// </summary>
	internal static int? GetRefCountForTest(string databasePath)
	{
		var path = Path.GetFullPath(databasePath);
		return Sessions.TryGetValue(path, out var cached) ? cached.RefCount : null;
	}

	/// <summary>
	/// Runs one cleanup cycle immediately (bypasses the countdown timer). Unit test only.
	/// </summary>
	internal static void RunCleanupForTest()
	{
		CleanupExpiredSessions(null);
	}

	/// <summary>
	/// Forces LastAccessed to a chosen time. Unit test only.
	/// </summary>
	internal static void SetLastAccessedForTest(string databasePath, DateTime when)
	{
		var path = Path.GetFullPath(databasePath);
		if (Sessions.TryGetValue(path, out var cached))
			cached.SetLastAccessedForTest(when);
	}
}
