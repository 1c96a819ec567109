/*
 * Runs the migrations found in an assembly against a SQLite3 database, once per module name, in
 * list order. Up logs any failure with the connection string and returns, while Updates lets the
 * same failure reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Serilog;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Data
{
    internal static class DatabaseMigrator
    {
        public static void Up(ILogger logger, string connectionString, List<string> modulesList, Assembly assembly = null)
        {
            try
            {
                // An empty list is refused like a null one; inside Up that exception is logged
                // rather than thrown.
                if (modulesList == null || modulesList.Count == 0)
                {
                    throw new ArgumentNullException(nameof(modulesList));
                }

                if (assembly == null)
                {
                    // With no assembly given, migrations are looked up in the assembly holding
                    // this class.
                    assembly = Assembly.GetExecutingAssembly();
                }

                var options = new MigrationOptions();
                options.SupportedPlatforms.Clear();
                options.SupportedPlatforms.Add(DbPlatform.SQLite3);

                for (var i = 0; i < modulesList.Count; i++)
                {
                    var module = modulesList[i];
                    // Each module gets its own Migrator on the same connection string; since the
                    // loop sits inside the try, a failing module stops every module after it.
                    var migrator = new Migrator(connectionString, DbPlatform.SQLite3, module);
                    migrator.MigrateAll(assembly);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "DatabaseMigrator Error: {DataSource}", connectionString);
            }
        }

        public static void Updates(string connectionString, List<string> modulesList, Assembly assembly = null)
        {
            if (modulesList == null || modulesList.Count == 0)
            {
                throw new ArgumentNullException(nameof(modulesList));
            }

            if (assembly == null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }

            var options = new MigrationOptions();
            options.SupportedPlatforms.Clear();
            options.SupportedPlatforms.Add(DbPlatform.SQLite3);

            for (var i = 0; i < modulesList.Count; i++)
            {
                var module = modulesList[i];
                var migrator = new Migrator(connectionString, DbPlatform.SQLite3, module);
                migrator.MigrateAll(assembly);
            }
        }
    }
}
