/*
 * Sets FoundInGoogleAnalytics to 1 on every UrlResource row whose UrlHash appears in the given
 * list, inside the caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands;

public sealed class UpdateFoundInGoogleAnalyticsCommand : DatabaseCommandBase
{
    private readonly List<long> _urlHashes;

    public UpdateFoundInGoogleAnalyticsCommand(List<long> urlHashes)
    {
        _urlHashes = urlHashes;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var hashes = new List<GoogleGoogleAnalyticsUrlHash>();

        // Each hash is wrapped in an object with a UrlHash property so that Dapper can bind it to
        // @UrlHash.
        for (var i = 0; i < _urlHashes.Count; i++)
        {
            var hash = _urlHashes[i];
            hashes.Add(new GoogleGoogleAnalyticsUrlHash { UrlHash = hash });
        }

        const string sql = @"UPDATE UrlResource SET FoundInGoogleAnalytics = 1 WHERE UrlHash = @UrlHash";
        // Passing the list makes Dapper run the UPDATE once per hash. A hash with no matching row
        // changes nothing.
        connection.Execute(sql, hashes, transaction);
    }
    
    private class GoogleGoogleAnalyticsUrlHash
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
    }
}
