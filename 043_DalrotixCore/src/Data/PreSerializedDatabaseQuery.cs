/*
 * Caches a query result as a JSON file next to the database file from the connection's "Data
 * Source", named after the concrete query type. Subclasses implement Execute and call FetchData to
 * load an earlier result or SaveData to store a new one. Both methods use GetFilePath to find the
 * file. A missing or empty file gives default(T) instead of an error.
 */
using System.Data;
using Dalrotix.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Data;

public abstract class PreSerializedDatabaseQuery<T> : IDatabaseQuery<T>
{
    public abstract T Execute(IDbConnection connection, IDbTransaction transaction);

    public string Name { get; }

    /// <summary>
    /// Name is the runtime type name, so each subclass gets its own file: a subclass named
    /// PageCountQuery uses PageCountQuery.json.
    /// </summary>
    protected PreSerializedDatabaseQuery() => Name = GetType().Name;

    protected T FetchData(IDbConnection connection)
    {
        var filePath = GetFilePath(connection);

        if (!File.Exists(filePath))
            return default;

        var json = File.ReadAllText(filePath);

        if (json.IsNullOrEmpty())
            return default;

        return JsonHelper.Deserialize<T>(json.AsMemory());
    }

    protected void SaveData(IDbConnection connection, object data)
    {
        // A null result writes nothing, so any earlier file stays as it was.
        if (data == null)
            return;

        var json = JsonHelper.Serialize(data, DefaultJsonSerializerOptions.Default);
        File.WriteAllText(GetFilePath(connection), json);
    }

    private string GetFilePath(IDbConnection connection)
    {
        // Keys are matched exactly, so "Data Source" must have this spelling and case. For
        // example, "Data Source=/db/site.db;Cache=Shared" gives the directory /db.
        var connectionString = connection.ConnectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Select(part => part.Split('='))
                                          .ToDictionary(split => split[0], split => split[1]);

        if (string.IsNullOrEmpty(connection.ConnectionString) || !connectionString.ContainsKey("Data Source"))
            throw new ArgumentNullException("No database filename found!");

        // A bare file name such as "site.db" has no directory part, so the next check throws.
        var filePath = Path.GetDirectoryName(connectionString["Data Source"]);

        if (filePath.IsNullOrEmpty())
            throw new ArgumentNullException("Database directory not found!");

        return Path.Combine(filePath, $"{Name}.json");       
    }
}
