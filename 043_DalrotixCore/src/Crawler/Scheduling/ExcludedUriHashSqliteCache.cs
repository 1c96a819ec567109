/*
 * Stores excluded URI hashes in a SQLite table, with a bloom filter and an in-memory write buffer
 * in front of it. Add puts a hash in the buffer and the filter, and once the buffer reaches the
 * batch size, Flush writes it to the write connection in one transaction. Contains returns no when
 * the filter rules a hash out, then checks the buffer, and then queries a separate read-only
 * connection. A hash leaves the buffer set only after its insert commits, so Contains can find it
 * in one place or the other.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;

namespace Dalrotix.Core.Crawler.Scheduling;

public sealed class ExcludedUriHashSqliteCache : IExcludedUriHashCache
{
	public const string DatabaseName = "excluded_uri_cache.db";

	private const string ContainsSql = "SELECT 1 FROM ExcludedUriHash WHERE UriHash = @UriHash";

	/// <summary>
	/// Serializes use of the single prepared Contains command and its shared parameter.
	/// </summary>
	private readonly Lock _readLock = new();
	private readonly SqliteConnection _readConnection;
	private readonly SqliteCommand _containsCommand;
	private readonly SqliteParameter _containsParameter;

	private readonly Lock _flushLock = new();
	/// <summary>
	/// _buffer holds the next batch. _bufferSet mirrors it for lookups and duplicate checks, and it
	/// keeps hashes that are mid-flush until they commit. _flushing holds hashes taken from _buffer
	/// whose insert has not finished.
	/// </summary>
	private readonly List<long> _buffer = [];
	private readonly HashSet<long> _bufferSet = [];
	private readonly HashSet<long> _flushing = [];

	/// <summary>
	/// The only nested locking takes _flushLock inside _writeLock, in FlushToDatabase, so no code
	/// may take _writeLock while it holds _flushLock.
	/// </summary>
	private readonly Lock _writeLock = new();
	private readonly SqliteConnection _writeConnection;
	private readonly int _batchSize;
	private readonly long _bloomExpectedItems;
	private readonly SqliteBloomFilter _bloomFilter;

	private int _cachedCount;
	/// <summary>
	/// Once the count reaches _bloomExpectedItems, the filter is neither consulted nor fed, and
	/// every lookup falls through to the buffer and the table.
	/// </summary>
	private volatile bool _bloomBypassed;
	private bool _disposed;
	private int _disposeClaimed;

	/// <summary>
	/// When false, "Have I excluded this URI?" is always answered no and writes are dropped.
	/// The cache DB is still created, but the cache is never populated.
	/// </summary>
	private readonly bool _enableCaching;

	public int Count => _cachedCount;

	public static string DatabasePath => Path.Combine("cache", DatabaseName);

	public ExcludedUriHashSqliteCache(
		string dataDirectoryPath,
		int batchSize = 5000,
		int cacheSizeMB = 10,
		long bloomExpectedItems = 20_000_000L,
		double bloomFalsePositiveRate = 0.001,
		bool enableCaching = true)
	{
		_batchSize = batchSize;
		_bloomExpectedItems = bloomExpectedItems;
		_enableCaching = enableCaching;

		var cachePath = Path.Combine(dataDirectoryPath, "cache");
		Directory.CreateDirectory(cachePath);
		var dbPath = Path.Combine(cachePath, DatabaseName);

		// The write connection opens first so that it creates the file and the table, because a
		// ReadOnly connection cannot create a database.
		_writeConnection = new SqliteConnection($"Data Source={dbPath}");
		_writeConnection.Open();

		using (var pragma = _writeConnection.CreateCommand())
		{
			// WAL lets the read connection query while the writer holds a transaction. A negative
			// cache_size is in KiB, so the default of 10 gives -10240, about 10 MiB.
			pragma.CommandText =
				$"""
				 PRAGMA journal_mode=WAL;
				 PRAGMA synchronous=NORMAL;
				 PRAGMA cache_size=-{cacheSizeMB * 1024};
				 PRAGMA busy_timeout=10000;
				 PRAGMA temp_store=MEMORY;
				 PRAGMA page_size=4096;
				 """;
			pragma.ExecuteNonQuery();

			using var create = _writeConnection.CreateCommand();
			create.CommandText = "CREATE TABLE IF NOT EXISTS ExcludedUriHash (UriHash INTEGER PRIMARY KEY) WITHOUT ROWID;";
			create.ExecuteNonQuery();
		}

		// With caching off, the read connection, the prepared command and the bloom filter stay
		// null, and Dispose handles that through its ?. calls.
		if (!_enableCaching)
		{
			return;
		}

		try
		{
			_readConnection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
			_readConnection.Open();

			using (var pragma = _readConnection.CreateCommand())
			{
				pragma.CommandText =
					$"""
					 PRAGMA cache_size=-{cacheSizeMB * 1024};
					 PRAGMA busy_timeout=10000;
					 PRAGMA temp_store=MEMORY;
					 """;
				pragma.ExecuteNonQuery();
			}

			_containsCommand = _readConnection.CreateCommand();
			_containsCommand.CommandText = ContainsSql;
			_containsParameter = _containsCommand.Parameters.Add("@UriHash", SqliteType.Integer);
			_containsCommand.Prepare();

			var bloomPath = Path.Combine(dataDirectoryPath, "bloom", "excluded_uri_bloom.db");
			_bloomFilter = new SqliteBloomFilter(bloomPath, bloomExpectedItems, bloomFalsePositiveRate);

			using var countCmd = _writeConnection.CreateCommand();
			countCmd.CommandText = "SELECT COUNT(*) FROM ExcludedUriHash";
			var rows = Convert.ToInt32(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
			_cachedCount = rows;
			// Example: with the default of 20,000,000 expected items, a table reopened with
			// 20,000,000 rows starts with the filter bypassed.
			if (rows >= _bloomExpectedItems)
			{
				_bloomBypassed = true;
			}
		}
		catch
		{
			// A throwing constructor has no instance for the caller to Dispose,
			// so release every handle opened so far before rethrowing.
			TryDispose(_bloomFilter);
			TryDispose(_containsCommand);
			TryDispose(_readConnection);
			TryDispose(_writeConnection);
			throw;
		}
	}

	private static void TryDispose(IDisposable? resource)
	{
		try
		{
			resource?.Dispose();
		}
		catch
		{
			// Swallow: we're only releasing handles in the constructor's failure path,
			// and surfacing a secondary dispose error would hide the original exception.
		}
	}

	public bool Contains(long uriHash)
	{
		if (!_enableCaching)
		{
			return false;
		}

		if (_disposed)
		{
			return false;
		}

		// Only a definite no from the filter returns early. A null filter makes the comparison
		// false, and the lookup continues.
		if (!_bloomBypassed && _bloomFilter?.Contains(uriHash) == false)
		{
			return false;
		}

		lock (_flushLock)
		{
			// This also catches hashes that are mid-flush, because their _bufferSet entries are
			// removed only after the commit.
			if (_bufferSet.Contains(uriHash))
			{
				return true;
			}
		}

		lock (_readLock)
		{
			// _disposed is checked again here because Dispose sets it before it takes _readLock to
			// release the command.
			if (_disposed || _containsCommand == null || _containsParameter == null) return false;

			_containsParameter.Value = uriHash;
			var exists = _containsCommand.ExecuteScalar();
			return exists != null;
		}
	}

	public void Add(long uriHash)
	{
		if (!_enableCaching) return;
		if (_disposed) return;

		bool shouldFlush;

		lock (_flushLock)
		{
			// A hash that is already buffered or mid-flush is ignored, so it is counted once. The
			// table is not checked.
			if (!_bufferSet.Add(uriHash)) return;
			if (!_bloomBypassed)
			{
				_bloomFilter?.Add(uriHash);
			}

			_buffer.Add(uriHash);
			var count = Interlocked.Increment(ref _cachedCount);
			shouldFlush = _buffer.Count >= _batchSize;

			if (!_bloomBypassed && count >= _bloomExpectedItems)
			{
				_bloomBypassed = true;
			}
		}

		if (shouldFlush)
		{
			Flush();
		}
	}

	public bool Remove(long uriHash)
	{
		if (!_enableCaching || _disposed) return false;

		var removed = false;
		lock (_flushLock)
		{
			if (_bufferSet.Remove(uriHash))
			{
				_buffer.Remove(uriHash);
				removed = true;
			}

			// Drop any note that this hash is mid-flush. Without this, a flush already in
			// progress on another thread can reinsert the value after this delete commits and
			// the cache would answer "excluded" for a URI that has just been rescued.
			// FlushToDatabase skips hashes no longer in that set.
			removed |= _flushing.Remove(uriHash);
		}

		var deleted = false;
		lock (_writeLock)
		{
			if (!_disposed)
			{
				using var cmd = _writeConnection.CreateCommand();
				cmd.CommandText = "DELETE FROM ExcludedUriHash WHERE UriHash = @UriHash";
				cmd.Parameters.AddWithValue("@UriHash", uriHash);
				deleted = cmd.ExecuteNonQuery() > 0;
			}
		}

		// Example: a hash that is only buffered gives removed true and deleted false, so the count
		// drops by one. A hash found nowhere returns false and leaves the count unchanged.
		if (!removed && !deleted) return false;

		Interlocked.Decrement(ref _cachedCount);
		return true;
	}

	public void Clear()
	{
		if (_disposed) return;

		lock (_flushLock)
		{
			_buffer.Clear();
			_bufferSet.Clear();
			_flushing.Clear();
		}

		lock (_writeLock)
		{
			using var cmd = _writeConnection.CreateCommand();
			cmd.CommandText = "DELETE FROM ExcludedUriHash";
			cmd.ExecuteNonQuery();
		}

		_bloomFilter?.Reset();
		Interlocked.Exchange(ref _cachedCount, 0);
	}

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposeClaimed, 1) == 1)
		{
			return;
		}

		try
		{
			// The finally block releases every handle even if this last flush throws, and the
			// exception still propagates.
			Flush();
		}
		finally
		{
			TryDispose(_bloomFilter);

			_disposed = true;
			lock (_readLock)
			{
				_containsCommand?.Dispose();
				_readConnection?.Close();
				_readConnection?.Dispose();
			}

			if (_writeConnection.State == System.Data.ConnectionState.Open)
			{
				using var checkpoint = _writeConnection.CreateCommand();
				// TRUNCATE copies the WAL into the main database file and empties the WAL before
				// the connection closes.
				checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
				checkpoint.ExecuteNonQuery();
				_writeConnection.Close();
			}

			_writeConnection.Dispose();
		}
	}

	private void Flush()
	{
		long[] pending;
		lock (_flushLock)
		{
			if (_buffer.Count == 0)
			{
				return;
			}

			// _buffer is emptied, but the hashes stay in _bufferSet, so Contains still finds them
			// until they commit.
			pending = [.. _buffer];
			_buffer.Clear();
			foreach (var hash in pending)
			{
				_flushing.Add(hash);
			}
		}

		if (pending.Length == 0)
		{
			return;
		}

		try
		{
			FlushToDatabase(pending);
		}
		catch
		{
			// On failure, hashes that no Remove took out meanwhile go back to _buffer, where their
			// _bufferSet entries still stand, so a later flush retries them.
			lock (_flushLock)
			{
				foreach (var hash in pending)
				{
					if (_flushing.Remove(hash))
					{
						_buffer.Add(hash);
					}
				}
			}

			throw;
		}

		lock (_flushLock)
		{
			foreach (var hash in pending)
			{
				_flushing.Remove(hash);
				_bufferSet.Remove(hash);
			}
		}
	}

	private void FlushToDatabase(long[] pending)
	{
		lock (_writeLock)
		{
			if (_disposed)
			{
				return;
			}

			using var tx = _writeConnection.BeginTransaction();
			using var cmd = _writeConnection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText = "INSERT OR IGNORE INTO ExcludedUriHash (UriHash) VALUES (@UriHash)";
			var param = cmd.Parameters.Add("@UriHash", SqliteType.Integer);
			cmd.Prepare();

			HashSet<long> stillPending;
			lock (_flushLock)
			{
				// The snapshot is taken while _writeLock is held. A Remove that finished earlier
				// has already dropped its hash from _flushing, and a later Remove waits for this
				// lock, so its DELETE runs after this commit.
				stillPending = new HashSet<long>(_flushing);
			}

			foreach (var hash in pending)
			{
				if (!stillPending.Contains(hash))
				{
					continue;
				}

				param.Value = hash;
				cmd.ExecuteNonQuery();
			}

			tx.Commit();
		}
	}
}
