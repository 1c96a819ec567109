/*
 * Each test works on its own temporary SQLite file and sends every log event from _logger into
 * _logged. The first two tests create a table with an ISqliteCommand on a raw connection and add
 * rows. They then open a separate SqliteDbDatabaseContext from the same connection string and
 * check what a query or command returns. The third test queries a file that has no tables. The
 * last test checks that a connection pool answers promptly once its file can no longer be opened.
 */
using Dalrotix.Core.Crawler.PageScheduler.Commands;
using Dalrotix.Core.Crawler.PageScheduler.Queries;
using Dalrotix.Core.Data;
using Dalrotix.Data;
using Dalrotix.Data.Sqlite;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Data;

/// <summary>
/// A crawl's page-scheduler file: an ISqliteCommand builds its table, an IDapperQuery reads it back
/// through the Dapper database context, and a failing query is logged and answered with default.
/// </summary>
public sealed class SqliteContextTests : IDisposable
{
	private readonly string _path = Path.Combine(Path.GetTempPath(), $"dalrotix-{Guid.NewGuid():N}.db");
	private readonly List<LogEvent> _logged = [];
	private readonly ILogger _logger;

	/// <summary>
	/// The logger writes into _logged, so each test can check which errors were logged, if any.
	/// </summary>
	public SqliteContextTests() => _logger = new LoggerConfiguration().WriteTo.Sink(new Sink(_logged)).CreateLogger();

	private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString();

	[Fact]
	public void CommandBuildsTable_AndQueryReadsItBack()
	{
		using (var connection = new SqliteConnection(ConnectionString))
		{
			connection.Open();
			// RunCommand executes the table-creating command and is given the logger to use.
			connection.RunCommand(new CreatePageSchedulerStatisticsTableCommand(), _logger);
			using var insert = connection.CreateCommand();
			insert.CommandText = "INSERT INTO PageSchedulerStatistics (Crawled) VALUES (1), (2)";
			insert.ExecuteNonQuery();
		}

		// The context opens its own connection from the connection string. Pooling is off, and the
		// setup connection was disposed above.
		var context = new SqliteDbDatabaseContext(_logger, new DatabaseContextOptions { ConnectionString = ConnectionString });

		// Two rows were inserted, so the latest id answers 2, and nothing was logged along the
		// way.
		Assert.Equal(2, context.Query(new GetLatestPageSchedulerStatisticsIdQuery()));
		Assert.Empty(_logged);
	}

	[Fact]
	public void Command_ReturnsItsResult()
	{
		using (var connection = new SqliteConnection(ConnectionString))
		{
			connection.Open();
			connection.RunCommand(new CreatePageToCrawlTableCommand(), _logger);
			using var insert = connection.CreateCommand();
			insert.CommandText = "INSERT INTO PageToCrawl (UriHash, CrawlStart) VALUES (1, 'x'), (2, 'x')";
			insert.ExecuteNonQuery();
		}

		var context = new SqliteDbDatabaseContext(_logger, new DatabaseContextOptions { ConnectionString = ConnectionString });

		// Execute passes back the command's own result. Both listed hashes match an inserted row,
		// so the result is 2.
		Assert.Equal(2, context.Execute(new ResetCrawlStartForCachedPageToCrawlCommand([1L, 2L])));
	}

	[Fact]
	public void FailingQuery_IsLogged_AndAnsweredWithDefault()
	{
		var context = new SqliteDbDatabaseContext(_logger, new DatabaseContextOptions { ConnectionString = ConnectionString });

		// No table was created, so the query fails. The context logs a single Error event carrying
		// the SqliteException and returns default, which is 0 for this query.
		Assert.Equal(0, context.Query(new GetLatestPageSchedulerStatisticsIdQuery()));
		Assert.IsType<SqliteException>(Assert.Single(_logged, e => e.Level == LogEventLevel.Error).Exception);
	}

	[Fact]
	public void PoolWhoseFileIsMissing_AnswersEachRentWithNull_WithoutBlocking()
	{
		var directory = Directory.CreateTempSubdirectory("dalrotix-pool-").FullName;
		var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "pool.db"), Pooling = false }.ToString();
		using var pool = new SqliteConnectionPool(connectionString, _logger, false, 1);
		var closed = pool.RentConnection();
		// The connection goes back to the pool closed. The next rent therefore has to open it
		// again, which fails once the directory is gone, because SQLite cannot create a file in a
		// missing directory.
		closed.Close();
		pool.ReturnConnection(closed);
		Directory.Delete(directory, true);

		Assert.Null(pool.RentConnection());
		// The second rent runs on another thread. It must finish within five seconds and also
		// return null, which shows that a failed rent does not leave later callers blocked.
		var second = Task.Run(pool.RentConnection);
		Assert.True(second.Wait(TimeSpan.FromSeconds(5)));
		Assert.Null(second.Result);
	}

	public void Dispose() => File.Delete(_path);

	private sealed class Sink(List<LogEvent> logged) : ILogEventSink
	{
		public void Emit(LogEvent logEvent) => logged.Add(logEvent);
	}
}
