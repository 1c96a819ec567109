/*
 * Runs the desktop database upgrade by choosing scripts through name-prefix filters, one set for
 * updates and one for maintenance, and passing both sets with the connection string to the base
 * class's RunUpdater.
 */
using DbUp.Builder;
using DbUp.Engine;
using Serilog;
using Dalrotix.Upgrade;
using System;
using System.Collections.Generic;

namespace Dalrotix.Desktop.Core.Upgrades;

public sealed class DesktopUpgrader : BaseUpgrader<DesktopUpgrader>
{
    public DesktopUpgrader(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// This override adds nothing to the builder.
    /// </summary>
    public override void AddScripts(UpgradeEngineBuilder builder)
    {
    }

    public override bool Upgrade(string connectionString)
    {
        // A script name matches when it starts with either prefix; ordinal comparison keeps the
        // match case-sensitive and culture-independent.
        IEnumerable<Func<string, bool>> updateScriptFilters = new List<Func<string, bool>>
        {
            script => script.StartsWith("Dalrotix.Cloud.Core.Upgrades.Scripts.Updates.", StringComparison.Ordinal),
            script => script.StartsWith("Dalrotix.Cloud.Core.Upgrades.IScripts.Updates.", StringComparison.Ordinal)
        };

        IEnumerable<Func<string, bool>> maintenanceScriptFilters = new List<Func<string, bool>>
        {
            script => script.StartsWith("Dalrotix.Cloud.Core.Upgrades.Scripts.Maintenance.", StringComparison.Ordinal),
            script => script.StartsWith("Dalrotix.Cloud.Core.Upgrades.IScripts.Maintenance.", StringComparison.Ordinal)
        };

        return RunUpdater(connectionString, updateScriptFilters, maintenanceScriptFilters);
    }
}
