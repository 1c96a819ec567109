using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Breadcrumbs;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Hints;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor;
using Serilog;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.Migrations;

public static class TableUpdater
{
    public static void UpdateMainDatabase(ILogger logger, IDbConnection connection, IDbTransaction transaction)
    {
        Update<Settings>(logger, connection, transaction);

        Update<WebsiteAudit>(logger, connection, transaction);
        Update<WebsiteAuditCrawl>(logger, connection, transaction);
        Update<GoogleAccount>(logger, connection, transaction);
        Update<UserAgent>(logger, connection, transaction);
        Update<WebsiteAuditHistoricalData>(logger, connection, transaction);
    }

    public static void UpdateProjectDatabase(ILogger logger, IDbConnection connection, IDbTransaction transaction)
    {
        Update<PageToCrawl>(logger, connection, transaction);
        Update<UrlResource>(logger, connection, transaction);
        Update<Resource>(logger, connection, transaction);
        Update<Link>(logger, connection, transaction);

        Update<WebsiteAuditCrawl>(logger, connection, transaction);
        Update<WebsiteAudit>(logger, connection, transaction);

        Update<GoogleSearchConsoleData>(logger, connection, transaction);
        Update<HintStatisticsData>(logger, connection, transaction);
        Update<HistoricalHintData>(logger, connection, transaction);
        Update<ParsedScript>(logger, connection, transaction);
        Update<ParsedStyleSheet>(logger, connection, transaction);
        Update<XmlSitemap>(logger, connection, transaction);
        Update<XmlSitemapUrl>(logger, connection, transaction);
        Update<StructuredDataObject>(logger, connection, transaction);
        Update<StructuredDataProperty>(logger, connection, transaction);
        Update<WebsiteAnalysis>(logger, connection, transaction);
        Update<NearDuplicateContent>(logger, connection, transaction);
        Update<HtmlTemplate>(logger, connection, transaction);
        Update<Breadcrumb>(logger, connection, transaction);
        Update<GaUrlData>(logger, connection, transaction);
        Update<UrlResourcePath>(logger, connection, transaction);
        Update<WebsiteAuditor.HtmlData.Html>(logger, connection, transaction);
        Update<RateLimitRetry>(logger, connection, transaction);
        Update<RateLimitRecoveryCheckpoint>(logger, connection, transaction);
    }

    /// <summary>
    /// Reads the table's current columns, then issues one ALTER TABLE ADD COLUMN for each property
    /// whose name is absent and whose type maps to a SQLite type.
    /// </summary>
    public static void Update<T>(ILogger logger, IDbConnection connection, IDbTransaction transaction)
    {
        const string columnQuery = "PRAGMA table_info({0});";

        var type = typeof(T);
        var tableName = type.Name;

        try
        {
            var sql = string.Format(columnQuery, tableName);

            // Ordinal comparison means a column counts as present only when its name has the
            // property name's exact casing.
            var existingProperties = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var columnCommand = connection.CreateCommand())
            {
                columnCommand.CommandText = sql;
                using var dataReader = columnCommand.ExecuteReader();

                while (dataReader.Read())
                {
                    // In table_info rows, ordinal 1 is the column name and ordinal 2 is its
                    // declared type.
                    var columnName = dataReader.GetString(1);
                    // Guards against a repeated name, so Add cannot throw on a duplicate key.
                    if (!existingProperties.ContainsKey(columnName))
                        existingProperties.Add(columnName, dataReader.GetString(2));
                }
            }

            // now look to see if there's anything missing
            var properties = type.GetProperties().ToList();
            // Properties of every kind are visited, but only a missing column whose type matches a
            // branch below leads to a statement.
            foreach (var propertyInfo in properties)
            {
                // sneaky way to skip Id property on main class
                if (string.Equals(propertyInfo.Name, "Id", StringComparison.Ordinal))
                {
                    // Id is never added here, even when the table lacks it.
                    continue;
                }

                var propType = propertyInfo.PropertyType;

                if (!existingProperties.ContainsKey(propertyInfo.Name))
                {
                    if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        // Unwraps Nullable<T>, so int? maps to INTEGER just as int does. The added
                        // column carries no NOT NULL in either case.
                        propType = propType.GetGenericArguments()[0];
                    }

                    try
                    {
                        // The type checks are separate ifs, but the sets they test do not overlap,
                        // so at most one ALTER runs per property. Types such as Guid or byte[]
                        // match none and add nothing.
                        if (propType == typeof(string))
                        {
                            connection.Execute($"ALTER TABLE {type.Name} ADD COLUMN '{propertyInfo.Name}' TEXT");
                        }

                        if (propType == typeof(DateTime))
                        {
                            connection.Execute($"ALTER TABLE {type.Name} ADD COLUMN '{propertyInfo.Name}' DATETIME");
                        }

                        if (propType == typeof(double) || propType == typeof(decimal) || propType == typeof(float))
                        {
                            connection.Execute($"ALTER TABLE {type.Name} ADD COLUMN '{propertyInfo.Name}' REAL");
                        }

                        // A concrete enum's BaseType is System.Enum, so enum properties are stored
                        // as INTEGER, as bool is.
                        if (propType == typeof(int) || propType == typeof(long) || propType == typeof(Enum) || propType.BaseType == typeof(Enum) || propType == typeof(bool))
                        {
                            connection.Execute($"ALTER TABLE {type.Name} ADD COLUMN '{propertyInfo.Name}' INTEGER", transaction);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only this one column is skipped; the loop goes on with the remaining
                        // properties.
                        logger.Warning(ex, "Error adding column {Column} to table {Table}", propertyInfo.Name, tableName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when reading the column list fails, which abandons this table, while the
            // calling method goes on to the next type.
            logger.Warning(ex, "Error updating table {Table}", tableName);
        }
    }
}
