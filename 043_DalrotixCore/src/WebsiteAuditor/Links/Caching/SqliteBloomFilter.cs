using Microsoft.Data.Sqlite;
using System;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// A SQLite-backed bloom filter that persists its state on disposal.
/// Uses <see cref="LocalBloomFilter"/>'s serialization format for persistence.
/// The bloom filter is fully in memory during operation; only the initial load and
/// final save touch the database file.
/// </summary>
public sealed class SqliteBloomFilter : IDisposable
{
	/// <summary>
	/// Kept so that Reset can rebuild a filter with the same sizing as a fresh start.
	/// </summary>
	private readonly long _expectedItems;
	private readonly double _falsePositiveRate;
	private readonly SqliteConnection _connection;
	private LocalBloomFilter _filter;
	private bool _disposed;

	public SqliteBloomFilter(string databasePath, long expectedItems, double falsePositiveRate)
	{
		_expectedItems = expectedItems;
		_falsePositiveRate = falsePositiveRate;

		var directoryPath = Path.GetDirectoryName(databasePath);
		if (directoryPath is not null)
		{
			Directory.CreateDirectory(directoryPath);
		}

		_connection = new SqliteConnection($"Data Source={databasePath}");
		_connection.Open();

		// Configure SQLite for concurrent access and performance
		using (var pragmaCmd = _connection.CreateCommand())
		{
			// WAL lets readers work alongside the single final write. busy_timeout makes a locked
			// file wait up to 10 seconds before the call fails.
			pragmaCmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=10000;";
			pragmaCmd.ExecuteNonQuery();
		}

		using (var cmd = _connection.CreateCommand())
		{
			// The table holds at most one row, because Dispose deletes it before inserting the new
			// state.
			cmd.CommandText = "CREATE TABLE IF NOT EXISTS BloomState (Data BLOB NOT NULL)";
			cmd.ExecuteNonQuery();
		}

		// Load existing filter state, or initialize fresh
		using (var cmd = _connection.CreateCommand())
		{
			cmd.CommandText = "SELECT Data FROM BloomState LIMIT 1";
			// A row that was saved before is reused with its own stored size and hash count. In
			// that case the constructor's expectedItems and falsePositiveRate only take effect
			// after Reset.
			if (cmd.ExecuteScalar() is byte[] data)
			{
				_filter = LocalBloomFilter.FromBytes(data);
			}
			else
			{
				_filter = new LocalBloomFilter(expectedItems, falsePositiveRate);
			}
		}
	}

    /// <summary>
    /// Returns <see langword="true"/> when the filter reports that the URL/resource hash is probably already known.
    /// Because bloom filters can produce false positives, callers must still perform the downstream map lookup.
    /// </summary>
    /// <param name="hash">Hash key derived from the URL/resource being checked.</param>
    public bool Contains(long hash) => _filter.Contains(hash);

    /// <summary>
    /// Marks the URL/resource hash as known. If the same key is already present, this is a harmless no-op for set membership,
    /// although callers may still choose to use <see cref="TryAdd"/> when they need to know whether they observed a new key.
    /// </summary>
    /// <param name="hash">Hash key derived from the URL/resource being recorded.</param>
	public void Add(long hash) => _filter.Add(hash);

    /// <summary>
    /// Adds the URL/resource hash and reports whether the key was newly observed by the filter at the time of the call.
    /// The method performs a pre-check via <see cref="Contains"/> and then calls <see cref="Add"/>.
    /// Because <see cref="LocalBloomFilter"/> uses lock-free CAS-based bit setting, the pre-check is a best-effort optimization
    /// for callers and not a coordination primitive for preventing concurrent duplicate insertion attempts.
    /// Bloom filters also remain probabilistic: false positives are possible, so <see langword="false"/> means "the filter thinks
    /// the key may have already been recorded", not "the map/database already contains an identical entry".
    /// </summary>
    /// <remarks>
    /// Return values are advisory and intended for lightweight duplicate suppression, logging, or de-duplication prepasses.
    /// Underlying map/database semantics still own final conflict handling for insert races and stronger correctness guarantees.
    /// </remarks>
    /// <param name="hash">Hash key derived from the URL/resource being recorded.</param>
    /// <returns>
    /// <see langword="true" /> if the key does not appear to be in the filter yet and this call added it.
    /// <see langword="false" /> if the key may already have been added (including possible false positives).
    /// </returns>
	public bool TryAdd(long hash)
    {
      // The check and the add are separate steps. Two threads can both see false for the same key
      // and both return true.
      if (_filter.Contains(hash))
      {
        return false;
      }
      _filter.Add(hash);

      return true;
    }

    /// <summary>
    /// Approximate unique-ish item count estimate derived from current bit occupancy and the bloom-filter parameters.
    /// This is an estimate only, not an exact count.
    /// </summary>
    public long Count => _filter.Count;

	/// <summary>
	/// Resets the bloom filter to a fresh, empty state. Call after clearing URL data
	/// to prevent stale bits from blocking re-crawling.
	/// </summary>
	public void Reset()
	{
		// The old filter is replaced, not cleared. Its bits stay in the database until the next
		// Dispose overwrites them.
		_filter = new LocalBloomFilter(_expectedItems, _falsePositiveRate);
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// This is set before the save, so a second Dispose call returns early even if the first
		// save threw.
		_disposed = true;

		try
		{
			using (var cmd = _connection.CreateCommand())
			{
				// Delete and insert run in one command, which keeps exactly one snapshot row.
				cmd.CommandText = "DELETE FROM BloomState; INSERT INTO BloomState (Data) VALUES (@data)";
				cmd.Parameters.AddWithValue("@data", _filter.ToBytes());
				cmd.ExecuteNonQuery();
			}
		}
		finally 
		{
			// This runs even if the save failed. The TRUNCATE checkpoint folds the WAL into the
			// main file and empties it, so the database can be copied on its own. If the
			// checkpoint throws, the connection below is not closed.
			using (var cmd = _connection.CreateCommand())
			{
				cmd.CommandText = @"PRAGMA wal_checkpoint(TRUNCATE);";
				cmd.ExecuteNonQuery();

				_connection.Close();
				_connection.Dispose();
			}
		}
	}
}
