/*
 * Loads the Settings row and fills in the properties that are not stored as plain columns.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Configuration.Queries
{
    internal class GetSettingsQuery : IDatabaseQuery<Settings>
    {
        public Settings Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Expects at least one row in Settings; only the first one is read.
            var settings = connection.Query<Settings>("SELECT * FROM Settings LIMIT 1;", transaction: transaction).FirstOrDefault();
            // Null or empty text gives an empty list; RemoveEmptyEntries drops blanks, so "a,,b"
            // gives ["a","b"].
            settings.Onboarding = string.IsNullOrEmpty(settings.SerializedOnboarding) ? new List<string>() : settings.SerializedOnboarding.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Processors always reflects this machine's core count, replacing any value read from
            // the row.
            settings.Processors = Environment.ProcessorCount;

            return settings;
        }
    }
}
