/*
 * Background worker that checks scheduled website audits once a minute and starts due ones by
 * creating a crawl for each, then records the outcome and the next run time on the audit. On
 * desktop a license check at startup can disable the worker for good, and every tick checks the
 * license again. On cloud, ticks stop once an expired license is past its grace period. One
 * database session, created in the constructor, serves every query and update. Dispose cancels an
 * internal token that the timer loop also checks.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAudits;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Abstractions.Auditing;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Queries;

namespace Dalrotix.WebsiteAuditor.Auditing;

public sealed class RecurrentAuditCreationHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// The check interval in minutes, so the first check runs one minute after startup.
    /// </summary>
    private const int CheckForNewRecurrentAuditsInterval = 1; //Minutes
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Shared by all ticks; every scheduled-audit query and update goes through this one session.
    /// </summary>
    private readonly IMainDatabaseSession _databaseSession;
    /// <summary>
    /// Cancelled by Dispose; the timer loop stops at its next tick once this is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// This flag and the next two keep repeated ticks from logging the same license warning again.
    /// </summary>
    private bool _invalidDesktopLicenseWarningLogged;
    private bool _invalidCloudLicenseWarningLogged;
    private bool _expiringCloudLicenseWarningLogged;
    private bool _isDisposed;

    public RecurrentAuditCreationHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;

        // Uses the shared static logger instead of one resolved from the service scope.
        _logger = LoggerInstance.LokiLogger.ForContext(GetType());
        _databaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationToken = _cancellationTokenSource.Token;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Recurrent Audit Service Starting");
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Recurrent Audit Service Stopping");
        return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Explicitly yield to free up the calling thread.
        // This method contains an asynchronous disposal operation (PeriodicTimer.WaitForNextTickAsync)
        // which must run on a thread pool thread, not the calling thread.
        await Task.Yield();
        
        _logger.Information("Recurrent Audit Service Started");
        
        // Create scope and resolve DalrotixConfig BEFORE the try block so it's available for CheckForRecurrentAuditsToStart
        using var scope = _serviceScopeFactory.CreateScope();
        var dalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();

        if (dalrotixConfig.IsDesktop)
        {
            var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
            var subscriptionLicense = licenseClient.GetSubscriptionLicense();
            // At startup, a missing, FreeTrial or Scheduling license ends ExecuteAsync before the
            // timer starts, so this run of the service never checks schedules.
            if (subscriptionLicense is null || subscriptionLicense.Type == LicenseType.FreeTrial || subscriptionLicense.Type == LicenseType.Scheduling)
            {
                _logger.Warning("Recurrent Audit Service Disabled for License");
                return;
            }
        }
        
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(CheckForNewRecurrentAuditsInterval));
        try
        {
            // The loop goes on only while the timer ticks and neither the host token nor the
            // internal token has been cancelled.
            while (await timer.WaitForNextTickAsync(stoppingToken)
                   && !stoppingToken.IsCancellationRequested
                   && !_cancellationToken.IsCancellationRequested)
            {
                // The check runs synchronously, so the next wait starts only after it completes.
                CheckForRecurrentAuditsToStart(dalrotixConfig);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Recurrent Audit Service Cancelled");
        }
        catch (ObjectDisposedException)
        {
            // Timer disposed during shutdown - this is expected and safe to ignore
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop, and no more checks run until the service starts
            // again.
            _logger.Error(ex, "Recurrent Audit Service Error");
        }
    }

    /// <summary>
    /// Stops the loop through Dispose, which cancels the internal token.
    /// </summary>
    public void Stop()
    {
        Dispose();
    }

    private void CheckForRecurrentAuditsToStart(DalrotixConfig dalrotixConfig)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        // Settings are read from a fresh scope on each tick.
        var settingsHelper = scope.ServiceProvider.GetRequiredService<SettingsHelper>();
        try
        {
            #region Checks

            if (dalrotixConfig.IsDesktop)
            {
                var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
                var subscriptionLicense = licenseClient.GetSubscriptionLicense();
                // Passes only for an Individual, Agency, Freelancer, Education or Scheduling
                // license on a machine whose status is Active or Cached; a null license fails.
                if (subscriptionLicense
                    is not {
                          Type:
                          LicenseType.Individual or LicenseType.Agency 
                              or LicenseType.Freelancer or LicenseType.Education 
                              or LicenseType.Scheduling
                      }
                    || licenseClient.UserMachineLicenseData.UserMachineStatus
                    is not (UserMachineStatus.Active or UserMachineStatus.Cached)
                    )
                {
                    // Logged on the first failing tick only; the flag is cleared on the next tick
                    // that passes.
                    if (!_invalidDesktopLicenseWarningLogged)
                    {
                        _logger.Warning("Failed Checking Recurrent Audits: License is is not valid");
                        _invalidDesktopLicenseWarningLogged = true;
                    }

                    return;
                }

                _invalidDesktopLicenseWarningLogged = false;
            }
            else
            {
                if (dalrotixConfig.IsCloud)
                {
                    var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
                    var subscriptionLicense = licenseClient.GetSubscriptionLicense();
                    // A cloud license without an expiry date is not restricted.
                    if (subscriptionLicense?.ExpiryDate is { } expiryDate)
                    {
                        // With expiry on day 10 and a grace period of 7 days, the grace period
                        // ends on day 17. On day 12 the warning reads day 2 of 7 with 5 days left;
                        // from day 18 schedules are skipped.
                        var gracePeriodEndDate = expiryDate.AddDays(dalrotixConfig.LicenseExpiredGracePeriodDays);
                        var currentDate = DateTime.Today;

                        if (currentDate > expiryDate && currentDate <= gracePeriodEndDate)
                        {
                            if (!_expiringCloudLicenseWarningLogged)
                            {
                                var daysInGracePeriod = (currentDate - expiryDate).Days;
                                var daysRemaining = (gracePeriodEndDate - currentDate).Days;

                                _logger.Warning(
                                    "Cloud license expired on {ExpiryDate}. Currently in grace period (day {DaysInGracePeriod} of {GracePeriodDays}). Audits will stop in {DaysRemaining} days",
                                    expiryDate, daysInGracePeriod, dalrotixConfig.LicenseExpiredGracePeriodDays, daysRemaining);
                                _expiringCloudLicenseWarningLogged = true;
                            }
                        }
                        else if (currentDate > gracePeriodEndDate)
                        {
                            // Past the grace period the warning is logged once and every tick
                            // returns before any schedule is read.
                            if (!_invalidCloudLicenseWarningLogged)
                            {
                                var daysOverGracePeriod = (currentDate - gracePeriodEndDate).Days;
                                _logger.Warning(
                                    "Cloud license expired on {ExpiryDate} and grace period ended on {GracePeriodEndDate}. Audits disabled ({DaysOverGracePeriod} days over grace period)",
                                    expiryDate, gracePeriodEndDate, daysOverGracePeriod);
                                _invalidCloudLicenseWarningLogged = true;
                            }

                            return;
                        }
                    }

                    _expiringCloudLicenseWarningLogged = false;
                    _invalidCloudLicenseWarningLogged = false;
                }
            }

            #endregion Checks

            // The query result is deserialized in full before it is counted and walked.
            var scheduledAudits = _databaseSession.Query(new GetScheduledAuditsQuery()).DeserializeAll();

            var scheduledAuditsCount = scheduledAudits.Count;
            if (scheduledAuditsCount > 0)
            {
                _logger.Information("{Count} Scheduled Audits Returned", scheduledAuditsCount);

                foreach (var scheduledAudit in scheduledAudits)
                {
                    _logger.Information(
                        "Processing {Interval} Scheduled Audit Id: {WebsiteAuditId} - {Url}",
                        scheduledAudit.ScheduledInterval,
                        scheduledAudit.Id,
                        scheduledAudit.Url);
                    
                    try
                    {
                        // An audit with no scheduled time is skipped and not saved.
                        if (!scheduledAudit.ScheduledDateTime.HasValue)
                        {
                            _logger.Warning("Scheduled Audit Id: {WebsiteAuditId} as a null ScheduledDateTime",
                                scheduledAudit.Id);
                            continue;
                        }

                        // A recurring audit whose last creation fell on its scheduled date or
                        // today has already run. Its next run is set and saved without creating a
                        // crawl.
                        if (scheduledAudit.ScheduledInterval != RecurrentAuditInterval.Once
                            &&
                            scheduledAudit is
                            { ScheduledLastCreated: not null, ScheduledDateTime: not null }
                            && (scheduledAudit.ScheduledDateTime.Value.Date
                                == scheduledAudit.ScheduledLastCreated.Value.Date
                                ||
                                scheduledAudit.ScheduledLastCreated.Value.Date == DateTime.Today
                            )
                        )
                        {
                            _logger.Warning("Scheduled Audit Id: {WebsiteAuditId} Already Created. Next Audit DateTime Set", scheduledAudit.Id);
                            scheduledAudit.ScheduledLastCreated = DateTime.Today;
                            scheduledAudit.SetNextRunDateTime();
                            UpdateScheduleAudit(scheduledAudit);
                            continue;
                        }
                        
                        var scheduledAuditDateTime = scheduledAudit.ScheduledDateTime.Value;
                        // Set to false below when the latest crawl was created on or after the
                        // scheduled date.
                        var runOnlyForExistingProject = true;
                        // True only for one-off audits; it suppresses the "No Longer Scheduled"
                        // log after their fields are cleared.
                        var isAfterProject = scheduledAudit.ScheduledInterval == RecurrentAuditInterval.Once;
                        if (scheduledAudit.ScheduledInterval != RecurrentAuditInterval.Once
                            && scheduledAudit.LatestWebsiteAuditCrawlId > 0)
                        {
                            // Looked up only for recurring audits that already have a crawl.
                            var lastCrawl = _databaseSession.Query(
                                new GetLatestWebsiteAuditCrawlByIdQuery(scheduledAudit.Id));

                            if (lastCrawl is not null)
                            {
                                lastCrawl.DeserializeAll();

                                // A crawl created on the scheduled day or later means the run has
                                // already happened. For example, scheduled for day 20 with a crawl
                                // created on day 20.
                                if (lastCrawl.Created.Date >= scheduledAuditDateTime.Date)
                                {
                                    _logger.Information("Scheduled Audit Id:{WebsiteAuditId} Already Run Today", scheduledAudit.Id);
                                    runOnlyForExistingProject = false;
                                }
                            }
                        }
                        
                        var settings = settingsHelper.Settings;
                        
                        // Because && binds tighter than ||, a one-off audit always runs. A
                        // recurring audit runs only if it has not already run, scheduled audits
                        // are enabled, and missed runs are allowed, the host is cloud, or the
                        // audit is due today.
                        if (scheduledAudit.ScheduledInterval == RecurrentAuditInterval.Once
                            || runOnlyForExistingProject && !settings.DisableScheduledAudits
                            && (settings.RunMissedScheduledAudits || dalrotixConfig.IsCloud
                                || scheduledAuditDateTime.Date == DateTime.Today))
                        {
                            // A run due today keeps its scheduled time; a missed run from an
                            // earlier day is stamped with the current time.
                            scheduledAudit.ScheduledDateTime = scheduledAuditDateTime.Date == DateTime.Today
                                ? scheduledAuditDateTime
                                : DateTime.Now;

                            //Create a new WebsiteAuditCrawl for this Scheduled WebsiteAudit
                            var websiteAuditManager = new WebsiteAuditManager(_logger, dalrotixConfig);
                            var websiteAuditManagerResult =
                                websiteAuditManager.CreateAuditForRecurringProject(scheduledAudit);

                            // On failure the error and today's date are recorded, and the next run
                            // is set if the audit is still scheduled. The audit is saved here, and
                            // continue skips the save at the end of the loop.
                            if (!websiteAuditManagerResult.IsSuccess || websiteAuditManagerResult.IsError)
                            {
                                var errorMessage = websiteAuditManagerResult.ErrorMessage ?? "Did not create audit";
                                _logger.Warning(
                                    "Error Creating WebsiteAuditCrawl for Scheduled Audit Id:{WebsiteAuditId}. Error: {ErrorMessage}",
                                    scheduledAudit.Id, websiteAuditManagerResult.ErrorMessage);
                                scheduledAudit.ScheduledErrorMessage = errorMessage;
                                scheduledAudit.ScheduledLastCreated = DateTime.Today;
                                if (scheduledAudit.Scheduled)
                                {
                                    scheduledAudit.SetNextRunDateTime();
                                }
                                UpdateScheduleAudit(scheduledAudit);
                                continue;
                            }

                            if (scheduledAudit.ScheduledInterval == RecurrentAuditInterval.Once)
                            {
                                // A one-off audit becomes a start-now audit with its schedule
                                // fields cleared, so Scheduled is false and no next run is
                                // computed.
                                scheduledAudit.ScheduledStartNow = true;
                                scheduledAudit.Scheduled = false;
                                scheduledAudit.ScheduledDateTime = null;
                                scheduledAudit.ScheduledLastCreated = null;
                                scheduledAudit.ScheduledInterval = null;
                            }
                            else
                            {
                                scheduledAudit.ScheduledLastCreated = DateTime.Today;
                            }

                            scheduledAudit.ScheduledStatus = RecurrentAuditStatus.Scheduled;
                        }
                        else
                        {
                            // Reached when the run was skipped. The audit stays Scheduled if
                            // missed runs are allowed or the host is cloud, and is marked Missed
                            // otherwise.
                            scheduledAudit.ScheduledStatus =
                                settings.RunMissedScheduledAudits || dalrotixConfig.IsCloud
                                    ? RecurrentAuditStatus.Scheduled
                                    : RecurrentAuditStatus.Missed;
                        }

                        if (scheduledAudit.Scheduled)
                        {
                            //Now update this WebsiteAudit with the next Scheduled DateTime
                            scheduledAudit.SetNextRunDateTime();
                            // Logs whatever SetNextRunDateTime left in ScheduledDateTime.
                            _logger.Information(
                                "Scheduled Audit Id: {WebsiteAuditId} Next Audit DateTime Set to {ScheduledDateTime}",
                                scheduledAudit.Id, scheduledAudit.ScheduledDateTime);
                        }
                        else if(!isAfterProject)
                        {
                            _logger.Information("Scheduled Audit Id: {WebsiteAuditId} No Longer Scheduled",
                                scheduledAudit.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error Updating Scheduling Audit Id: {WebsiteAuditId}", scheduledAudit.Id);
                        // The error text is kept on the audit and saved by the update just after.
                        scheduledAudit.ScheduledErrorMessage = ex.ToString();
                    }

                    // Every audit that reaches this line is saved once, including after an
                    // exception in its processing.
                    UpdateScheduleAudit(scheduledAudit);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside a single audit, such as the scheduled-audit query itself.
            _logger.Error(ex, "Error Checking New Scheduled Audits");
        }
    }

    private void UpdateScheduleAudit(WebsiteAudit scheduledAudit)
    {
        // Serialized first so the update command writes the changes made above.
        scheduledAudit.Serialize();
        _databaseSession.ExecuteCommand(
            new UpdateWebsiteAuditCommand(scheduledAudit));
    }


    public override void Dispose()
    {
        // Repeated calls, such as Stop followed by the host's Dispose, do nothing after the first.
        if (_isDisposed)
        {
            return;
        }

        try
        {
            // Marked disposed before cancelling, so a call made while cancelling does not run this
            // twice.
            _isDisposed = true;
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs even if cancelling or disposing the token source threw.
            base.Dispose();
        }
    }

}
