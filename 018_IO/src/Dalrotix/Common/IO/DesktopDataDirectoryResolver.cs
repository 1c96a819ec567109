/*
 * Chooses the desktop app's data folder, creates it if needed and returns its path. On Windows and
 * the final branch, a legacy folder is reused only when it already holds the database file.
 * Otherwise the code logs a warning if that folder exists, then creates and logs a newer location.
 * On Linux it always creates and returns one fixed per-user folder, without logging.
 */
using System;
using System.IO;
using Serilog;

namespace Dalrotix.Common.IO;

public static class DesktopDataDirectoryResolver
{
	private const string DalrotixFolderName = "Dalrotix";

	private const string DalrotixDataFolderName = "DalrotixData";

	private const string DalrotixDatabaseFileName = "Dalrotix.sb";

	public static string ResolveDataDirectory(ILogger logger)
	{
		// Fails with ArgumentNullException before any disk access.
		ArgumentNullException.ThrowIfNull(logger);

		// Windows: old data lives at %LOCALAPPDATA%\Dalrotix\Dalrotix.sb
		if (OperatingSystem.IsWindows())
		{
			string windowsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DalrotixFolderName);

			if (Directory.Exists(windowsDirectory))
			{
				// An existing legacy folder without the database is not reused, so a leftover
				// empty folder does not win over the new location.
				if (ContainsDalrotixDatabase(windowsDirectory))
				{
					logger.Information("[DesktopDataDirectoryResolver.ResolveDataDirectory] Found existing Dalrotix database in old Windows data directory {DataDirectory}", windowsDirectory);
					return windowsDirectory;
				}

				logger.Warning("[DesktopDataDirectoryResolver.ResolveDataDirectory] Dalrotix database missing from old Windows data directory {DataDirectory}", windowsDirectory);
			}

			// CommonApplicationData is machine-wide, unlike the per-user legacy path.
			windowsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DalrotixDataFolderName);
			// CreateDirectory does nothing if the folder exists, so repeated calls return the same
			// path; it throws if the folder cannot be made.
			Directory.CreateDirectory(windowsDirectory);

			logger.Information("[DesktopDataDirectoryResolver.ResolveDataDirectory] Using new Windows data directory {DataDirectory}", windowsDirectory);
			return windowsDirectory;
		}

		// Linux: always use the Dalrotix directory under local application data.
		if (OperatingSystem.IsLinux())
		{
			// DoNotVerify returns the path even before the folder exists, so the next line can
			// create it.
			string linuxDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), DalrotixFolderName);
			Directory.CreateDirectory(linuxDirectory);
			return linuxDirectory;
		}

		// macOS: old data lives at ~/.local/share/Dalrotix/Dalrotix.sb
		string macDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", DalrotixFolderName);

		// Every platform other than Windows and Linux reaches this code.
		if (Directory.Exists(macDirectory))
		{
			if (ContainsDalrotixDatabase(macDirectory))
			{
				logger.Information("[DesktopDataDirectoryResolver.ResolveDataDirectory] Found existing Dalrotix database in old Mac data directory {DataDirectory}", macDirectory);
				return macDirectory;
			}

			logger.Warning("[DesktopDataDirectoryResolver.ResolveDataDirectory] Dalrotix database missing from old Mac data directory {DataDirectory}", macDirectory);
		}

		macDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DalrotixDataFolderName);
		Directory.CreateDirectory(macDirectory);

		logger.Information("[DesktopDataDirectoryResolver.ResolveDataDirectory] Using new Mac data directory {DataDirectory}", macDirectory);
		return macDirectory;
	}

	private static bool ContainsDalrotixDatabase(string directory)
	{
		// Only the file's presence is checked, not its contents.
		return File.Exists(Path.Combine(directory, DalrotixDatabaseFileName));
	}
}
