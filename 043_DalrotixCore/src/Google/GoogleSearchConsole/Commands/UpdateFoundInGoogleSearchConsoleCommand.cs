/*
 * Marks URL resources as found in Google Search Console, matching them by URL hash, within the
 * caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Data;
using Dapper;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Commands
{
    public sealed class UpdateFoundInGoogleSearchConsoleCommand : DatabaseCommandBase
    {
        private readonly List<long> _urlHashes;

        public UpdateFoundInGoogleSearchConsoleCommand(List<long> urlHashes)
        {
            _urlHashes = urlHashes;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Each hash is wrapped in an object with a UrlHash property so Dapper can bind the
            // @UrlHash parameter by name.
            var hashes = new List<GoogleSearchConsoleUrlHash>();

            foreach (var urlHash in _urlHashes)
            {
                hashes.Add(new GoogleSearchConsoleUrlHash { UrlHash = urlHash });
            }

            // Execute
            const string command = "UPDATE UrlResource SET FoundInGoogleSearchConsole = 1 WHERE UrlHash = @UrlHash";

            // Given a list, Dapper runs the UPDATE once per item. Hashes that match no row change
            // nothing, and an empty list runs no statement.
            connection.Execute(command, hashes, transaction);
        }
       
        private class GoogleSearchConsoleUrlHash
        {
            /// <summary>
            /// The converter affects only JSON serialization of this property. It does not change
            /// how Dapper binds the value.
            /// </summary>
            [JsonConverter(typeof(LongToStringConverter))]
            public long UrlHash { get; set; }
        }
    }
}
