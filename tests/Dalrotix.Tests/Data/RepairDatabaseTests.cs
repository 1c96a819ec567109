/*
 * RepairDatabase.Execute is given an open connection to a one-row database, and the test then
 * reads that row back from newdatabase.db. That file path is resolved against the current
 * directory.
 */
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Monitoring.Logging;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalrotix.Tests.Data;

public sealed class RepairDatabaseTests
{
	[Fact]
	public void Execute_RebuildsTheDatabaseIntoNewDatabaseFile()
	{
		// The static service provider may already be set up by another test in the same process.
		// It is only initialized when empty, using a Loki logger that stays quiet.
		if (StaticServiceProvider.ServiceCollection.Provider is null)
		{
			StaticServiceProvider.Init(new ServiceCollection().AddSingleton<ILokiLogger, QuietLokiLogger>().BuildServiceProvider());
		}

		var source = Path.Combine(Path.GetTempPath(), $"dalrotix-{Guid.NewGuid():N}.db");
		// The file is deleted before the run as well as afterwards, so a copy left by an earlier
		// run cannot make the assertion pass.
		var rebuilt = Path.GetFullPath("newdatabase.db");
		File.Delete(rebuilt);
		try
		{
			using (var connection = new SqliteConnection($"Data Source={source};Pooling=False"))
			{
				connection.Open();
				connection.Execute("CREATE TABLE Url (Id INTEGER PRIMARY KEY, Address TEXT); INSERT INTO Url VALUES (1, 'https://example.com/');");

				new RepairDatabase().Execute(connection);
			}

			// The copy is opened read-only, so the check itself cannot create an empty
			// newdatabase.db.
			using var copy = new SqliteConnection($"Data Source={rebuilt};Mode=ReadOnly;Pooling=False");
			copy.Open();
			Assert.Equal("https://example.com/", copy.ExecuteScalar<string>("SELECT Address FROM Url WHERE Id = 1"));
		}
		finally
		{
			File.Delete(source);
			File.Delete(rebuilt);
		}
	}
}
