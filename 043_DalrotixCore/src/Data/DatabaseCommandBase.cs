using System.Data;
using Dalrotix.Core.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Data;

/// <summary>
/// Every command gets the same shared logger when it is constructed, before any subclass
/// constructor body runs.
/// </summary>
public abstract class DatabaseCommandBase : IDatabaseCommand
{
	public Serilog.ILogger Logger { get; }

	protected DatabaseCommandBase()
	{
		Logger = LoggerInstance.LokiLogger;
	}

	public abstract void Execute(IDbConnection connection, IDbTransaction transaction);
}
