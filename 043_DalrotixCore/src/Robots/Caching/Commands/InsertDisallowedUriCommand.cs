using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Uris;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Robots.Caching.Commands;

/// <summary>
///     Inserts a disallowed URI record, ignoring conflicts on the URI hash
/// </summary>
public sealed class InsertDisallowedUriCommand : ISqliteCommand<int>
{
    /// <summary>
    /// On a duplicate UriHash the first stored Url and Rule are kept, not replaced.
    /// </summary>
    private static readonly string InsertSql = """
                                               INSERT INTO DisallowedUris (UriHash, Url, Rule, UriSource)
                                               VALUES (@UriHash, @Url, @Rule, @UriSource)
                                               ON CONFLICT(UriHash)
                                               DO NOTHING;
                                               """;

    private readonly CommandParams _commandParams;

    /// <summary>
    ///     Name of the command
    /// </summary>
    public string CommandName => "InsertDisallowedUri";

    public InsertDisallowedUriCommand(CommandParams commandParams)
    {
        _commandParams = commandParams;
    }

    /// <summary>
    ///     Execute the command using the supplied database command
    /// </summary>
    /// <param name="command">SqliteCommand to execute command</param>
    /// <returns>Number of rows affected</returns>
    public int Execute(SqliteCommand command)
    {
        command.Parameters.AddWithValue("@UriHash", _commandParams.UriHash);
        command.Parameters.AddWithValue("@Url", _commandParams.Url);
        command.Parameters.AddWithValue("@Rule", _commandParams.Rule);
        // Stored as its integer value; a change to the enum numbering changes the meaning of
        // existing rows.
        command.Parameters.AddWithValue("@UriSource", (int)_commandParams.UriSource);

        command.CommandText = InsertSql;

        // Returns 1 when inserted, 0 when the hash already existed.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Parameters for the command
    /// </summary>
    public struct CommandParams
    {
        public required long UriHash { get; set; }
        public required string Url { get; set; }
        public required string Rule { get; set; }
        public required UriSource UriSource { get; set; }
    }
}
