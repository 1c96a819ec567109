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

/// <summary>
/// Filesystem-backed ASP.NET Core <see cref="IDataProtectionProvider"/> configuration with an explicit
/// key directory. On Windows the keys are protected with DPAPI; on other platforms the key ring,
/// its directory and the database files are kept owner-only.
/// </summary>
internal static class DataProtectionConfigurator
{
    /// <summary>
    /// Octal 077: clears all group and other bits, so new files and directories are created
    /// owner-only.
    /// </summary>
    private const uint OwnerOnlyCreationMask = 0x3F;

    /// <summary>
    /// Serialises the umask change and its flag, since the umask is process-wide.
    /// </summary>
    private static readonly Lock UmaskLock = new();

    private static bool _ownerOnlyCreationMaskInitialized;

    /// <summary>
    /// Application name used to isolate the protected data.
    /// </summary>
    internal const string ApplicationName = "Dalrotix.Desktop";

    /// <summary>
    /// Installs the process owner-only creation mask once per process. Does nothing on Windows.
    /// </summary>
    internal static void InitializeOwnerOnlyCreationMask()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Checked under the lock so concurrent callers install the mask only once.
        using var mutation = UmaskLock.EnterScope();
        if (_ownerOnlyCreationMaskInitialized)
        {
            return;
        }

        umask(OwnerOnlyCreationMask);
        _ownerOnlyCreationMaskInitialized = true;
    }

    /// <summary>
    /// Sets the process umask and returns the previous one.
    /// </summary>
    internal static uint SetProcessUmaskForTests(uint mask)
    {
        // Changes the umask for the whole process; callers should restore the returned previous
        // mask.
        return umask(mask);
    }

    /// <summary>
    /// Allows the owner-only creation mask to be installed again.
    /// </summary>
    internal static void ResetOwnerOnlyCreationMaskForTests()
    {
        using var mutation = UmaskLock.EnterScope();
        _ownerOnlyCreationMaskInitialized = false;
    }

    /// <summary>
    /// Registers the filesystem key ring in <paramref name="keyDirectory"/> on <paramref name="services"/>.
    /// </summary>
    public static void AddDalrotixDataProtection(
        IServiceCollection services,
        DirectoryInfo keyDirectory,
        bool protectToLocalMachine)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(keyDirectory);

        // The mask is set before the directory is created so it is never briefly readable by
        // others.
        InitializeOwnerOnlyCreationMask();
        keyDirectory.Create();
        // Also tightens files already in the directory, since they may predate the mask.
        SetOwnerOnlyDirectoryPermissions(keyDirectory);

        var builder = services
            .AddDataProtection()
            .SetApplicationName(ApplicationName);

        if (OperatingSystem.IsWindows())
        {
            builder
                .PersistKeysToFileSystem(keyDirectory)
                .ProtectKeysWithDpapi(protectToLocalMachine);
        }
        else
        {
            // Keeps the key files owner-only around every read and write of the key ring.
            services.Configure<KeyManagementOptions>(options =>
            {
                // The custom repository replaces PersistKeysToFileSystem here; no key encryption
                // is configured on this path, so file permissions are what keep the keys private.
                options.XmlRepository = new OwnerOnlyFileSystemXmlRepository(keyDirectory);
            });
        }
    }

    /// <summary>
    /// Builds a standalone service provider with data protection registered. The caller disposes the
    /// returned <see cref="ServiceProvider"/>.
    /// </summary>
    public static (IDataProtectionProvider Provider, ServiceProvider Services) CreateStandaloneProvider(
        DirectoryInfo keyDirectory,
        bool protectToLocalMachine)
    {
        var services = new ServiceCollection();
        AddDalrotixDataProtection(services, keyDirectory, protectToLocalMachine);
        var provider = services.BuildServiceProvider();
        try
        {
            return (provider.GetRequiredService<IDataProtectionProvider>(), provider);
        }
        catch
        {
            // Disposes the provider if resolution fails so it does not leak; on success the caller
            // owns it.
            provider.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates the database directory, sets it to <c>0700</c> and applies owner-only permissions to the
    /// database file and its companions. Does nothing on Windows.
    /// </summary>
    internal static void SetOwnerOnlyDatabasePermissions(DirectoryInfo directory, FileInfo database)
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
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        SetOwnerOnlyFilePermissions(database);
    }

    /// <summary>
    /// Applies owner-only permissions (0600) to a database file and its SQLite WAL/SHM
    /// companions, where present. Does nothing on Windows.
    /// </summary>
    internal static void SetOwnerOnlyFilePermissions(FileInfo @file)
    {
        ArgumentNullException.ThrowIfNull(@file);

        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Strips the four-character suffix so a WAL or SHM path maps back to its database, e.g.
        // "a.db-wal" becomes "a.db".
        var databasePath = @file.FullName.EndsWith("-wal", StringComparison.Ordinal) ||
            @file.FullName.EndsWith("-shm", StringComparison.Ordinal)
                ? @file.FullName[..^4]
                : @file.FullName;
        SetOwnerOnlyModeIfPresent(databasePath);
        SetOwnerOnlyModeIfPresent(databasePath + "-wal");
        SetOwnerOnlyModeIfPresent(databasePath + "-shm");
    }

    [UnsupportedOSPlatform("windows")]
    private static void SetOwnerOnlyModeIfPresent(string path)
    {
        // Missing companions are skipped, since SQLite creates WAL and SHM files only on demand.
        if (File.Exists(path))
        {
            SetAndVerifyUnixMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
    }

    [UnsupportedOSPlatform("windows")]
    private static void SetAndVerifyUnixMode(string path, UnixFileMode expected) =>
        SetAndVerifyUnixMode(path, expected, File.SetUnixFileMode, File.GetUnixFileMode);

    /// <summary>
    /// Applies a mode through <paramref name="setMode"/> and reads it back through <paramref name="getMode"/>;
    /// throws <see cref="UnauthorizedAccessException"/> when the mode read back differs.
    /// </summary>
    internal static void SetAndVerifyUnixMode(
        string path, UnixFileMode expected, Action<string, UnixFileMode> setMode, Func<string, UnixFileMode> getMode)
    {
        setMode(path, expected);
        // The mode is read back because a filesystem may accept the call without honouring the
        // bits.
        if (getMode(path) != expected)
        {
            throw new UnauthorizedAccessException(
                $"Owner-only permissions could not be established for '{path}'.");
        }
    }

    private static void SetOwnerOnlyDirectoryPermissions(DirectoryInfo directory)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        SetAndVerifyUnixMode(
            directory.FullName,
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // Only top-level files are tightened; subdirectories are not visited.
        foreach (var item in directory.EnumerateFiles())
        {
            SetOwnerOnlyFilePermissions(item);
        }
    }

    /// <summary>
    /// Delegates to the framework <see cref="FileSystemXmlRepository"/> and reasserts owner-only
    /// permissions around its directory enumeration and element persistence.
    /// </summary>
    private sealed class OwnerOnlyFileSystemXmlRepository : IXmlRepository
    {
        private readonly DirectoryInfo _directory;
        private readonly FileSystemXmlRepository _inner;

        public OwnerOnlyFileSystemXmlRepository(DirectoryInfo directory)
        {
            _directory = directory;
            // A logger factory with no providers, so the inner repository's logging is discarded.
            var loggerFactory = LoggerFactory.Create(_ => { });
            _inner = new FileSystemXmlRepository(directory, loggerFactory);
        }

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            // Permissions are reasserted before every read so keys written by other means are
            // tightened too.
            SetOwnerOnlyDirectoryPermissions(_directory);
            return _inner.GetAllElements();
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            _inner.StoreElement(element, friendlyName);
            // Reasserted after the store because the inner repository creates the new key file.
            SetOwnerOnlyDirectoryPermissions(_directory);
        }
    }

    /// <summary>
    /// libc binding for setting the process umask.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern uint umask(uint mask);
}
