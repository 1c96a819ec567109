/*
 * Checks that a logger created with file output on, pointed at a fresh temporary directory, writes
 * a logged message into exactly one "all-*.log" file there, and that the directory is removed
 * afterwards even when an assertion fails.
 */
using Dalrotix.Logging;
using Xunit;

namespace Dalrotix.Tests.Monitoring;

public class DalrotixLoggerTests
{
    [Fact]
    public void A_file_only_logger_writes_to_its_log_directory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "dalrotix-logger-" + Guid.NewGuid().ToString("N"));
        try
        {
            var logger = DalrotixLogger.CreateLogger(new DalrotixLoggerOptions { WriteToFile = true, FileLogDirectory = directory });

            logger.Logger.Information("Written to the file sink");
            // Closing and flushing before the file is read makes sure the sink has written the
            // line out by the time the test looks for it.
            logger.CloseAndFlush();

            var file = Assert.Single(Directory.GetFiles(directory, "all-*.log"));
            Assert.Contains("Written to the file sink", File.ReadAllText(file));
        }
        finally
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }
}
