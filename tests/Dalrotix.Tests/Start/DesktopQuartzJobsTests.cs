/*
 * Registers the desktop Quartz scheduler in a new ServiceCollection and reads back the job names
 * from QuartzOptions, once with no ServerId and once with ServerId 4. Each case uses a new
 * temporary data directory, which is removed in the finally block.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.WebsiteAuditor.JobScheduling;
using Quartz;
using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// The desktop Quartz scheduler (032 AddDesktopQuartzJobScheduler) carries the legacy archive jobs:
/// the state resync always, the unarchive and cleanup only when legacy AWS archiving is on.
/// </summary>
public sealed class DesktopQuartzJobsTests
{
    /// <summary>
    /// A null ServerId expects only the resync job; 4 expects the unarchive and cleanup jobs as
    /// well.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(4, true)]
    public void Legacy_archive_jobs_follow_legacy_archiving(int? serverId, bool unarchiveExpected)
    {
        var dataDirectory = Directory.CreateTempSubdirectory("dalrotix-quartz-").FullName;
        try
        {
            var logger = Serilog.Core.Logger.None;
            var config = new DalrotixConfig
            {
                ApplicationType = ApplicationType.Desktop,
                ServerId = serverId,
                DataDirectories = new DesktopDirectories(logger) { DataDirectory = dataDirectory },
            };
            var services = new ServiceCollection();

            services.AddDesktopQuartzJobScheduler(config, logger);

            using var provider = services.BuildServiceProvider();
            // Resolving the options applies the registered Quartz configuration, so the job list
            // is read without starting a scheduler.
            var jobNames = provider.GetRequiredService<IOptions<QuartzOptions>>().Value.JobDetails
                .Select(job => job.Key.Name)
                .ToList();
            Assert.Contains("ResyncLegacyArchiveStatesJob", jobNames);
            Assert.Equal(unarchiveExpected, jobNames.Contains("LegacyAwsUnarchiveJob"));
            Assert.Equal(unarchiveExpected, jobNames.Contains("LegacyAwsArchiveDataCleanupJob"));
        }
        finally
        {
            // Clearing the pools closes pooled SQLite connections, so none keeps a file in the
            // directory open while it is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dataDirectory, true);
        }
    }
}
