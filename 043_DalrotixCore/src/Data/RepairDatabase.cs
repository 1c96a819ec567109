/*
 * Copies the SQLite database behind a connection into a new file by running VACUUM INTO, after
 * checking that the connection string names a Data Source.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using System.Data;

namespace Dalrotix.Core.Data
{
    internal class RepairDatabase : DatabaseCommandBase
    {
        public override void Execute(IDbConnection connection)
        {
            // Parses the string into key=value pairs. The key lookup is case-sensitive, a part
            // with no '=' throws, and a repeated key makes ToDictionary throw.
            var parts = connection.ConnectionString
             .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
             .Select(part => part.Split('='))
             .ToDictionary(split => split[0], split => split[1]);

            // An empty connection string yields an empty dictionary, so it fails the key check and
            // throws.
            if (string.IsNullOrEmpty(connection.ConnectionString) || !parts.ContainsKey("Data Source"))
            {
                throw new ArgumentNullException("No database filename found!");
            }

            var datafile = parts["Data Source"];

            var fileName = Path.GetFileName(datafile);
            var tempDir = Path.GetDirectoryName(datafile);

            using (var command = connection.CreateCommand())
            {
                // Rebuilds the whole database, schema and rows, into a fresh newdatabase.db, as a
                // dump reloaded into a new file would.
                command.CommandText = "VACUUM INTO 'newdatabase.db';";
                var execution = command.ExecuteNonQuery();
            }
        }
    }
}
