/*
 * Records one link in the Links table under its HtmlNodeUrlTextHash, keeping the first row stored
 * for a given hash.
 */
using Dalrotix.Data.Cqrs.Commands;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

public sealed class InsertHrefNodeUrlTextHashCommand : ISqliteCommand<int>
{
    private readonly Link _link;
        
    private static readonly string Sql = @"    INSERT INTO Links
    (
       HtmlNodeUrlTextHash,
       IsInternal,
       Location,
       ContainsBookmark
    )
    VALUES
    (
        @HtmlNodeUrlTextHash,
        @IsInternal,
        @Location,
        @ContainsBookmark
    )
    ON CONFLICT(HtmlNodeUrlTextHash)
    DO NOTHING";

    public string CommandName => "InsertHrefNodeUrlTextHashCommand";
    
    public InsertHrefNodeUrlTextHashCommand(Link link)
    {
        _link = link;
    }

    public int Execute(SqliteCommand command)
    {
        // Without a hash there is no key, so it returns 0 before setting any SQL or parameters on
        // the command.
        if (!_link.HtmlNodeUrlTextHash.HasValue)
        {
            return 0;
        }

        command.CommandText = Sql;

        command.Parameters.AddWithValue("@HtmlNodeUrlTextHash", _link.HtmlNodeUrlTextHash);
        command.Parameters.AddWithValue("@IsInternal", _link.IsInternal);
        // A null Location or ContainsBookmark is stored as its type's default, such as 0 or false,
        // rather than as NULL.
        command.Parameters.AddWithValue("@Location", _link.Location.GetValueOrDefault());
        command.Parameters.AddWithValue("@ContainsBookmark", _link.ContainsBookmark.GetValueOrDefault());
        
        // Returns 1 when a new row is added and 0 when the hash already exists, because ON
        // CONFLICT DO NOTHING changes nothing.
        return command.ExecuteNonQuery();
    }
}
