using Dalrotix.Core.Data.Migsharp.Process;
using Dalrotix.Core.Data.Migsharp.Providers;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// Simple contract for runtime configuration.  It must be able to create connections, validate that migrations can
/// be run and provide a SQL dispatcher.
/// </summary>
public interface IRuntimeConfiguration
{
	/// <summary>
	/// Provides access to information about the underlying provider.
	/// </summary>
	ProviderInfo ProviderInfo
	{
		// Every member is get-only, so a configuration cannot be changed through this interface.
		get;
	}

	/// <summary>
	/// Provides access to information about the underlying connection such as connection string.
	/// </summary>
	ConnectionInfo ConnectionInfo
	{
		get;
	}

	/// <summary>
	/// Provides access to the connection factory.
	/// </summary>
	IDbConnectionFactory ConnectionFactory
	{
		get;
	}

	/// <summary>
	/// Provides access to the migration validator.
	/// </summary>
	IValidator Validator
	{
		// The validator sits beside the SQL dispatcher, so one configuration supplies both
		// checking and execution.
		get;
	}

	/// <summary>
	/// Provides access to the SQL Dispatcher.
	/// </summary>
	ISqlDispatcher SqlDispatcher
	{
		get;
	}
}
