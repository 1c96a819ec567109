/*
 * Makes sure the pinned Chrome build is present under the application data Browsers folder, and
 * downloads it with PuppeteerSharp when it is absent. Download takes the process-wide InstallGate
 * and runs Install synchronously. If that fails, it clears a leftover download zip. It then calls
 * the success or error callback after releasing the gate. Install removes installed browsers of
 * another type or build, then reuses a matching one or downloads it. Static counters expose
 * whether a download is running and how many fresh installs have completed.
 */
using PuppeteerSharp.BrowserData;
using Serilog;
using Dalrotix.Common.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Chrome;

public class ChromeDownloader
{
	/// <summary>
	/// Shared by every instance and by DeleteBrowsersFolder, so an install and a folder delete
	/// never overlap within this process.
	/// </summary>
	internal static readonly System.Threading.Lock InstallGate = new();

	private readonly DalrotixConfig _dalrotixConfig;
	private readonly ILogger _logger;

	/// <summary>
	/// Incremented only after a fresh download completes, not when an existing install is reused.
	/// It is read atomically through InstallGeneration.
	/// </summary>
	private static long _installGeneration;
	/// <summary>
	/// Counts downloads under way. IsDownloading reads it without taking the gate, so it can be
	/// polled while an install holds the lock.
	/// </summary>
	private static int _downloadsInProgress;

	private readonly string _browsersDirectory;

	public ChromeDownloadStatus DownloadStatus { get; private set; }

	internal static long InstallGeneration => System.Threading.Interlocked.Read( ref _installGeneration );

	public static bool IsDownloading => System.Threading.Volatile.Read( ref _downloadsInProgress ) > 0;

	public bool IsInstalled => DownloadStatus == ChromeDownloadStatus.Installed;

	public ChromeDownloader( DalrotixConfig dalrotixConfig, ILogger logger )
	{
		_dalrotixConfig = dalrotixConfig;
		_logger = logger.ForContext( GetType() );
		_browsersDirectory = BrowsersDirectory( _dalrotixConfig.ApplicationDataDirectory );
	}

	public static void DeleteBrowsersFolder( ILogger logger, string browsersDirectory )
	{
		using var _ = InstallGate.EnterScope();

		logger.Warning( "Deleting Chrome Browsers Folder {Directory}", browsersDirectory );

		try
		{
			DirectoryManager.DeleteDirectory( browsersDirectory, logger );
		}
		catch ( Exception ex )
		{
			// Failures are logged and swallowed, so the caller cannot tell from this method
			// whether the folder was removed.
			logger.Warning( ex, "Failed to delete Chrome Browsers Folder {Directory}", browsersDirectory );
		}
	}

	public void Download( Action<InstalledBrowser>? downloaded, Action? error )
	{
		InstalledBrowser? installed;
		using ( var _ = InstallGate.EnterScope() )
		{
			installed = Install();

			// Runs while the gate is still held, so the zip cleanup cannot overlap another install
			// writing to the same directory.
			if ( !IsInstalled || installed is null )
			{
				DeleteZombieChromeZip();
			}
		}

		// Callbacks run after the gate is released, so slow callback work does not hold up threads
		// waiting to install or delete.
		if ( IsInstalled && installed is not null )
		{
			_logger.Information( "Latest Chrome installed." );
			downloaded?.Invoke( installed );
			return;
		}

		error?.Invoke();
	}

	private InstalledBrowser? Install()
	{
		_logger.Information( "Checking if Chrome is installed." );
		DownloadStatus = ChromeDownloadStatus.Checking;

		PuppeteerSharp.BrowserFetcherOptions browserFetcherOptions = CreateBrowserFetcherOptions();
		InstalledBrowser? browser = null;

		// Runs the async fetcher work on the thread pool, and Wait blocks until it finishes; the
		// closure fills browser. If DownloadAsync throws, the finally still decrements the
		// counter. Wait then rethrows the error wrapped in an AggregateException, so Download
		// propagates it and neither callback runs.
		Task.Run( async () =>
		{
			_logger.Information( "Scanning folder for latest Chrome" );

			PuppeteerSharp.BrowserFetcher fetcher = new( browserFetcherOptions, null );

			InstalledBrowser[] allInstalled = [.. fetcher.GetInstalledBrowsers()];

			if ( DeleteOldBrowsers( allInstalled, browserFetcherOptions ) )
			{
				_logger.Information( "Old version of Chrome was deleted." );

				// OK, deleted something, better re-run
				allInstalled = [.. fetcher.GetInstalledBrowsers()];
			}

			InstalledBrowser? installed = allInstalled.FirstOrDefault( b => b.Browser == ChromeProcessDefaults.Browser );

			if ( installed is null )
			{
				DownloadStatus = ChromeDownloadStatus.Downloading;
				_logger.Information( "Downloading {Browser} Build Number {BuildId} to {Path}", ChromeProcessDefaults.Browser, ChromeProcessDefaults.BuildId, browserFetcherOptions.Path );

				System.Threading.Interlocked.Increment( ref _downloadsInProgress );
				try
				{
					browser = await fetcher.DownloadAsync( ChromeProcessDefaults.BuildId ).ConfigureAwait( false );
				}
				finally
				{
					System.Threading.Interlocked.Decrement( ref _downloadsInProgress );
				}
				System.Threading.Interlocked.Increment( ref _installGeneration );
				_logger.Information( "Chrome downloaded to {Path}", browserFetcherOptions.Path );
				DownloadStatus = ChromeDownloadStatus.Installed;
			}
			else
			{
				_logger.Information( "Chrome already downloaded to {Path}", browserFetcherOptions.Path );
				browser = installed;
				DownloadStatus = ChromeDownloadStatus.Installed;
			}
		} ).Wait();

		return browser;
	}

	private bool DeleteOldBrowsers( InstalledBrowser[] installedBrowsers, PuppeteerSharp.BrowserFetcherOptions browserFetcherOptions )
	{
		// An empty list short-circuits to false. Otherwise the method returns true if at least one
		// stale entry was found.
		if ( installedBrowsers.Length == 0 )
		{
			return false;
		}

		bool deletedSomething = false;

		foreach ( InstalledBrowser installedBrowser in installedBrowsers )
		{
			if ( installedBrowser.Browser != ChromeProcessDefaults.Browser || !String.Equals( installedBrowser.BuildId, ChromeProcessDefaults.BuildId, StringComparison.Ordinal ) )
			{
				// Deletes the folder named after the browser type under the fetcher path, not a
				// single build folder, so every build of that type stored there is removed with
				// it.
				DeleteOldBrowser( _logger, System.IO.Path.Combine( browserFetcherOptions.Path, installedBrowser.Browser.ToString() ), installedBrowser.Browser, installedBrowser.BuildId );
				deletedSomething = true;
			}
		}

		return deletedSomething;
	}

	internal static void DeleteOldBrowser( ILogger logger, string path, PuppeteerSharp.SupportedBrowser browser, string buildId )
	{
		// Errors are logged as warnings and swallowed, so one stuck folder does not stop the rest
		// of the scan.
		try
		{
			logger.Information( "Deleting {Browser} Build Number {BuildId}", browser, buildId );
			DirectoryManager.DeleteDirectory( path, logger );
		}
		catch ( Exception ex )
		{
			logger.Warning( ex, "Could not delete {Browser} Build Number {BuildId} at {Directory}", browser, buildId, path );
		}
	}

	public PuppeteerSharp.BrowserFetcherOptions CreateBrowserFetcherOptions()
	{
		return new()
		{
			Path = _browsersDirectory,
			Browser = PuppeteerSharp.SupportedBrowser.ChromeHeadlessShell
		};
	}

	internal static string BrowsersDirectory( string applicationDataDirectory )
		=> System.IO.Path.Combine( applicationDataDirectory, "Browsers" );

	/// <summary>
	/// Deletes the leftover headless-shell zip for the current OS from the build install directory.
	/// Any system that is not Windows or Linux is treated as macOS: the arm64 zip is tried first,
	/// and the x64 zip only if no arm64 zip was found. Errors are logged, not thrown.
	/// </summary>
	private void DeleteZombieChromeZip()
	{
		try
		{
			string path = ChromeProcess.BuildInstallDirectory( _dalrotixConfig.ApplicationDataDirectory );

			if ( OperatingSystem.IsWindows() )
			{
				string filePath = System.IO.Path.Combine( path, "chrome-headless-shell-win64.zip" );

				if ( System.IO.File.Exists( filePath ) )
				{
					System.IO.File.Delete( filePath );
				}
			}
			else if ( OperatingSystem.IsLinux() )
			{
				string filePath = System.IO.Path.Combine( path, "chrome-headless-shell-linux64.zip" );

				if ( System.IO.File.Exists( filePath ) )
				{
					System.IO.File.Delete( filePath );
				}
			}
			else
			{
				string filePath = System.IO.Path.Combine( path, "chrome-headless-shell-mac-arm64.zip" );

				if ( System.IO.File.Exists( filePath ) )
				{
					System.IO.File.Delete( filePath );
					return;
				}

				filePath = System.IO.Path.Combine( path, "chrome-headless-shell-mac-x64.zip" );

				if ( System.IO.File.Exists( filePath ) )
				{
					System.IO.File.Delete( filePath );
				}
			}
		}
		catch ( Exception ex )
		{
			_logger.Warning( ex, "Error deleting zombie Chrome downloads {Directory}", _dalrotixConfig.ApplicationDataDirectory );
		}
	}
}
