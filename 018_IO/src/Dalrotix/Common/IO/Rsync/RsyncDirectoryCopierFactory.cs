/*
 * Copies one directory into another with the system rsync and logs the outcome. Returns null when
 * rsync cannot be run or when CopyDirectoryAsync throws, for example on a missing source, so
 * callers must check for null before reading the result. A non-null result may still have Success
 * set to false.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Common.IO;

namespace Dalrotix.Common.IO.Rsync;

public static class RsyncDirectoryCopierFactory
{
	public static async Task<RsyncResult> Copy(string sourceDirectory, string destinationDirectory, ILogger logger)
	{
		RsyncResult rcResult = null;
		RsyncDirectoryCopier rsyncCopier = new RsyncDirectoryCopier("rsync");
		if (!(await rsyncCopier.IsRsyncAvailableAsync()))
		{
			logger.Warning("[RsyncDirectoryCopierFactory.Copy] rsync is not available on this system");
			return rcResult;
		}

		try
		{
			rcResult = await rsyncCopier.CopyDirectoryAsync(sourceDirectory, destinationDirectory);

			if (rcResult.Success)
			{
				logger.Information("[RsyncDirectoryCopierFactory.Copy] rysnc completed: {Ouput}", rcResult.Output);
			}
			else
			{
				logger.Error("[RsyncDirectoryCopierFactory.Copy] rysnc failed: {Error}", rcResult.Error);
			}
		}
		catch (Exception exception)
		{
			logger.Fatal(exception, "[RsyncDirectoryCopierFactory] rysnc error");
		}

		return rcResult;
	}
}
