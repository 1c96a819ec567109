/*
 * Upgrades a SQLite database with DbUp using SQL scripts embedded in the assembly of TApplication.
 * A subclass implements Upgrade and calls RunUpdater with two lists of name filters. Update
 * filters register run-once scripts, maintenance filters register run-always scripts, and each
 * filter gets its own run group in list order. AddScripts then lets the subclass add more sources
 * before the engine is built and run. Any failure is logged and returned as false instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DbUp;
using DbUp.Builder;
using DbUp.Engine;
using Serilog;

namespace Dalrotix.Upgrade
{
public abstract class BaseUpgrader<TApplication> : IUpgrader
{
    private readonly ILogger _logger;

    public ILogger Logger => _logger;

    public abstract void AddScripts(UpgradeEngineBuilder builder);
    public abstract bool Upgrade(string connectionString);

    public BaseUpgrader(ILogger logger)
    {
        // Tags every log entry with the concrete subclass type instead of the base class.
        _logger = logger.ForContext(GetType());
    }

    public bool RunUpdater(string connectionString, IEnumerable<Func<string, bool>> updateScripts, IEnumerable<Func<string, bool>> maintenanceScripts)
    {
        _logger.Information("Upgrading application...");

        try
        {
            Assembly assembly = typeof(TApplication).Assembly;

            UpgradeEngineBuilder upgrade = DeployChanges.To.SqliteDatabase(connectionString);

            // One counter spans both loops so that each filter gets a distinct RunGroupOrder. For
            // example, two update filters and one maintenance filter give groups 1, 2 and 3, so
            // run-once scripts are ordered before run-always ones.
            var scriptsPerformed = 0;

            foreach (var filter in updateScripts)
            {
                scriptsPerformed++;

                upgrade = upgrade.WithScriptsEmbeddedInAssembly(assembly, filter, new SqlScriptOptions
                {
                    ScriptType = DbUp.Support.ScriptType.RunOnce,
                    RunGroupOrder = scriptsPerformed
                });
            }

            foreach (var filter in maintenanceScripts)
            {
                scriptsPerformed++;

                upgrade = upgrade.WithScriptsEmbeddedInAssembly(assembly, filter, new SqlScriptOptions
                {
                    ScriptType = DbUp.Support.ScriptType.RunAlways,
                    RunGroupOrder = scriptsPerformed
                });
            }

            // Runs after the built-in filters so that the subclass adds its sources to the same
            // builder before Build.
            AddScripts(upgrade);

            upgrade = upgrade.LogToConsole();

            var engine = upgrade.Build();

            _logger.Information("Upgrading application: Discovered {Count} Scripts", engine.GetDiscoveredScripts().Count);

            // DbUp reports script failures through the result, while exceptions from building or
            // discovery reach the catch below, and both paths return false.
            var result = engine.PerformUpgrade();

            if (!result.Successful)
            {
                _logger.Error(result.Error, "Upgrade failed for {ApplicationName}", typeof(TApplication).Name);
                return false;
            }

            foreach (var s in result.Scripts)
            {
                _logger.Information("Upgrading application: {ScriptName} - {ScriptType}", s.Name, s.SqlScriptOptions.ScriptType);
            }

            _logger.Information("Upgrading application was successful.");

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Upgrade failed for {ApplicationName}", typeof(TApplication).Name);
        }

        return false;
    }
}

/// <summary>
/// Carries only a connection string, which stays null when unset.
/// </summary>
public sealed class UpgraderOptions
{
    public string? ConnectionString { get; set; }
}
}
