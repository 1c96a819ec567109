/*
 * Copies a directory with the rsync command-line tool and logs the outcome, returning null when
 * rsync is missing or the copy call throws.
 */
using System;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotix.Core.IO.Rsync;

public static class RsyncDirectoryCopierFactory
{
    public static async Task<RsyncResult> Copy(string sourceDirectory, string destinationDirectory, ILogger logger)
    {
        RsyncResult rsyncResult = null;

        var copier = new RsyncDirectoryCopier("rsync");
        
        // Check if rsync is available
        if (!await copier.IsRsyncAvailableAsync())
        {
            logger.Warning(
                "[RsyncDirectoryCopierFactory.Copy] rsync is not available on this system");

            return rsyncResult;
        }

        try
        {
            // Runs in archive mode without verbose output or destination deletion; failures
            // reported in the result, rather than thrown, are logged as errors below.
            rsyncResult = await copier.CopyDirectoryAsync(
                sourceDirectory,
                destinationDirectory,
                archive: true,
                verbose: false,
                deleteDestination: false
            );

            if (rsyncResult.Success)
                logger.Information(
                    "[RsyncDirectoryCopierFactory.Copy] rysnc completed: {Ouput}",
                    rsyncResult.Output);
            else
                logger.Error(
                    "[RsyncDirectoryCopierFactory.Copy] rysnc failed: {Error}",
                    rsyncResult.Error);
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than rethrown; if the copy call itself threw,
            // rsyncResult is still null when returned.
            logger.Fatal(ex, "[RsyncDirectoryCopierFactory] rysnc error");
        }

        return rsyncResult;
    }
}
