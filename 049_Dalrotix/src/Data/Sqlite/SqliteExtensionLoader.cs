/*
 * Loads native SQLite extension libraries into a Microsoft.Data.Sqlite connection, picking files
 * by operating system and process architecture under a SqliteExtensions folder in the
 * application's base directory. Both public methods open the connection if it is not open, enable
 * extension loading, load their libraries and return the same connection for chaining.
 * LoadDefaultExtensions loads every file in the platform's sqlean folder, then a regex library and
 * an xsv library. LoadVectorExtension loads only the vec library. Each path resolver checks
 * Windows, then Linux, then macOS, and throws PlatformNotSupportedException for anything else.
 */
using System.Data;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Data.Sqlite;

public static class SqliteExtensionLoader
{
    public static SqliteConnection LoadDefaultExtensions(SqliteConnection connection)
    {
        // Opens only if the connection is not already open, so a caller's open connection and its
        // state are reused. The false argument matches the writer-side call in
        // SqliteWriterContext.
        if (connection.State != ConnectionState.Open) connection.OpenConnection(false);
        connection.EnableExtensions(true);
        
        // Loaded first, so on an unsupported OS the exception comes from here, before the regex
        // and xsv paths are resolved.
        connection.LoadSqleanExtensions();

        connection.LoadExtension(GetSqliteRegexExtensionPath());
        connection.LoadExtension(GetSqliteXsvExtensionPath());
        
        return connection;
    }

    public static SqliteConnection LoadVectorExtension(SqliteConnection connection)
    {
        if (connection.State != ConnectionState.Open) connection.OpenConnection(false);
        connection.EnableExtensions(true);
        
        connection.LoadExtension(GetSqliteVecExtensionPath());
        
        return connection;
    }

    /// <summary>
    /// Builds a folder such as &lt;base&gt;/SqliteExtensions/sqlite-sqlean/win-x64 and loads every
    /// file in it. Files are taken in the order Directory.GetFiles returns them, with no extension
    /// filter. An empty folder loads nothing, while a missing folder makes GetFiles throw
    /// DirectoryNotFoundException.
    /// </summary>
    private static void LoadSqleanExtensions(this SqliteConnection connection)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "SqliteExtensions", "sqlite-sqlean");

        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            path = Path.Combine(path, "win-x64");
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Linux uses this one folder whatever the process architecture is. Only the macOS
            // branch looks at ProcessArchitecture.
            path = Path.Combine(path, "linux-x86");
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Only X64 takes the x86 folder. Every other macOS architecture, not just Arm64, falls
            // to macos-arm64.
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                path = Path.Combine(path, "macos-x86");    
            }
            else
            {
                path = Path.Combine(path, "macos-arm64");
            }
            
        }
        else
        {
            throw new PlatformNotSupportedException("Unsupported platform");
        }

        foreach (var x in Directory.GetFiles(path, "*"))
        {
            connection.LoadExtension(x);    
        }
    }

    /// <summary>
    /// Returns vec0 with the platform's library suffix. On macOS, X64 gets vec0.dylib and every
    /// other architecture gets vec0_2.dylib.
    /// </summary>
    private static string GetSqliteVecExtensionPath()
    { 
        var basePath = AppContext.BaseDirectory;
        
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-vec", "vec0.dll");
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-vec", "vec0.so");
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-vec", "vec0.dylib");
            }
            else
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-vec", "vec0_2.dylib");
            }
        }
        
        throw new PlatformNotSupportedException("Unsupported platform");
    }
    
    /// <summary>
    /// Same platform selection as the vec path. The macOS file names differ by architecture,
    /// regex0_x64.dylib versus regex_arm.dylib.
    /// </summary>
    private static string GetSqliteRegexExtensionPath()
    {
        var basePath = AppContext.BaseDirectory;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-regex", "regex0.dll");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-regex", "regex0.so");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-regex", "regex0_x64.dylib");
            }
            else
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-regex", "regex_arm.dylib");
            }
        }

        throw new PlatformNotSupportedException("Unsupported platform");
    }
    
    /// <summary>
    /// Same platform selection again. On macOS, X64 loads xsv0_x64.dylib and any other architecture
    /// loads xsv_arm.dylib.
    /// </summary>
    private static string GetSqliteXsvExtensionPath()
    {
        var basePath = AppContext.BaseDirectory;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-xsv", "xsv0.dll");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return Path.Combine(basePath, "SqliteExtensions", "sqlite-xsv", "xsv0.so");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-xsv", "xsv0_x64.dylib");
            }
            else
            {
                return Path.Combine(basePath, "SqliteExtensions", "sqlite-xsv", "xsv_arm.dylib");
            }
        }

        throw new PlatformNotSupportedException("Unsupported platform");
    }
}
