/*
 * Keeps one process-wide cached Settings object backed by the first row of an SQLite Settings
 * table. Reads go through Get, which loads the row once through the nested SettingsManager and
 * then returns the cache. Save replaces the cache, and the manager then turns the nested objects
 * into JSON columns and updates the table in a transaction. SaveLastNewAuditCheck stamps the
 * audit-check time in the cache, when it is loaded, and in the database. The cache, the loaded
 * flag, the lock and the manager are static, so every SettingsHelper instance shares them, and
 * writes take the lock.
 */
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Data;
using Dalrotix.Data.Sqlite;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
namespace Dalrotix.Configuration;

[JsonConverter(typeof(JsonStringEnumMemberConverter<StartPage>))]
public enum StartPage
{
    Desktop,
    Server
}

public sealed class SettingsHelper
{
    /// <summary>
    /// Static, so every instance shares it; each constructor replaces it with the lock passed in,
    /// so later calls from any instance use the most recently supplied lock.
    /// </summary>
    private static Lock _lock = new();
    private static Settings _settings = new Settings();

    private readonly string _connectionString;
    private readonly ILokiLogger _logger;

    /// <summary>
    /// Set to true after a load or a save; once it is true, Get returns _settings without touching
    /// the database.
    /// </summary>
    private static bool _loaded = false;

    /// <summary>
    /// Created under the lock by the first Save or SaveLastNewAuditCheck; Get builds its own
    /// short-lived manager instead.
    /// </summary>
    private static SettingsManager? _settingsManager;

    public Settings Settings => Get();

    public SettingsHelper(string connectionString, ILokiLogger logger, Lock locker)
    {
        _connectionString = connectionString;
        _logger = logger;
        _lock = locker;
    }

    public void Save(Settings settings)
    {
        _logger.Debug("[SettingsHelper.Save] Saving application settings");

        using (_lock.EnterScope())
        {
            // The cache must be replaced before the manager saves, because SettingsManager.Save
            // writes the static _settings field rather than its parameter; the two are the same
            // object only because of this order.
            _settings = settings;

            if (_settingsManager == null)
            {
                _logger.Debug("[SettingsHelper.Save] Initializing SettingsManager");
                _settingsManager = new SettingsManager(_connectionString, _logger);
            }

            // The flag is set before the write, so if the save throws, the new settings stay in
            // the cache and later Get calls return them.
            _loaded = true;
            _settingsManager.Save(settings);
            
            _logger.Debug("[SettingsHelper.Save] Application settings saved successfully");
        }

    }

    public void SaveLastNewAuditCheck()
    {
        _logger.Debug("[SettingsHelper.SaveLastNewAuditCheck] Saving last new audit check timestamp");

        using (_lock.EnterScope())
        {
            if (_settingsManager == null)
            {
                _logger.Debug("[SettingsHelper.SaveLastNewAuditCheck] Initializing SettingsManager");
                _settingsManager = new SettingsManager(_connectionString, _logger);
            }

            // The cached time is local, while the database stores datetime(), which is UTC, so the
            // two values can differ by the zone offset.
            // Only a loaded cache is stamped; an unloaded one is left for Get to read in full.
            if (_loaded)
            {
                _settings.LastCheckNewWebsiteAuditCheck = DateTime.Now;
            }

            // The manager logs database errors here and does not rethrow them, so this call
            // returns normally even when the update fails.
            _settingsManager.SaveLastNewAuditCheck();
            
            _logger.Debug("[SettingsHelper.SaveLastNewAuditCheck] Last new audit check timestamp saved successfully");
        }
    }

    Settings Get()
    {
        // The flag is read without the lock, so once a load or a save has set it, reads take no
        // lock.
        if (_loaded)
        {
            _logger.Verbose("[SettingsHelper.Get] Returning cached settings");
            return _settings;
        }

        _logger.Debug("[SettingsHelper.Get] Loading settings from database");

        using (_lock.EnterScope())
        {
            // Each load builds a new manager rather than reusing _settingsManager; if Load throws,
            // _loaded stays false, so the next call tries again.
            _settings = new SettingsManager(_connectionString, _logger).Load();
            _loaded = true;
            
            _logger.Information("[SettingsHelper.Get] Settings loaded successfully from database");
            return _settings;
        }
    }


    /// <summary>
    /// Does the database and JSON work for SettingsHelper; each call opens its own connection and
    /// transaction, and the class keeps no settings of its own, though Save reads the outer static
    /// _settings.
    /// </summary>
    private sealed class SettingsManager
    {
        private readonly string _connectionString;
        private readonly ILokiLogger _logger;

        public SettingsManager(string connectionString, ILokiLogger logger)
        {
            _connectionString = connectionString;
            _logger = logger;
        }

        internal Settings Load()
        {
            _logger.Debug("[SettingsManager.Load] Starting settings load from database");

            try
            {
                Settings first;

                using (SqliteConnection con = new SqliteConnection(_connectionString))
                {
                    con.OpenConnection(true);
                    // Only the first row by Id is read; the transaction covers just this query and
                    // is disposed without a commit.
                    using (SqliteTransaction tran = con.BeginTransaction())
                        first = con.Query<Settings>("SELECT * FROM Settings ORDER BY Id LIMIT 1;", null, tran).FirstOrDefault();
                }

                _logger.Debug("[SettingsManager.Load] Deserializing settings properties");

                // When the JSON is missing, a fresh default object is used, so
                // GoogleSheetsFormattingSettings is always set after a successful load.
                if (first.SerializedGoogleSheetsFormattingSettings.IsNotNullOrEmpty())
                {
                    first.GoogleSheetsFormattingSettings =
                        JsonHelper.Deserialize<GoogleSheetsFormattingSettings>(
                            first.SerializedGoogleSheetsFormattingSettings.AsMemory());
                }
                else
                {
                    first.GoogleSheetsFormattingSettings = new GoogleSheetsFormattingSettings();
                }

                if (first.SerializedServers.IsNotNullOrEmpty())
                {
                    first.Servers = JsonHelper.Deserialize<List<Server>>(first.SerializedServers.AsMemory());
                }

                // Covers both an empty column and JSON that deserializes to null, so Servers is
                // never null after a successful load.
                if (first.Servers == null)
                {
                    first.Servers = new List<Server>();
                }

                // If the column is empty or its JSON gives null, ServerKeys keeps whatever value
                // Dapper mapped onto the row object.
                if (first.SerializedServerKeys.IsNotNullOrEmpty())
                {
                    List<License.Abstractions.Server.ServerKey> list =
                        JsonHelper.Deserialize<List<License.Abstractions.Server.ServerKey>>(
                            first.SerializedServerKeys.AsMemory());

                    if (list != null)
                    {
                        // RAD1001: list sorted from oldest to newest, change so it's newest first
                        first.ServerKeys = list.OrderByDescending(k => k.Id).ToList();
                    }
                }

                // A stored 0 counts as unset, so a row with PageSize 0 loads as 100; the default
                // is not written back to the table.
                if (first.PageSize == 0)
                {
                    _logger.Debug("[SettingsManager.Load] Setting default PageSize to 100");
                    first.PageSize = 100;
                }
                
                _logger.Information("[SettingsManager.Load] Settings loaded and deserialized successfully");
                return first;
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "[SettingsManager.Load] Failed to load settings");
                throw;
            }
        }

        /// <summary>
        /// Errors are logged, the transaction rolled back and the error rethrown to the caller.
        /// </summary>
        internal void Save(Settings settings)
        {
            _logger.Debug("[SettingsManager.Save] Starting settings save to database");

            using (SqliteConnection con = new SqliteConnection(_connectionString))
            {
                con.OpenConnection(false);
                using (SqliteTransaction tran = con.BeginTransaction())
                {
                    try
                    {
                        _logger.Debug("[SettingsManager.Save] Enriching logger properties");
                        // Enrichment runs before the write, so the logger's global properties
                        // change even if the update later fails.
                        EnrichLoggers(settings);

                        _logger.Debug("[SettingsManager.Save] Serializing settings");
                        // Serialize writes JSON back into the Serialized properties, so it must
                        // run first for the object handed to the UPDATE to carry current JSON.
                        Serialize(settings);

                        string sql = SqliteSqlBuilder.Update<Settings>(null);
                        // Dapper binds the statement's parameters from the properties of
                        // _settings, which is the same object as settings when the call comes from
                        // SettingsHelper.Save.
                        CommandDefinition cmd = new(sql, _settings, tran);
                        con.Execute(cmd);
                        tran.Commit();
                        
                        _logger.Debug("[SettingsManager.Save] Settings saved to database successfully");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "[SettingsManager.Save] Failed to save settings, rolling back transaction");
                        tran.Rollback();
                        _logger.Fatal(ex, "[SettingsManager.Save] Failed to save settings");
                        throw;
                    }
                }
            }
        }

        internal void SaveLastNewAuditCheck()
        {
            _logger.Debug("[SettingsManager.SaveLastNewAuditCheck] Updating LastCheckNewWebsiteAuditCheck timestamp");

            try
            {
                using (SqliteConnection con = new SqliteConnection(_connectionString))
                {
                    con.OpenConnection(false);
                    using (SqliteTransaction tran = con.BeginTransaction())
                    {
                        try
                        {
                            // The statement has no WHERE clause, so every row gets the value of
                            // SQLite's datetime(), which is a UTC text timestamp.
                            CommandDefinition cmd = new("UPDATE Settings SET LastCheckNewWebsiteAuditCheck = datetime()", null, tran);
                            con.Execute(cmd);
                            tran.Commit();
                            
                            _logger.Debug("[SettingsManager.SaveLastNewAuditCheck] LastCheckNewWebsiteAuditCheck timestamp updated successfully");
                        }
                        catch (Exception)
                        {
                            // Rolls back, then rethrows to the outer catch, which logs the error
                            // and does not rethrow it.
                            tran.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "[SettingsManager.SaveLastNewAuditCheck] Failed to save settings");
            }
        }


        /// <summary>
        /// Overwrites the three Serialized properties from their object forms, the reverse of the
        /// mapping done in Load.
        /// </summary>
        public static void Serialize(Settings settings)
        {
            settings.SerializedGoogleSheetsFormattingSettings =
                JsonHelper.Serialize(settings.GoogleSheetsFormattingSettings);

            settings.SerializedServers = JsonHelper.Serialize(settings.Servers);

            settings.SerializedServerKeys = JsonHelper.Serialize(settings.ServerKeys);
        }


        /// <summary>
        /// Adds global logger properties from the settings being saved; unset or empty values are
        /// skipped.
        /// </summary>
        private void EnrichLoggers(Settings settings)
        {
            _logger.Debug("[SettingsManager.EnrichLoggers] Adding global enrichment properties to logger");

            if (settings.UserId != null)
            {
                _logger.AddGlobalEnrichProperty("UserId", settings.UserId.Value);
            }

            if (!string.IsNullOrEmpty(settings.MachineId))
            {
                _logger.AddGlobalEnrichProperty("MachineId", settings.MachineId);
            }

            if (!string.IsNullOrEmpty(settings.Locale))
            {
                _logger.AddGlobalEnrichProperty("Locale", settings.Locale);
            }

            // A server id above zero selects the server branch, which logs the id and the IP.
            // Otherwise the proxy state is logged. For example, ServerId 0 with ProxyPort 8080 and
            // ProxyHost set gives HasProxy true plus Proxy, while ProxyPort 0 gives HasProxy
            // false.
            if (settings.ServerId > 0)
            {
                _logger.AddGlobalEnrichProperty("ServerId", settings.ServerId);

                if (settings.ServerIpAddress.IsNotNullOrEmpty())
                {
                    _logger.AddGlobalEnrichProperty("IP Address", settings.ServerIpAddress);
                }
            }
            else
            {
                if ((settings.ProxyPort > 0) && (!string.IsNullOrEmpty(settings.ProxyHost)))
                {
                    _logger.AddGlobalEnrichProperty("HasProxy", true);
                    _logger.AddGlobalEnrichProperty("Proxy", settings.ProxyHost);
                }
                else
                {
                    _logger.AddGlobalEnrichProperty("HasProxy", false);
                }
            }

            // Version is added in either branch whenever CustomerVersion is set.
            if (settings.CustomerVersion.IsNotNullOrEmpty())
            {
                _logger.AddGlobalEnrichProperty("Version", settings.CustomerVersion);
            }
        }
    }
}
