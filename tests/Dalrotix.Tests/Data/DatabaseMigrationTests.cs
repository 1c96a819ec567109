/*
 * Both tests that migrate a database start from an empty SQLite file at a new temporary path and
 * call DatabaseMigrator, then check the result with plain SQL or with one of the program's
 * queries. The third test passes an empty module list and checks how each migrator entry point
 * reports it. Exec and Scalar open a separate short-lived connection for each statement. Dispose
 * removes the file after each test.
 */
using Dalrotix.Core.Data;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Data;

/// <summary>
/// The crawl and audit databases migrate an empty SQLite file through DatabaseMigrator, as the sessions
/// do, and are read back through the program's queries.
/// </summary>
public sealed class DatabaseMigrationTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for every test, so each test gets its own file, and no test
	/// sees tables or rows left by another.
	/// </summary>
	private readonly string _path = Path.Combine(Path.GetTempPath(), $"dalrotix-{Guid.NewGuid():N}.db");

	/// <summary>
	/// Pooling is off, so disposing a connection closes the file handle, and Dispose can delete the
	/// file even while the test process is still running.
	/// </summary>
	private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString();

	[Fact]
	public void CrawlDatabase_SegmentFilter_CountsOnlyThatSegmentsUrls()
	{
		// Creates the crawl schema in the empty file. The UrlResource insert below needs the
		// Segments column that this migration adds.
		DatabaseMigrator.Updates(ConnectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
		// Segments are stored wrapped in commas. A plain substring search for 7 would also match
		// ",17,", so this pair of rows shows whether the filter matches the whole id.
		Exec("INSERT INTO UrlResource (Url, UrlHash, UrlType, HttpStatus, Segments) VALUES ('http://a.test/', 1, 0, 200, ',7,'), ('http://a.test/x', 2, 0, 404, ',17,')");

		using var connection = new SqliteConnection(ConnectionString);
		connection.Open();
		using var transaction = connection.BeginTransaction();
		// The second argument, 7, is the segment filter. The query runs on a connection and
		// transaction supplied by the caller.
		var counts = new Dalrotix.Core.WebsiteAuditor.Crawl.Queries.HttpStatusAggregateInternalQuery(0, 7).Execute(connection, transaction);

		// Segment 7 is the first URL's alone (",7," and not ",17,").
		var only = Assert.Single(counts);
		// The status code comes back as text in Name, and Count holds the number of matching rows.
		Assert.Equal(("200", 1), (only.Name, only.Count));
	}

	[Fact]
	public void AuditDatabase_RunsEachMigrationOnce()
	{
		// The sink records every event, so the empty list checked below means neither migration
		// run logged anything.
		var events = new Events();
		var logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();

		DatabaseMigrator.Up(logger, ConnectionString, ["Audit"], typeof(DatabaseMigrator).Assembly);
		Exec("INSERT INTO ApiUsageHourly (SubjectId, PeriodMonth, Category, Count) VALUES ('s', '2026-12', 'Analysis', 3)");
		// Runs the same migrations a second time. The row inserted between the two runs must
		// survive, which shows the second run left the table alone.
		DatabaseMigrator.Up(logger, ConnectionString, ["Audit"], typeof(DatabaseMigrator).Assembly);

		Assert.Empty(events.Logged);
		Assert.Equal(3L, Scalar("SELECT Count FROM ApiUsageHourly WHERE SubjectId = 's'"));
		// One counter row per subject, month and category: the quota upsert relies on this key.
		Assert.Throws<SqliteException>(() => Exec("INSERT INTO ApiUsageHourly (SubjectId, PeriodMonth, Category, Count) VALUES ('s', '2026-12', 'Analysis', 1)"));
	}

	[Fact]
	public void EmptyModuleList_IsLoggedByUp_AndThrownByUpdates()
	{
		var events = new Events();
		var logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();

		// With no modules, Up does not throw. It logs exactly one event carrying an
		// ArgumentNullException, while Updates throws that same exception type.
		DatabaseMigrator.Up(logger, ConnectionString, [], typeof(DatabaseMigrator).Assembly);

		Assert.IsType<ArgumentNullException>(Assert.Single(events.Logged).Exception);
		Assert.Throws<ArgumentNullException>(() => DatabaseMigrator.Updates(ConnectionString, [], typeof(DatabaseMigrator).Assembly));
	}

	private void Exec(string sql)
	{
		using var connection = new SqliteConnection(ConnectionString);
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	private long Scalar(string sql)
	{
		using var connection = new SqliteConnection(ConnectionString);
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		return Convert.ToInt64(command.ExecuteScalar());
	}

	/// <summary>
	/// File.Delete does not throw when the file is missing, so a test that never created the file
	/// still cleans up without error.
	/// </summary>
	public void Dispose() => File.Delete(_path);

	/// <summary>
	/// Collects log events in memory, so the tests can assert on them.
	/// </summary>
	private sealed class Events : ILogEventSink
	{
		public List<LogEvent> Logged { get; } = [];

		public void Emit(LogEvent logEvent) => Logged.Add(logEvent);
	}
}
