/*
 * Every minute, turns due scheduled website audits into new crawl jobs and moves each schedule
 * forward. On desktop installs, ExecuteAsync first requires a paid subscription license, then
 * ticks a one-minute timer. Each tick calls CheckForRecurrentAuditsToStart, which rechecks the
 * license: machine status on desktop, expiry plus grace period on cloud. It then loads scheduled
 * audits, decides per audit whether to run, skip or mark it missed, and saves each one through
 * UpdateScheduleAudit. Every tick shares the single database session opened in the constructor,
 * and Dispose, also reached through Stop, cancels an internal token that ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Configuration;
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
    /// The first check happens one minute after the timer is created, not immediately.
    /// </summary>
    private const int CheckForNewRecurrentAuditsInterval = 1; // minutes

    /// <summary>
    /// Taken from the static LoggerInstance rather than from dependency injection.
    /// </summary>
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Opened once at construction and reused by every tick for both the query and the updates.
    /// </summary>
    private readonly IMainDatabaseSession _databaseSession;
    /// <summary>
    /// Cancelled by Dispose; its token is checked next to stoppingToken in the loop condition.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Set when the invalid desktop license warning is logged, so it appears once per run of
    /// failing checks; cleared when a check passes.
    /// </summary>
    private bool _invalidDesktopLicenseWarningLogged;
    
    /// <summary>
    /// Same once-only pattern for the fatal log after the cloud grace period ends.
    /// </summary>
    private bool _invalidCloudLicenseFatalLogged;
    private bool _expiringCloudLicenseWarningLogged;

    /// <summary>
    /// Lets Dispose cancel and release the token source only once.
    /// </summary>
    private bool _isDisposed;

    public RecurrentAuditCreationHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _logger = LoggerInstance.LokiLogger;
        _databaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        _cancellationTokenSource = new CancellationTokenSource();
        // Cached so the loop and ThrowIfCancellationRequested read the token without touching the
        // source, which Dispose disposes.
        _cancellationToken = _cancellationTokenSource.Token;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.Information("[RecurrentAuditCreationHostedService.StartAsync] Recurrent Audit Service Starting");
        return base.StartAsync(cancellationToken);
    }
    
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("[RecurrentAuditCreationHostedService.StopAsync] Recurrent Audit Service Stopping");
        // The base StopAsync cancels stoppingToken, which ends the timer wait in ExecuteAsync.
        return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Lets StartAsync return before the scope and license work run.
        await Task.Yield();
        
        _logger.Information("[RecurrentAuditCreationHostedService.ExecuteAsync] Recurrent Audit Service Started");

        // This scope lives for the whole of ExecuteAsync, so dalrotixConfig resolved from it is
        // reused by every tick.
        using var scope = _serviceScopeFactory.CreateScope();

        var dalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();

        // Only desktop installs are gated at startup; cloud installs go straight to the timer.
        if (dalrotixConfig.IsDesktop)
        {
            var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
            var subLicense = licenseClient.GetSubscriptionLicense();

            // Only desktop users on paid plans can schedule re-crawls
            if (subLicense is null or { Type: LicenseType.None or LicenseType.Trial })
            {
                // Returning ends ExecuteAsync, and nothing in this class restarts the loop. Note
                // that Trial is rejected here, although the per-tick check accepts Trial and
                // Grace.
                _logger.Warning("[RecurrentAuditCreationHostedService.ExecuteAsync] Recurrent Audit Service Disabled for License");
                return;
            }
        }
        
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(CheckForNewRecurrentAuditsInterval));

        try
        {
            // The loop ends on host stop, on internal cancellation from Dispose, or when the timer
            // is disposed and WaitForNextTickAsync returns false.
            while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested &&
                   !_cancellationToken.IsCancellationRequested)
            {
                // Runs synchronously inside the loop, so a slow check delays the next tick instead
                // of overlapping with it.
                CheckForRecurrentAuditsToStart(dalrotixConfig);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown throws here from WaitForNextTickAsync.
            _logger.Information("[RecurrentAuditCreationHostedService.ExecuteAsync] Recurrent Audit Service Cancelled");
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Other errors end the loop for good; nothing is rethrown, so the task completes
            // normally.
            _logger.Error(ex, "[RecurrentAuditCreationHostedService.ExecuteAsync] Recurrent Audit Service Error");
        }
    }

    /// <summary>
    /// Disposing cancels the internal token, which stops the loop at its next condition check.
    /// </summary>
    public void Stop() => Dispose();

    private void CheckForRecurrentAuditsToStart(DalrotixConfig dalrotixConfig)
    {
        // A new scope per tick gives fresh SettingsHelper and license client instances for each
        // check.
        using var scope = _serviceScopeFactory.CreateScope();

        // Resolved outside the try, so a resolution failure reaches ExecuteAsync's catch and ends
        // the loop.
        var settingsHelper = scope.ServiceProvider.GetRequiredService<SettingsHelper>();
        try
        {
            if (dalrotixConfig.IsDesktop)
            {
                var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
                var subLicense = licenseClient.GetSubscriptionLicense();
                
                // A null license fails this pattern. Both a listed plan type and a Valid or
                // SubscriptionExpiryPending machine status are required.
                if (subLicense is
                    {
                        Type: LicenseType.Standard or LicenseType.Professional or LicenseType.Elite or
                        LicenseType.Trial or LicenseType.Grace
                    } && (licenseClient.UserMachineLicenseData.UserMachineStatus is
                              UserMachineStatus.Valid or UserMachineStatus.SubscriptionExpiryPending))
                {
                    // Clearing the flag lets a later lapse be logged again.
                    _invalidDesktopLicenseWarningLogged = false;
                }
                else
                {
                    if (!_invalidDesktopLicenseWarningLogged)
                    {
                        _logger.Warning("[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Failed Checking Recurrent Audits: License is is not valid");
                        _invalidDesktopLicenseWarningLogged = true;
                    }
                    
                    // Skips this tick only; the check repeats on the next minute.
                    return;
                }
            }
            else if (dalrotixConfig.IsCloud)
            {
                var licenseClient = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
                var subLicense = licenseClient.GetSubscriptionLicense();

                // A cloud license with no expiry date, or no license at all, skips the date checks
                // and goes on to run audits.
                if (subLicense?.ExpiryDate != null)
                {
                    var expiryDate = subLicense.ExpiryDate.Value;
                    // With expiry day D and 7 grace days, the grace end is D+7. On D+3 the license
                    // is in grace, with day 3 used and 4 remaining. On D+8 audits stop, 1 day
                    // over.
                    var gracePeriodEnd = expiryDate.AddDays(dalrotixConfig.LicenseExpiredGracePeriodDays);
                    var today = DateTime.Today;

                    // If expiryDate has no time part, the grace window excludes the expiry day and
                    // includes the last grace day.
                    if (today > expiryDate && today <= gracePeriodEnd)
                    {
                        if (!_expiringCloudLicenseWarningLogged)
                        {
                            var daysInGracePeriod = (today - expiryDate).Days;
                            var daysRemaining = (gracePeriodEnd - today).Days;
                            
                            _logger.Warning("[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Cloud license expired on {ExpiryDate}. Currently in grace period (day {DaysInGracePeriod} of {GracePeriodDays}). Audits will stop in {DaysRemaining} days", 
                                expiryDate.ToString("yyyy-MM-dd"), daysInGracePeriod, dalrotixConfig.LicenseExpiredGracePeriodDays, daysRemaining);
                            _expiringCloudLicenseWarningLogged = true;
                        }
                    }
                    else if (today > gracePeriodEnd)
                    {
                        if (!_invalidCloudLicenseFatalLogged)
                        {
                            var daysOverGracePeriod = (today - gracePeriodEnd).Days;
                            
                            _logger.Fatal("[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Cloud license expired on {ExpiryDate} and grace period ended on {GracePeriodEndDate}. Audits disabled ({DaysOverGracePeriod} days over grace period)", 
                                expiryDate.ToString("yyyy-MM-dd"), gracePeriodEnd.ToString("yyyy-MM-dd"), daysOverGracePeriod);
                            _invalidCloudLicenseFatalLogged = true;
                        }
                        
                        // After the grace period, no scheduled audits are processed on this tick.
                        return;
                    }
                }

                // Reached with no expiry date, before expiry, or within grace; both cloud flags
                // are cleared here.
                _expiringCloudLicenseWarningLogged = false;
                _invalidCloudLicenseFatalLogged = false;
            }

            var scheduledAudits =
                _databaseSession
                    .Query(new GetScheduledAuditsQuery())
                    .DeserializeAll();

            // A count of zero skips the loop and its logging.
            var scheduledAuditsCount = scheduledAudits.Count;

            if (scheduledAuditsCount > 0)
            {
                _logger.Information("[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] {Count} Scheduled Audits Returned", scheduledAuditsCount);

                // Each audit has its own try and is saved at the end of its iteration, so one bad
                // audit does not block the others.
                foreach (var scheduledAudit in scheduledAudits)
                {
                    _logger.Information(
                        "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Processing {Interval} Scheduled Audit Id: {AuditId} - {Url}",
                        scheduledAudit.ScheduledInterval, scheduledAudit.Id, scheduledAudit.Url);

                    try
                    {
                        var scheduledDateTimeNullable = scheduledAudit.ScheduledDateTime;
                        
                        // continue also skips the final save, so the audit is left unchanged and
                        // returns on the next tick.
                        if (scheduledDateTimeNullable == null)
                        {
                            _logger.Warning(
                                "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Scheduled Audit Id: {AuditId} as a null ScheduledDateTime",
                                scheduledAudit.Id);
                            
                            continue;
                        }
                        
                        var scheduledDateTime = scheduledDateTimeNullable.Value;

                        // Blocks a second creation on the same day. For example, a non-ASAP audit
                        // scheduled for Monday whose ScheduledLastCreated is Monday only has its
                        // next run time advanced.
                        if (scheduledAudit.ScheduledInterval != RecurrentAuditInterval.ASAP && 
                            scheduledAudit.ScheduledLastCreated != null && 
                            (scheduledAudit.ScheduledDateTime?.Date == scheduledAudit.ScheduledLastCreated.Value.Date || 
                             scheduledAudit.ScheduledLastCreated.Value.Date == DateTime.Today))
                        {
                            _logger.Warning(
                                "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Scheduled Audit Id: {AuditId} Already Created. Next Audit DateTime Set",
                                scheduledAudit.Id);

                            scheduledAudit.ScheduledLastCreated = DateTime.Today;
                            scheduledAudit.SetNextRunDateTime();

                            // Saved here because continue bypasses the save at the end of the
                            // loop.
                            UpdateScheduleAudit(scheduledAudit);
                            
                            continue;
                        }

                        var canRunScheduledAudit = true;

                        var isASAP = scheduledAudit.ScheduledInterval == RecurrentAuditInterval.ASAP;
                        
                        // For recurring audits that already have a crawl, a latest crawl created
                        // on or after the scheduled date blocks another run.
                        if (!isASAP && scheduledAudit.LatestWebsiteAuditCrawlId > 0)
                        {
                            var latestWebUsageAccessSchedule = _databaseSession
                                .Query(new GetLatestWebsiteAuditCrawlByIdQuery(scheduledAudit.Id));

                            latestWebUsageAccessSchedule?.DeserializeAll();

                            if (latestWebUsageAccessSchedule is not null && (latestWebUsageAccessSchedule.Created.Date >= scheduledDateTime.Date))
                            {
                                _logger.Information(
                                    "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Scheduled Audit Id:{id} Already Run Today",
                                    scheduledAudit.Id);

                                canRunScheduledAudit = false;
                            }
                        }

                        var settings = settingsHelper.Settings;
                        // Cloud installs always treat missed audits as runnable.
                        var runMissedScheduledAudits = settings.RunMissedScheduledAudits || dalrotixConfig.IsCloud;
                        var scheduledAuditsEnabled = !settings.DisableScheduledAudits;
                        // ASAP always runs, even when scheduled audits are disabled. For example,
                        // a desktop audit scheduled yesterday with RunMissedScheduledAudits off
                        // gives false and is marked Missed.
                        var runAudit = isASAP || (canRunScheduledAudit && scheduledAuditsEnabled && (runMissedScheduledAudits || scheduledDateTime.Date == DateTime.Today)); 

                        if (runAudit)
                        {
                            // Runs due today keep their scheduled time; late runs are stamped with
                            // the current time.
                            scheduledAudit.ScheduledDateTime = scheduledDateTime.Date == DateTime.Today
                                ? scheduledDateTime
                                : DateTime.Now;

                            var auditCreationResult = new WebsiteAuditManager(_logger, dalrotixConfig)
                                .CreateAuditForRecurringProject(scheduledAudit);

                            // Either a missing success flag or a set error flag counts as failure.
                            if (!auditCreationResult.IsSuccess || auditCreationResult.IsError)
                            {
                                var error = auditCreationResult.ErrorMessage ?? "Did not create audit";

                                _logger.Fatal(
                                    "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Error Creating WebsiteAuditCrawl for Scheduled Audit Id:{id}. Error: {error}",
                                    scheduledAudit.Id, auditCreationResult.ErrorMessage);

                                scheduledAudit.ScheduledErrorMessage = error;
                                // Stamping today lets the same-day guard above stop non-ASAP
                                // audits from retrying the failure on every tick.
                                scheduledAudit.ScheduledLastCreated = DateTime.Today;

                                if (scheduledAudit.Scheduled)
                                {
                                    scheduledAudit.SetNextRunDateTime();
                                }

                                UpdateScheduleAudit(scheduledAudit);
                                continue;
                            }

                            // A successful ASAP request becomes a one-off start. Its schedule
                            // fields are cleared and Scheduled is false, so it is not treated as
                            // recurring later.
                            if (scheduledAudit.ScheduledInterval == RecurrentAuditInterval.ASAP)
                            {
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

                            scheduledAudit.ScheduledStatus = RecurrentAuditStatus.Created;
                        }
                        else if (runMissedScheduledAudits)
                        {
                            // Reached when the audit was not run but missed runs are allowed; it
                            // is marked Created without creating a crawl.
                            scheduledAudit.ScheduledStatus = RecurrentAuditStatus.Created;
                        }
                        else
                        {
                            scheduledAudit.ScheduledStatus = RecurrentAuditStatus.Missed;
                        }

                        // Recurring audits move to their next run whether they were run, skipped
                        // or marked missed.
                        if (scheduledAudit.Scheduled)
                        {
                            scheduledAudit.SetNextRunDateTime();

                            _logger.Information(
                                "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Scheduled Audit Id: {AuditId} Next Audit DateTime Set to {ScheduledDateTime}",
                                scheduledAudit.Id, scheduledAudit.ScheduledDateTime);
                        }
                        else if (!isASAP)
                        {
                            _logger.Information(
                                "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Scheduled Audit Id: {AuditId} No Longer Scheduled",
                                scheduledAudit.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Fatal(ex,
                            "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Error Updating Scheduling Audit Id: {AuditId}",
                            scheduledAudit.Id);
                        // The full exception text is stored on the audit, and the save below
                        // persists it.
                        scheduledAudit.ScheduledErrorMessage = ex.ToString();
                    }

                    // Saves the audit after every outcome that did not continue early.
                    UpdateScheduleAudit(scheduledAudit);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures outside the per-audit handling, such as the license lookup or the query,
            // end only this tick.
            _logger.Fatal(ex, "[RecurrentAuditCreationHostedService.CheckForRecurrentAuditsToStart] Error Checking New Scheduled Audits");
        }
    }

    private void UpdateScheduleAudit(WebsiteAudit scheduledAudit)
    {
        // The audit is serialized before the update command is built from it, matching
        // DeserializeAll on load.
        scheduledAudit.Serialize();

        _databaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(scheduledAudit));
    }

    private void ThrowIfCancellationRequested()
    {
        // Has no effect until Dispose cancels the internal token; then it logs and throws
        // OperationCanceledException.
        if (_cancellationToken.IsCancellationRequested)
        {
            _logger.Error("[RecurrentAuditCreationHostedService.ThrowIfCancellationRequested] CancellationToken Cancelled");
            _cancellationToken.ThrowIfCancellationRequested();
        }
    }

    public override void Dispose()
    {
        // Repeated calls, such as Stop followed by host disposal, return here.
        if (_isDisposed)
        {
            return;
        }

        try
        {
            // The flag is set first, so a throw from Cancel or Dispose cannot lead to a second
            // attempt.
            _isDisposed = true;
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Always runs; the base Dispose cancels the base stopping token as well.
            base.Dispose();
        }
    }
}
