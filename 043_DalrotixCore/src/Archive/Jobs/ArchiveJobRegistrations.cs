/*
 * Registers the archive housekeeping jobs with Quartz through extension methods on the
 * service-collection configurator, all in the "house-keeping" group.
 * RegisterLegacyAwsArchivingJobs always adds the resync job, and it adds the unarchive and cleanup
 * jobs only when EnableLegacyAwsArchiving is true. Each Add method builds a job key, marks the job
 * as non-concurrent and attaches one trigger whose first firing is one minute after registration.
 * Any exception thrown while configuring a job gets the job's name in its Data before it is
 * rethrown.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Serilog;
using System;

namespace Dalrotix.Core.Archive.Jobs;

public static class ArchiveJobRegistrations
{
    /// <summary>
    /// Repeat interval for the unarchive job; the cleanup job uses a fixed 24 hours instead.
    /// </summary>
    private const int DefaultJobIntervalInSeconds = 60;
    /// <summary>
    /// Added to the current UTC time at the moment each job is registered, not when the scheduler
    /// starts.
    /// </summary>
    private const int JobStartDelayInMinutes = 1;
    private const string GroupName = "house-keeping";

    /// <summary>
    /// Registers AWS archiving jobs with Quartz
    /// </summary>
    public static void RegisterLegacyAwsArchivingJobs(this IServiceCollectionQuartzConfigurator configurator, DalrotixConfig dalrotixConfig, ILogger logger)
    {
        // All three arguments are required, and a null throws ArgumentNullException before any job
        // is added.
        ArgumentNullException.ThrowIfNull(configurator);
        ArgumentNullException.ThrowIfNull(dalrotixConfig);
        ArgumentNullException.ThrowIfNull(logger);
        
        logger.Information("Starting registration of legacy AWS archiving jobs");
        
        // Add resync job that always runs
        configurator.AddResyncLegacyArchiveStatesJob(logger);
        logger.Debug("Archive state resync job registered successfully");
        
        // When the flag is false only the resync job exists, so no unarchive or cleanup runs
        // happen.
        if (dalrotixConfig.EnableLegacyAwsArchiving)
        {
            configurator.AddLegacyAwsUnarchiveJob(logger);
            logger.Information("Legacy AWS archiving enabled - Unarchive job registered");
            
            configurator.AddLegacyAwsArchiveDataCleanupJob(logger);
            logger.Information("Legacy AWS archive data cleanup job registered");
        }
        else
        {
            logger.Debug("Legacy AWS archiving disabled - Unarchive and cleanup jobs skipped");
        }

        logger.Information("Legacy AWS archiving job registration completed");
    }

    internal static void AddResyncLegacyArchiveStatesJob(this IServiceCollectionQuartzConfigurator configurator, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(configurator);
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            // The key is built from a fixed string, and the trigger name below reuses it with a
            // "_Trigger" suffix.
            var jobKey = new JobKey("ResyncLegacyArchiveStatesJob", GroupName);
            var startTime = DateTimeOffset.UtcNow.AddMinutes(JobStartDelayInMinutes);
            
            logger.Debug("Configuring {JobName} to start at {StartTime}", "ResyncLegacyArchiveStatesJob", startTime);
            
            configurator
                .AddJob<ResyncLegacyArchiveStatesJob>(jobKey, config =>
                {
                    // Quartz will not start a second run of this job key while one is still
                    // running.
                    config.DisallowConcurrentExecution();
                    config.WithIdentity(jobKey);
                })
                .AddTrigger(trigger => trigger
                    .ForJob(jobKey)
                    .WithIdentity("ResyncLegacyArchiveStatesJob_Trigger", GroupName)
                    .StartAt(startTime));
            
            logger.Verbose("Job configuration completed with job key: {JobKey}", jobKey);
        }
        catch (Exception ex)
        {
            // Setting Data and then using a bare throw keeps the original exception and stack
            // while recording which job failed.
            ex.Data["JobName"] = "ResyncLegacyArchiveStatesJob";
            throw;
        }
    }

    internal static void AddLegacyAwsUnarchiveJob(this IServiceCollectionQuartzConfigurator configurator, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(configurator);
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            var jobKey = new JobKey(nameof(LegacyAwsUnarchiveJob), GroupName);
            var startTime = DateTimeOffset.UtcNow.AddMinutes(JobStartDelayInMinutes);
            
            logger.Debug("Configuring {JobName} to start at {StartTime} with {IntervalSeconds}s interval", 
                nameof(LegacyAwsUnarchiveJob), startTime, DefaultJobIntervalInSeconds);
            
            configurator
                .AddJob<LegacyAwsUnarchiveJob>(jobKey, config =>
                {
                    config.DisallowConcurrentExecution();
                    config.WithIdentity(jobKey);
                })
                .AddTrigger(trigger => trigger
                    .ForJob(jobKey)
                    .WithIdentity($"{nameof(LegacyAwsUnarchiveJob)}_Trigger", GroupName)
                    .StartAt(startTime)
                    .WithSimpleSchedule(schedule => schedule
                        .WithIntervalInSeconds(DefaultJobIntervalInSeconds)
                        .RepeatForever()));
            
            logger.Verbose("Job configuration completed with job key: {JobKey}, interval: {IntervalSeconds}s", 
                jobKey, DefaultJobIntervalInSeconds);
        }
        catch (Exception ex)
        {
            ex.Data["JobName"] = nameof(LegacyAwsUnarchiveJob);
            throw;
        }
    }

    internal static void AddLegacyAwsArchiveDataCleanupJob(this IServiceCollectionQuartzConfigurator configurator, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(configurator);
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            var jobKey = new JobKey(nameof(LegacyAwsArchiveDataCleanupJob), GroupName);
            var startTime = DateTimeOffset.UtcNow.AddMinutes(JobStartDelayInMinutes);
            
            logger.Debug("Configuring {JobName} to start at {StartTime} with daily interval", 
                nameof(LegacyAwsArchiveDataCleanupJob), startTime);
            
            configurator
                .AddJob<LegacyAwsArchiveDataCleanupJob>(jobKey, config =>
                {
                    config.DisallowConcurrentExecution();
                    config.WithIdentity(jobKey);
                })
                .AddTrigger(trigger => trigger
                    .ForJob(jobKey)
                    .WithIdentity($"{nameof(LegacyAwsArchiveDataCleanupJob)}_Trigger", GroupName)
                    .StartAt(startTime)
                    .WithSimpleSchedule(schedule => schedule
                        .WithIntervalInHours(24)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionNextWithExistingCount()));
            
            logger.Verbose("Job configuration completed with job key: {JobKey}", jobKey);
        }
        catch (Exception ex)
        {
            ex.Data["JobName"] = nameof(LegacyAwsArchiveDataCleanupJob);
            throw;
        }
    }
}
