/*
 * Sets up ASP.NET Core Data Protection so that key files stay readable only by their owner. On
 * Windows, keys are persisted to the key directory and protected with DPAPI. Elsewhere, a wrapping
 * XML repository re-applies mode 0700 to the directory and 0600 to its files around every read and
 * write. A process-wide umask, applied once under a lock, makes new files owner-only from
 * creation. The same helpers set owner-only modes on a SQLite database and its -wal and -shm
 * sidecars, reading each mode back and throwing UnauthorizedAccessException on a mismatch.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

internal static class DataProtectionConfigurator
{
    /// <summary>
    /// Passed to SetApplicationName. Payloads protected under another application name cannot be
    /// unprotected with these keys, so changing this value makes existing protected data
    /// unreadable.
    /// </summary>
    internal const string ApplicationName = "Dalrotix.Desktop";
    /// <summary>
    /// Used as a umask, this is octal 077. It clears every group and other permission bit on files
    /// and directories the process creates afterwards.
    /// </summary>
    private const uint OwnerOnlyCreationMask = 0b_111_111;
    private static readonly Lock UmaskLock = new();
    /// <summary>
    /// Read and written only under UmaskLock, so the umask is applied once per process unless a
    /// test resets the flag.
    /// </summary>
    private static bool _ownerOnlyCreationMaskInitialized;

    [DllImport("libc", SetLastError = true)]
    private static extern uint umask(uint mask);

    /// <summary>
    /// umask is process-wide, so after this call it also governs files created by any other thread.
    /// On Windows this method does nothing.
    /// </summary>
    internal static void InitializeOwnerOnlyCreationMask()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using var _ = UmaskLock.EnterScope();

        if (_ownerOnlyCreationMaskInitialized)
        {
            return;
        }

        umask(OwnerOnlyCreationMask);
        _ownerOnlyCreationMaskInitialized = true;
    }

    /// <summary>
    /// Returns the previous mask, which lets a test restore it afterwards.
    /// </summary>
    internal static uint SetProcessUmaskForTests(uint mask)
    {
        return umask(mask);
    }

    internal static void ResetOwnerOnlyCreationMaskForTests()
    {
        using var _ = UmaskLock.EnterScope();
        _ownerOnlyCreationMaskInitialized = false;
    }

    public static void AddDalrotixDataProtection(
        this IServiceCollection services,
        DirectoryInfo keyDirectory,
        bool protectToLocalMachine = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(keyDirectory);

        // The umask is set before Create so that a newly made directory starts out owner-only. The
        // explicit mode set that follows also covers a directory that already existed with wider
        // permissions.
        InitializeOwnerOnlyCreationMask();
        keyDirectory.Create();
        SetOwnerOnlyDirectoryPermissions(keyDirectory);

        var dataProtection = services.AddDataProtection()
            .SetApplicationName(ApplicationName);

        if (OperatingSystem.IsWindows())
        {
            dataProtection
                .PersistKeysToFileSystem(keyDirectory)
                .ProtectKeysWithDpapi(protectToLocalMachine);
        }
        else
        {
            // Replacing XmlRepository in KeyManagementOptions routes every key read and write
            // through the owner-only wrapper.
            services.Configure<KeyManagementOptions>(options =>
            {
                options.XmlRepository = new OwnerOnlyFileSystemXmlRepository(keyDirectory);
            });
        }
    }

    /// <summary>
    /// The caller owns the returned ServiceProvider and must dispose it. The provider is resolved
    /// here, so registration errors surface immediately.
    /// </summary>
    public static (IDataProtectionProvider Provider, ServiceProvider Services)
        CreateStandaloneProvider(DirectoryInfo keyDirectory, bool protectToLocalMachine = false)
    {
        var services = new ServiceCollection();
        AddDalrotixDataProtection(services, keyDirectory, protectToLocalMachine);

        var serviceProvider = services.BuildServiceProvider();

        try
        {
            var provider = serviceProvider.GetRequiredService<IDataProtectionProvider>();
            return (provider, serviceProvider);
        }
        catch
        {
            // The built provider is disposed before the original exception is rethrown, so a
            // failed resolution leaks nothing.
            serviceProvider.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Gives the directory mode 0700 and the database and any existing sidecars mode 0600. Does
    /// nothing on Windows.
    /// </summary>
    internal static void SetOwnerOnlyDatabasePermissions(
        DirectoryInfo directory,
        FileInfo database)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(database);

        if (OperatingSystem.IsWindows())
        {
            return;
        }

        directory.Create();
        SetAndVerifyUnixMode(
            directory.FullName,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        SetOwnerOnlyFilePermissions(database);
    }

    internal static void SetOwnerOnlyFilePermissions(FileInfo file)
    {
        ArgumentNullException.ThrowIfNull(file);

        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // SQLite sidecars are siblings of the database: for database "data.sqlite"
        // the WAL sidecar is "data.sqlite-wal" (suffix appended to the entire name).
        // So strip the sidecar suffix from the passed path — regardless of whether
        // the caller handed us the database or a sidecar — to get the database
        // path, then apply permissions to the database and both sidecar paths.
        var databasePath = file.FullName.EndsWith("-wal", StringComparison.Ordinal) ||
                           file.FullName.EndsWith("-shm", StringComparison.Ordinal)
            ? file.FullName[..^4]
            : file.FullName;

        // A missing path is skipped. For example, before the first write there may be no -wal
        // file, and nothing is thrown.
        SetOwnerOnlyModeIfPresent(databasePath);
        SetOwnerOnlyModeIfPresent(databasePath + "-wal");
        SetOwnerOnlyModeIfPresent(databasePath + "-shm");
    }

    [UnsupportedOSPlatform("windows")]
    private static void SetOwnerOnlyModeIfPresent(string path)
    {
        if (File.Exists(path))
        {
            SetAndVerifyUnixMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    [UnsupportedOSPlatform("windows")]
    private static void SetAndVerifyUnixMode(string path, UnixFileMode expected)
    {
        SetAndVerifyUnixMode(path, expected, File.SetUnixFileMode, File.GetUnixFileMode);
    }

    /// <summary>
    /// Takes set and get delegates so tests can simulate a filesystem that ignores the requested
    /// mode. The check is exact equality, so any extra bit read back also throws.
    /// </summary>
    internal static void SetAndVerifyUnixMode(
        string path,
        UnixFileMode expected,
        Action<string, UnixFileMode> setMode,
        Func<string, UnixFileMode> getMode)
    {
        setMode(path, expected);

        if (getMode(path) != expected)
        {
            throw new UnauthorizedAccessException(
                $"Owner-only permissions could not be established for '{path}'.");
        }
    }

    /// <summary>
    /// EnumerateFiles covers only files directly inside the directory; contents of subdirectories
    /// keep their modes.
    /// </summary>
    private static void SetOwnerOnlyDirectoryPermissions(DirectoryInfo directory)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        SetAndVerifyUnixMode(
            directory.FullName,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        foreach (var file in directory.EnumerateFiles())
        {
            SetOwnerOnlyFilePermissions(file);
        }
    }

    private sealed class OwnerOnlyFileSystemXmlRepository : IXmlRepository
    {
        private readonly DirectoryInfo _directory;
        private readonly Microsoft.AspNetCore.DataProtection.Repositories.FileSystemXmlRepository _inner;

        public OwnerOnlyFileSystemXmlRepository(DirectoryInfo directory)
        {
            _directory = directory;
            // No logging providers are configured, so the inner repository's log output is
            // discarded.
            var loggerFactory = LoggerFactory.Create(static _ => { });
            _inner = new(directory, loggerFactory);
        }

        /// <summary>
        /// Re-applying before every read tightens any file whose mode was loosened since the last
        /// access.
        /// </summary>
        public IReadOnlyCollection<XElement> GetAllElements()
        {
            SetOwnerOnlyDirectoryPermissions(_directory);
            return _inner.GetAllElements();
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            // Modes are re-applied after the write so that the newly stored key file is included.
            _inner.StoreElement(element, friendlyName);
            SetOwnerOnlyDirectoryPermissions(_directory);
        }
    }
}
