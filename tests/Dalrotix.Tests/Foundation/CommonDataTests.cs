/*
 * Exercises two helpers. SqliteSqlBuilder derives CREATE TABLE, insert, update and bulk-insert SQL
 * from a class's properties. RepeatedEventLog decides whether a repeating event should be logged,
 * lets the first one per key through and counts the rest. The SQL test uses an in-memory SQLite
 * database that exists only while its one connection stays open, so every statement shares that
 * connection.
 */
using Dalrotix.Common.Data;
using Dalrotix.Common.Logging;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class CommonDataTests
{
    public class Visit
    {
        public long Id { get; set; }
        public string? Url { get; set; }
        public bool Crawled { get; set; }
        public DateTime? At { get; set; }
        /// <summary>
        /// MigrationIgnore keeps this property out of the generated SQL, so a value set on it is
        /// never stored.
        /// </summary>
        [MigrationIgnore] public string? Scratch { get; set; }
        public List<int> NotAColumn { get; set; } = new();
    }

    // The table, inserts and updates derived from a class must agree with each other on SQLite.
    [Fact]
    public void SqlBuiltFromTheClassRoundTrips()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<Visit>());

        // The apostrophe goes through the parameterised insert and update; the "it's" below goes
        // through BulkInsert, which gets no parameter object, so its values must be escaped into
        // the SQL text itself.
        var visit = new Visit { Url = "https://example.com/o'brien", Crawled = true, Scratch = "x" };
        // InsertWithRowId returns the new row's id through ExecuteScalar, so the first row in the
        // empty table gets 1.
        visit.Id = connection.ExecuteScalar<long>(SqliteSqlBuilder.InsertWithRowId<Visit>(), visit);
        visit.Crawled = false;
        // The update finds the row by the Id just read back, which is why rows[0].Crawled reads
        // false.
        connection.Execute(SqliteSqlBuilder.Update<Visit>(), visit);
        connection.Execute(SqliteSqlBuilder.BulkInsert(new[] { new Visit { Url = "it's", At = new DateTime(2026, 1, 2, 3, 4, 5) }, new Visit { Url = "b" } }, false));

        var rows = connection.Query<Visit>("SELECT * FROM Visit ORDER BY Id").ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal(1, visit.Id);
        Assert.False(rows[0].Crawled);
        Assert.Equal("https://example.com/o'brien", rows[0].Url);
        Assert.Null(rows[0].Scratch);
        Assert.Equal("it's", rows[1].Url);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), rows[1].At);
        Assert.DoesNotContain("Scratch", SqliteSqlBuilder.Insert<Visit>());
    }

    private sealed class Sink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    // A failure repeating on every page is logged once; the rest are counted and reported by
    // LogSuppressedCounts, which then starts counting afresh. None lets everything through.
    [Fact]
    public void RepeatedEventsAreLoggedOnceThenCounted()
    {
        var sink = new Sink();
        var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var log = new RepeatedEventLog();
        var failure = new InvalidOperationException();

        // ShouldLog only decides; it writes nothing itself. That is why the sink ends up holding
        // just the one summary event.
        Assert.True(log.ShouldLog(logger, "Parse failed {Url}", failure));
        Assert.False(log.ShouldLog(logger, "Parse failed {Url}", failure));
        Assert.False(log.ShouldLog(logger, "Parse failed {Url}", failure));
        // A different key is tracked separately, so its first occurrence gets through even though
        // the same template and exception were just suppressed.
        Assert.True(log.ShouldLog(logger, "Parse failed {Url}", failure, "other key"));
        log.LogSuppressedCounts();
        // The first call reports the two suppressed repeats and resets the counts, so the second
        // call has nothing to report.
        log.LogSuppressedCounts();

        var report = Assert.Single(sink.Events);
        Assert.Equal(2, ((ScalarValue)report.Properties["Count"]).Value);
        // None never suppresses, so it answers true every time.
        Assert.True(RepeatedEventLog.None.ShouldLog(logger, "Parse failed {Url}", failure));
        Assert.True(RepeatedEventLog.None.ShouldLog(logger, "Parse failed {Url}", failure));
    }
}
