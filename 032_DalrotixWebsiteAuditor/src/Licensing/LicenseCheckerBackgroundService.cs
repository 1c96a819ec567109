/*
 * Runs a desktop-only license recheck every six hours for the lifetime of the host and records the
 * outcome as flags on the shared Settings object instead of throwing. ExecuteAsync creates one
 * scope that lives as long as the loop, and each tick passes that scope to CheckForValidLicense.
 * CheckForValidLicense reads the settings and, only for a signed-in user with a subscription
 * license, calls CheckForValidLicenses, which refreshes the licenses and sets the failure fields.
 */
using Dalrotix.Configuration;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.WebsiteAuditor.Licensing;

public sealed class LicenseCheckerBackgroundService : BackgroundService
{
	/// <summary>
	/// Interval in hours, read by TimeSpan.FromHours when the timer is built.
	/// </summary>
	private const int LicenseCheckInterval = 6;

	private readonly IServiceScopeFactory _serviceScopeFactory;

	public LicenseCheckerBackgroundService(IServiceScopeFactory serviceScopeFactory)
	{
		_serviceScopeFactory = serviceScopeFactory;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// A single scope serves every tick, so services resolved through it stay the same
		// instances between checks.
		using var scope = _serviceScopeFactory.CreateScope();
		var logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>().ForContext(GetType());

		var dalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
		if (dalrotixConfig.IsRunningInDocker)
		{
			logger.Information("Cloud instance, skipping license check");
			return;
		}

		using var timer = new PeriodicTimer(TimeSpan.FromHours(LicenseCheckInterval));
		try
		{
			// WaitForNextTickAsync first completes one full interval after start, so the first
			// check runs six hours in, not at startup.
			while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
			{
				CheckForValidLicense(scope, logger);
			}
		}
		catch (OperationCanceledException)
		{
			// Expected during graceful shutdown — the host cancelled the stopping token.
		}
		catch (ObjectDisposedException)
		{
			// The PeriodicTimer or the scope was disposed while a tick was awaiting. Treat as a normal shutdown.
			return;
		}
		catch (Exception ex)
		{
			// CheckForValidLicenses catches its own errors, so this only sees failures such as a
			// service that cannot be resolved; the loop has already ended by then and no further
			// checks run.
			logger.Error(ex, "Error occurred whilst checking for a valid license");
		}

		logger.Information("Stopping LicenseCheckerBackgroundService");
	}

	private static void CheckForValidLicense(IServiceScope serviceScope, Serilog.ILogger logger)
	{
		logger.Information("Checking license");
		var licenseClientContext = serviceScope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
		Settings settings = serviceScope.ServiceProvider.GetRequiredService<SettingsHelper>().Settings;
		// A null Settings makes the lifted comparison false, so the check is skipped in the same
		// way as when the ids are zero.
		if (settings?.UserId > 0 && settings.SubscriptionLicenseId > 0)
		{
			CheckForValidLicenses(settings, licenseClientContext, logger);
		}
	}

	internal static void CheckForValidLicenses(Settings settings, ILicenseClientContext licenseClientContext, Serilog.ILogger logger)
	{
		try
		{
			UserMachineLicenseData userMachineLicenseData = licenseClientContext.TryRefreshUsersSubscriptionLicenses();
			// Any license that is neither Cloud nor None passes; a null result counts as no
			// license. Passing leaves the existing failure flags as they were.
			if (userMachineLicenseData != null && userMachineLicenseData.Licenses.Any((l) => l.Type != LicenseType.Cloud && l.Type != LicenseType.None))
			{
				return;
			}
			// Only the first failure reason is kept while the flag stays set.
			if (!settings.LicenseCheckFailed)
			{
				settings.LicenseCheckFailed = true;
				settings.LicenseCheckedFailedReason = "No Desktop or Server licenses found";
			}
		}
		catch (Exception ex)
		{
			settings.LicenseServerConnectionFailed = true;
			settings.LicenseCheckFailed = true;
			settings.LicenseCheckedFailedReason = ex.Message;
			logger.Warning(ex, "Error occurred whilst checking if User {UserId} has a valid license", settings.UserId);
		}
	}
}
