namespace Dalrotix.JobScheduler.Common.Infrastructure;

using System.Collections.Specialized;
using System.Data;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.JobScheduler.Common.Jobs;
using Dalrotix.JobScheduler.Common.Persistence;
using Dalrotix.JobScheduler.Common.Telemetry;

using Quartz;
using Quartz.Impl.AdoJobStore.Common;

public static class QuartzDependencyInjection
{
    /// <summary>
    /// Example: "Dalrotix Job Scheduler" with alloc ID "a1b2c3d4e5" gives
    /// "dalrotix-job-scheduler-a1b2c3d4". IDs shorter than 8 characters are used whole.
    /// </summary>
    private static string GenerateUniqueSchedulerId(string schedulerName)
    {
        var baseId = schedulerName.Replace(" ", "-")
            .ToLower();

        // Check if running in a container with a unique instance ID (e.g., nomad allocation ID)
        var instanceId = Environment.GetEnvironmentVariable("NOMAD_ALLOC_ID");

        if (!string.IsNullOrEmpty(instanceId))
        {
            // Use first 8 characters of nomad alloc ID for uniqueness
            return $"{baseId}-{instanceId[..Math.Min(8, instanceId.Length)]}";
        }

        // Last resort, use the hostname as the unique identifier - must be lower
        return $"{baseId}-{Environment.MachineName.ToLower()}";
    }

    /// <summary>
    /// Migrations run synchronously while services are registered, before the scheduler starts, so
    /// a migration failure stops startup.
    /// </summary>
    public static void AddQuartzMariaDbInfrastructure(this IServiceCollection services, Serilog.ILogger logger,
        string schedulerName, string connectionString,
        Action<IServiceCollectionQuartzConfigurator>? quartzConfigurator = null)
    {
        logger.Information("Starting Quartz MariaDB infrastructure setup for scheduler: {SchedulerName}",
            schedulerName);

        // Add database migrations on the DI container
        // This is something we control as we want to run it outside of Quartz's own DBUp migrations
        services.AddQuartzMariaDbDatabaseMigrations(logger, connectionString);

        // Configure Quartz root configuration loaded from appsettings.json
        services.Configure<QuartzOptions>(options =>
        {
            // Position here is important as we configure Quartz scheduler to overwrite these values if it already exists

            options.SchedulerId = GenerateUniqueSchedulerId(schedulerName);
            options.SchedulerName = schedulerName;
            options.Scheduling.IgnoreDuplicates = true; // Just in case.
            // Rescheduling on each start replaces stored job and trigger data with what the code
            // defines instead of failing on existing keys.
            options.Scheduling.OverWriteExistingData = true; // Always overwrite with the latest config
        });

        // Now we can have Quartz use the MariaDB store
        services.AddQuartz(options =>
        {
            // We use a custom listener to handle additional logging and telemetry aggregation
            options.UseJobFactory<JobTelemetryListener>();

            // Configure unique scheduler ID to prevent conflicts in container scaling scenarios
            options.SchedulerId = GenerateUniqueSchedulerId(schedulerName);
            options.SchedulerName = schedulerName;

            // This is used not use reflection to load classes, instead we use simple type loader
            options.UseSimpleTypeLoader();

            // Up to 50 jobs run at once per instance, and each holds a thread for the whole run.
            options.UseDefaultThreadPool(tp => tp.MaxConcurrency = 50);

            options.UseJobAutoInterrupt(t =>
            {
                // Set maximum job execution timeout monitoring
                t.DefaultMaxRunTime = TimeSpan.FromMinutes(60);
            });

            options.UseTimeZoneConverter();

            // These properties override the Quartz properties set in appsettings.json
            // These are set to reduce database polling frequency when idle
            var quartzProperties = new NameValueCollection
            {
                ["quartz.jobStore.acquireTriggersWithinLock"] = "true",
                ["quartz.scheduler.batchTriggerAcquisitionMaxCount"] = "20",
                ["quartz.jobStore.maxMisfiresToHandleAtATime"] = "20",
                ["quartz.jobStore.clusterCheckinInterval"] = "20000",
                ["quartz.jobStore.clusterCheckinMisfireThreshold"] = "30000"
            };
            // Check-in every 20 s; another node is considered failed after 30 s without a
            // check-in, and its recoverable jobs are taken over.
            options.Properties.Add(quartzProperties);
            options.BatchTriggerAcquisitionFireAheadTimeWindow = TimeSpan.FromSeconds(2);
            options.MisfireThreshold = TimeSpan.FromSeconds(60);

            // On shutdown running jobs are not interrupted; together with WaitForJobsToComplete
            // the host waits for them to finish.
            options.InterruptJobsOnShutdown = false;

            // Configure persistent store (database backed job store)
            options.UsePersistentStore(store =>
            {
                store.UseProperties = true;
                // MariaDB is accessed through Quartz's MySQL provider, which is why UseMySql is
                // used here.
                store.UseMySql(connectionString); // Use container connection string
                // Use System.Text.Json to serialize the data in the db - you are going to json_decode this so we might as well keep it pretty and readable
                store.UseSystemTextJsonSerializer();

                // Allow us to run Quartz in a cluster/scalable format
                // We need to track these items carefully if we want to scale up and make sure stuff isn't running multiple times
                store.UseClustering();
            });
            logger.Information("Configured MariaDB persistent store with SystemTextJsonSerializer");

            // Allow for custom configurations to be injected from outside sources
            quartzConfigurator?.Invoke(options);
        });

        // One shot jobs wil complete, recurring will pick up new schedules,
        services.AddQuartzHostedService(configure =>
        {
            // Avoid startup dashboard timing issues for now
            configure.AwaitApplicationStarted = true;
            // Handle graceful shutdown - wait for one shot jobs to complete
            configure.WaitForJobsToComplete = true;
        });

        logger.Information("Quartz hosted service configured. AwaitApplicationStarted: true, WaitForJobsToComplete: true");
    }

    public static void AddQuartzMariaDbDatabaseMigrations(this IServiceCollection services, Serilog.ILogger logger, string connectionString)
    {
        var migrator = new DatabaseMigrator(logger, connectionString);
        migrator.MigrateMariaDb();
    }

    public static void AddQuartzSqliteInfrastructure(this IServiceCollection services, string databaseDirectoryPath,
        Action<IServiceCollectionQuartzConfigurator>? quartzConfigurator = null)
    {
        services.AddQuartz(options =>
        {
            // We use a custom listener to handle additional logging and telemetry aggregation
            options.UseJobFactory<JobTelemetryListener>();

            // Registers the Microsoft.Data.Sqlite types under a provider name that the dataSource
            // property below refers to; the two names must match.
            DbProvider.RegisterDbMetadata("sqlite-custom", new DbMetadata
            {
                AssemblyName = typeof(SqliteConnection).Assembly.GetName().Name,
                ConnectionType = typeof(SqliteConnection),
                CommandType = typeof(SqliteCommand),
                ParameterType = typeof(SqliteParameter),
                ParameterDbType = typeof(DbType),
                ParameterDbTypePropertyName = "DbType",
                ParameterNamePrefix = "@",
                ExceptionType = typeof(SqliteException),
                BindByName = true
            });

            // Otherwise it can throw exception if it can't create INSTANCE_ID_GENERATOR file
            var filePath = Path.Combine(databaseDirectoryPath, "quartz.db");

            // File.Create truncates an existing file, so every start empties the database and
            // removes all stored jobs and triggers before the schema is rebuilt.
            using (File.Create(filePath))
            {
            }

            SqliteDatabaseMigrator.BuildDatabaseSchema($"Data Source={filePath}");

            // These properties are specific to the sqlite plugins
            var quartzProperties = new NameValueCollection
            {
                ["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz",
                ["quartz.jobStore.useProperties"] = "true",
                ["quartz.jobStore.dataSource"] = "default",
                ["quartz.jobStore.tablePrefix"] = "QRTZ_",
                ["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SQLiteDelegate, Quartz",
                ["quartz.dataSource.default.provider"] = "sqlite-custom",
                ["quartz.dataSource.default.connectionString"] = $"Data Source={filePath}",
                ["quartz.jobStore.lockHandler.type"] = "Quartz.Impl.AdoJobStore.UpdateLockRowSemaphore, Quartz",
                ["quartz.serializer.type"] = typeof(Quartz.Simpl.SystemTextJsonObjectSerializer).AssemblyQualifiedName
            };
            options.Properties.Add(quartzProperties);

            // When running in single cluster node mode
            options.SchedulerId = "job-scheduler";
            options.SchedulerName = "Dalrotix Job Scheduler";

            options.MisfireThreshold = TimeSpan.FromSeconds(60);

            quartzConfigurator?.Invoke(options);
        });

        services.AddQuartzHostedService(configure =>
        {
            // Avoid startup dashboard timing issues for now
            configure.AwaitApplicationStarted = true;
            configure.WaitForJobsToComplete = true;
        });
    }

    /// <summary>
    /// Registers all valid jobs from the given assemblies with the Quartz scheduler.
    /// </summary>
    /// <param name="servicesProvider">The service provider used to retrieve Quartz's scheduler instance.</param>
    /// <param name="assemblies">The assemblies to scan for job classes.</param>
    /// <returns>A task representing the asynchronous scheduling operation.</returns>
    public static async Task UseQuartzSchedulerJobs(this IServiceProvider servicesProvider, System.Reflection.Assembly[] assemblies)
    {
        // Jobs are scheduled on the scheduler from DI, so this must run after the host has built
        // the service provider.
        var scheduler = await servicesProvider.GetRequiredService<ISchedulerFactory>().GetScheduler();

        // Register all the job schedules
        var jobs = assemblies.SelectMany(assembly => assembly.GetTypes()
            .Where(t => t.IsPublic)
            .Where(t => !t.IsAbstract)
            .Where(t => t.IsAssignableTo(typeof(BaseJob)))
        );

        // Types without a public parameterless constructor make Activator throw, which stops
        // scheduling of the remaining jobs.
        foreach (var jobType in jobs)
        {
            var instance = Activator.CreateInstance(jobType) as BaseJob;
            if (instance is null)
            {
                continue;
            }

            var jobDetail = instance.JobBuilder(JobBuilder.Create(jobType))
                .Build();

            var trigger = instance.TriggerBuilder(TriggerBuilder.Create())
                .Build();

            // Scheduling with replace set means rerunning this on every start replaces stored
            // definitions instead of failing.
            await scheduler.ScheduleJob(jobDetail, new[] { trigger }, true);
        }
    }
}
