/*
 * Builds and runs a DbUp migration against a SQLite connection string, using SQL scripts embedded
 * in the assembly of TApplication. Callers pass name filters: each update filter becomes a
 * run-once group, and each maintenance filter becomes a run-always group ordered after every
 * update group. Subclasses can register more scripts through AddScripts before the engine is
 * built. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DbUp.Engine;
using DbUp.Support;

namespace Dalrotix.Upgrade;

public abstract class BaseUpgrader<TApplication> : IUpgrader
{
	private readonly Serilog.ILogger _logger;

	public Serilog.ILogger Logger => _logger;

	public abstract void AddScripts(DbUp.Builder.UpgradeEngineBuilder builder);

	public abstract bool Upgrade(string connectionString);

	public BaseUpgrader(Serilog.ILogger logger)
	{
		_logger = logger;
	}

	public bool RunUpdater(string connectionString, List<Func<string, bool>> updateScripts, List<Func<string, bool>> maintenanceScripts)
	{
		_logger.Information("[BaseUpgrader.RunUpdater] Upgrading application...");

		try
		{
			var assembly = typeof(TApplication).Assembly;
			var upgradeBuilder = DbUp.DeployChanges.To.SqliteDatabase(connectionString);

			// Each filter gets its own group number starting at 1, so two update filters and one
			// maintenance filter give groups 1, 2 and 3, executed in that order.
			var runGroupOrder = 0;
			for (int i = 0; i < updateScripts.Count; i++)
			{
				runGroupOrder++;
				Func<string, bool> updateScript = updateScripts[i];

				// DbUp records run-once scripts in its journal and skips them on later upgrades.
				upgradeBuilder = upgradeBuilder.WithScriptsEmbeddedInAssembly(assembly, updateScript, new SqlScriptOptions { ScriptType = ScriptType.RunOnce, RunGroupOrder = runGroupOrder });
			}

			for (int i = 0; i < maintenanceScripts.Count; i++)
			{
				runGroupOrder++;
				Func<string, bool> maintenanceScript = maintenanceScripts[i];

				// Run-always scripts execute on every upgrade, even if already journaled.
				upgradeBuilder = upgradeBuilder.WithScriptsEmbeddedInAssembly(assembly, maintenanceScript, new SqlScriptOptions { ScriptType = ScriptType.RunAlways, RunGroupOrder = runGroupOrder });
			}

			// The subclass hook gets this builder before Build, so whatever it registers joins
			// this run.
			AddScripts(upgradeBuilder);

			upgradeBuilder = upgradeBuilder.LogToConsole();
			var upgrader = upgradeBuilder.Build();

			_logger.Information("[BaseUpgrader.RunUpdater] Upgrading application: Discovered {Count} Scripts", upgrader.GetDiscoveredScripts().Count);

			var result = upgrader.PerformUpgrade();

			if (!result.Successful)
			{
				// Only the error message is logged, not the stack trace.
				_logger.Error("[BaseUpgrader.RunUpdater] Upgrading application failed. {Reason}", result.Error.Message);
				return false;
			}

			foreach (var script in result.Scripts)
			{
				_logger.Information("[BaseUpgrader.RunUpdater] Upgrading application: {ScriptName} - {ScriptType}", script.Name, script.SqlScriptOptions.ScriptType);
			}

			_logger.Information("[BaseUpgrader.RunUpdater] Upgrading application was successful.");
			return true;
		}
		catch (Exception ex)
		{
			// Exceptions from building or running the engine are logged here, and the method then
			// returns false.
			_logger.Error(ex, "[BaseUpgrader.RunUpdater] An error occured while upgrading application.");
		}

		return false;
	}
}
