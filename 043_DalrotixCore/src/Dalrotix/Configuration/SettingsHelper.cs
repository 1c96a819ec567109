/*
 * Keeps a process-wide cached copy of the first row of a SQLite Settings table and writes changes
 * back through several paths. Get loads the row on first use, and ReplaceCached, Reload and Save
 * swap the cached object under CacheLock. Licence fields, protected secrets and the JWT retirement
 * flag are written by narrow UPDATE statements, and the full reflected update skips those columns.
 * The cache flag and object are static, so every SettingsHelper instance sees the same snapshot,
 * while account telemetry tagging is tracked per instance. Licence writes take RowWriteGate before
 * CacheLock, and no path here takes them in the opposite order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Security;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.Monitoring.Logging;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Configuration;

public sealed class SettingsHelper
{
    private readonly string _connectionString;
    private readonly ILokiLogger _logger;
    private readonly ILogger _log;

    public SettingsHelper(string connectionString, ILokiLogger logger)
    {
        _connectionString = connectionString;
        _logger = logger;
        // ForContext may yield null, in which case the unscoped logger is used directly.
        _log = logger.ForContext<SettingsHelper>() ?? logger;
    }

    /// <summary>
    /// Static, so all helpers share one cache; set only under CacheLock by Get and ReplaceCached.
    /// </summary>
    private static bool _loaded;
    private static Settings _settings = new Settings();

    /// <summary>
    /// Created lazily by Save and SaveLastNewAuditCheck and then reused, so its failure-suppression
    /// state in SaveLastNewAuditCheck carries across calls and instances.
    /// </summary>
    private static SettingsManager? _settingsManager;

    /// <summary>
    /// Each read goes through Get and so takes CacheLock, loading from the database if nothing is
    /// cached yet.
    /// </summary>
    public Settings Settings => Get();

    /// <summary>The connection string this helper reads and writes through.</summary>
    internal string ConnectionString => _connectionString;

    /// <summary>Columns the reflected settings update leaves alone, because other writers own them.</summary>
    private static readonly List<string> RelayEnrollmentColumnsOwnedByTheEnrollmentStore = ["ProtectedRelayInstallationEnrollment", "RelayInstallationId", "RelayInstallationGeneration", "RelayEnrollmentVersion", "RelaySubdomain"];

    /// <summary>
    /// Secret columns written only through PersistProtectedSetting, so a full settings save cannot
    /// overwrite or clear them.
    /// </summary>
    private static readonly List<string> ProtectedSecretColumnsOwnedByTheProtectedSettingsStore = ["McpBearerKey", "ProtectedMcpBearerKey", "ProtectedJwtSigningKey"];

    /// <summary>The retirement flag of the superseded JWT signing key, written only by <see cref="RetireLegacyJwtKey"/>.</summary>
    private static readonly List<string> JwtKeyRetirementColumnOwnedByStartup = ["LegacyJwtKeyRetired"];

    /// <summary>How long a write waits for the settings database's busy handler.</summary>
    private const int WriterBusyTimeoutSeconds = 10;

    /// <summary>
    /// The three lists hold nine column names in all: five relay, three secret and one retirement
    /// column.
    /// </summary>
    internal static ReadOnlyCollection<string> ColumnsExcludedFromTheReflectedUpdate { get; } = new(RelayEnrollmentColumnsOwnedByTheEnrollmentStore.Concat(ProtectedSecretColumnsOwnedByTheProtectedSettingsStore).Concat(JwtKeyRetirementColumnOwnedByStartup).ToList());

    /// <summary>
    /// Built once, on first use of the class, from the Settings type minus the excluded columns;
    /// SettingsManager.Save runs it against the cached settings.
    /// </summary>
    internal static string UpdateSettingsSql { get; } = SqliteSqlBuilder.Update<Settings>(ColumnsExcludedFromTheReflectedUpdate.ToList());

    /// <summary>
    /// Guards _loaded, _settings and the per-instance telemetry fields; Reload and SaveLicenseState
    /// enter it and then call methods that enter it again on the same thread.
    /// </summary>
    private static readonly Lock CacheLock = new();

    /// <summary>Serialises licence-state writes within this process.</summary>
    internal static SemaphoreSlim RowWriteGate { get; } = new(1, 1);

    /// <summary>Turns on tagging of the shared logger's global properties with the identity
    /// of the cached account, applying it at once when the settings are already loaded.</summary>
    public void EnableDesktopAccountTelemetry()
    {
        // Taking the lock keeps the flag change and the first tagging from racing a concurrent
        // ReplaceCached.
        using (CacheLock.EnterScope())
        {
            _desktopAccountTelemetry = true;

            if (_loaded)
            {
                EnrichDesktopAccountTelemetry(_settings);
            }
        }
    }

    private void EnrichDesktopAccountTelemetry(Settings settings)
    {
        // Tagging stays off until EnableDesktopAccountTelemetry runs on this instance, so cache
        // replacements before that change nothing.
        if (!_desktopAccountTelemetry)
        {
            return;
        }

        (int, int, LicenseType, string) identity = (settings.UserId ?? 0, settings.SubscriptionLicenseId ?? 0, settings.LicenseType, settings.MachineId);
        (int, int, LicenseType, string)? applied = _desktopLogIdentity;
        // Skips re-tagging when nothing relevant changed. For example, UserId 5, licence id 0, the
        // same type and device twice in a row tag only once. A null UserId or licence id is
        // compared as 0.
        if (applied is not null && applied.Value == identity)
        {
            return;
        }

        try
        {
            _logger.AddGlobalEnrichProperty("UserId", identity.Item1);
            _logger.AddGlobalEnrichProperty("LoggedInUserId", identity.Item1);
            _logger.AddGlobalEnrichProperty("SubscriptionLicenseId", identity.Item2);
            _logger.AddGlobalEnrichProperty("License", settings.LicenseType.ToString());
            _logger.AddGlobalEnrichProperty("dalrotix.device.id", settings.MachineId ?? string.Empty);
            // Email and name are always tagged empty rather than taken from the settings.
            _logger.AddGlobalEnrichProperty("UserEmail", string.Empty);
            _logger.AddGlobalEnrichProperty("UserName", string.Empty);
            // Recorded only after every property was added, so a throw part-way leaves the
            // previous identity and the next call tries again.
            _desktopLogIdentity = identity;
        }
        catch (Exception)
        {
            // Leave the applied identity cleared so the next settings reload retries.
        }
    }

    private bool _desktopAccountTelemetry;

    /// <summary>
    /// Last identity pushed to the logger by this instance; null until the first successful
    /// tagging.
    /// </summary>
    private (int UserId, int LicenseId, LicenseType Licence, string Device)? _desktopLogIdentity;

    /// <summary>Replaces the cached settings with <paramref name="settings"/>, carrying
    /// resolved secrets forward first (see <see cref="CarryResolvedSecretsForward"/>).</summary>
    public void ReplaceCached(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        using (CacheLock.EnterScope())
        {
            // Must run before _settings is replaced, because it reads the outgoing cached object.
            CarryResolvedSecretsForward(settings);

            _settings = settings;
            _loaded = true;
            // Tags the logger with the new account once the cache holds it, if tagging is enabled.
            EnrichDesktopAccountTelemetry(settings);
        }
    }

    /// <summary>Copies a cached plaintext secret onto <paramref name="incoming"/> when the
    /// incoming plaintext is blank and both hold the same non-blank protected value.</summary>
    private static void CarryResolvedSecretsForward(Settings incoming)
    {
        Settings cached = _settings;
        // The same object needs no copying, and copying onto itself would change nothing.
        if (ReferenceEquals(cached, incoming))
        {
            return;
        }

        foreach (ProtectedSettingDefinition definition in ProtectedSettings.All)
        {
            // Definitions without a plaintext column have nothing to carry.
            if (definition.PlaintextColumn is null)
            {
                continue;
            }

            // Example: cached plaintext "k" with protected "P", incoming plaintext blank with
            // protected "P", so the incoming object gets "k". If the incoming protected value is
            // blank or differs from the cached one, the cached plaintext does not belong to it and
            // is left behind.
            if (string.IsNullOrWhiteSpace(definition.ReadPlaintext(incoming)) && !string.IsNullOrWhiteSpace(definition.ReadPlaintext(cached)))
            {
                string? protectedValue = definition.ReadProtected(incoming);

                if (string.IsNullOrWhiteSpace(protectedValue))
                {
                    continue;
                }

                if (!string.Equals(definition.ReadProtected(cached), protectedValue, StringComparison.Ordinal))
                {
                    continue;
                }

                definition.WritePlaintext(incoming, definition.ReadPlaintext(cached));
            }
        }
    }

    /// <summary>Binds the license client's settings accessor and save delegate to this
    /// helper's cached settings and database.</summary>
    public void BindLicenseContext(ILicenseClientContext licenseClientContext)
    {
        ArgumentNullException.ThrowIfNull(licenseClientContext);

        // Each call adds another pair of handlers, so binding the same context twice doubles them.
        licenseClientContext.GetLicenseSettings += () => Settings;
        licenseClientContext.SaveLicenseSettings += settings =>
        {
            // Only desktop Settings objects can be saved here; any other implementation is
            // silently ignored.
            if (settings is not Settings desktopSettings)
            {
                return;
            }

            // With no account email yet, the licence owner email is adopted and the whole row
            // saved, which also replaces the cache with this object; otherwise only the licence
            // columns are written.
            if (string.IsNullOrEmpty(desktopSettings.Email))
            {
                desktopSettings.Email = settings.LicenseOwnerEmail;
                Save(desktopSettings);
            }
            else
            {
                SaveLicenseState(desktopSettings);
            }
        };
    }

    /// <summary>
    /// Persists only the licence fields of the row owned by <c>settings.UserId</c>.
    /// <para>Returns whether the row was updated. Failures are logged and reported as false.</para>
    /// </summary>
    public bool SaveLicenseState(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Waits up to ten seconds for another licence write in this process; on timeout nothing is
        // written and false is returned.
        if (!RowWriteGate.Wait(TimeSpan.FromSeconds(WriterBusyTimeoutSeconds)))
        {
            _log.Warning("Licence state for {UserId} not saved: the settings row stayed locked by another writer", settings.UserId);
            return false;
        }

        try
        {
            return SaveLicenseStateHoldingGate(settings);
        }
        finally
        {
            // Released in finally so a throw from the write cannot leave the gate held.
            RowWriteGate.Release();
        }
    }

    private bool SaveLicenseStateHoldingGate(Settings settings)
    {
        // The database write runs inside CacheLock, so cache readers wait out a busy database, up
        // to the ten-second timeout.
        using (CacheLock.EnterScope())
        {
            int rows;

            try
            {
                using SqliteConnection connection = OpenBoundedConnection();
                // SQLite's IS treats two NULLs as equal, so a settings object with no UserId still
                // matches a row whose UserId is NULL; a plain = would match nothing.
                rows = connection.Execute("""
                    UPDATE Settings
                    SET SubscriptionLicenseId = @SubscriptionLicenseId,
                        LicenseType = @LicenseType,
                        LicenseExpiryDate = @LicenseExpiryDate,
                        LicenseOwnerEmail = @LicenseOwnerEmail,
                        LicenseChecked = @LicenseChecked,
                        LicenseServerConnectionFailed = @LicenseServerConnectionFailed,
                        LicenseCheckFailed = @LicenseCheckFailed,
                        LicenseCheckedFailedReason = @LicenseCheckedFailedReason
                    WHERE UserId IS @UserId;
                    """,
                    new
                    {
                        settings.SubscriptionLicenseId,
                        settings.LicenseType,
                        settings.LicenseExpiryDate,
                        settings.LicenseOwnerEmail,
                        settings.LicenseChecked,
                        settings.LicenseServerConnectionFailed,
                        settings.LicenseCheckFailed,
                        settings.LicenseCheckedFailedReason,
                        settings.UserId
                    });
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to save the licence state for {UserId}", settings.UserId);
                return false;
            }

            // Zero rows means no row has that UserId, so the cache is not touched.
            if (rows == 0)
            {
                // The row no longer holds this account, so the cache is left untouched.
                _log.Warning("Licence state for {UserId} not saved: the settings row now holds another account", settings.UserId);
                return false;
            }

            // Copy the written fields into the cache only when it still belongs to the same account.
            Settings current = _settings;
            // When the caller passed the cached object itself, its fields already hold the written
            // values, so nothing is copied; a different object for another account must not
            // overwrite the cache.
            bool outcomeIsCurrent = !ReferenceEquals(current, settings) && current.UserId == settings.UserId;

            if (outcomeIsCurrent)
            {
                current.SubscriptionLicenseId = settings.SubscriptionLicenseId;
                current.LicenseType = settings.LicenseType;
                current.LicenseExpiryDate = settings.LicenseExpiryDate;
                current.LicenseOwnerEmail = settings.LicenseOwnerEmail;
                current.LicenseChecked = settings.LicenseChecked;
                current.LicenseServerConnectionFailed = settings.LicenseServerConnectionFailed;
                current.LicenseCheckFailed = settings.LicenseCheckFailed;
                current.LicenseCheckedFailedReason = settings.LicenseCheckedFailedReason;
            }

            // Called even when nothing was copied; the identity check inside skips unchanged
            // values.
            EnrichDesktopAccountTelemetry(current);
            return true;
        }
    }

    /// <summary>Reloads the cached settings from the database and returns the fresh snapshot.</summary>
    public Settings Reload()
    {
        using (CacheLock.EnterScope())
        {
            // A fresh manager is used for each reload; ReplaceCached then carries secrets forward
            // and tags telemetry.
            Settings settings = new SettingsManager(_logger, _connectionString).Load();
            ReplaceCached(settings);
            return settings;
        }
    }

    public void Save(Settings settings)
    {
        // The cache is replaced before the write, so it keeps the new values even when the save
        // then fails and throws.
        ReplaceCached(settings);

        // Created lazily outside CacheLock and then reused.
        _settingsManager ??= new SettingsManager(_logger, _connectionString);
        // Throws when the write fails, after SettingsManager has logged it.
        _settingsManager.Save(settings);
    }

    /// <summary>Stores <paramref name="protectedValue"/> in <paramref name="protectedColumn"/>
    /// and, when <paramref name="plaintextColumn"/> is given, clears that column in the same write.
    /// <para>Returns whether a settings row was updated; failures are logged and reported as false.</para>
    /// </summary>
    public bool PersistProtectedSetting(string protectedColumn, string? plaintextColumn, string protectedValue)
    {
        // Both values are checked before anything reaches SQL, so blanks fail with an
        // ArgumentException and not a database error.
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedColumn);
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedValue);
        // Column names cannot be SQL parameters, so they are checked and then placed into the
        // statement text.
        RequireSimpleIdentifier(protectedColumn);

        if (plaintextColumn is not null)
        {
            RequireSimpleIdentifier(plaintextColumn);
        }

        // Both column names were checked to be plain identifiers above.
        string nullPlaintext = plaintextColumn is null ? string.Empty : $", {plaintextColumn} = NULL";

        try
        {
            using SqliteConnection connection = OpenBoundedConnection();
            // No WHERE clause, so every row in the table is updated. The cached settings object is
            // not changed here.
            int rows = connection.Execute($"UPDATE Settings SET {protectedColumn} = @ProtectedValue{nullPlaintext};", new { ProtectedValue = protectedValue });

            // An empty table updates nothing; that is logged and reported as false.
            if (rows == 0)
            {
                _log.Error("No settings row to store {ProtectedColumn} in", protectedColumn);
            }

            return rows > 0;
        }
        catch (Exception e)
        {
            _log.Error(e, "Failed to store {ProtectedColumn}", protectedColumn);
            return false;
        }
    }

    /// <summary>Marks the superseded JWT signing key as retired. Returns whether the flag
    /// was newly set; failures are logged and reported as false.</summary>
    public bool RetireLegacyJwtKey()
    {
        try
        {
            using SqliteConnection connection = OpenBoundedConnection();
            // IFNULL counts a NULL flag as not retired. Once the flag is 1 the update matches
            // nothing, so a second call returns false.
            return connection.Execute("UPDATE Settings SET LegacyJwtKeyRetired = 1 WHERE IFNULL(LegacyJwtKeyRetired, 0) = 0;") > 0;
        }
        catch (Exception e)
        {
            _log.Error(e, "Failed to retire the superseded JWT signing key");
            return false;
        }
    }

    /// <summary>Opens this helper's database with a busy timeout, so a write that meets a
    /// lock held elsewhere waits for it instead of failing at once.</summary>
    private SqliteConnection OpenBoundedConnection()
    {
        // The builder keeps the other connection settings and only replaces the timeout, in
        // seconds.
        SqliteConnection connection = new(new SqliteConnectionStringBuilder(_connectionString) { DefaultTimeout = WriterBusyTimeoutSeconds }.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // The caller only owns the connection once Open succeeds, so a failed open disposes it
            // here before rethrowing.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Rejects any column name that is not made of ASCII letters, digits and
    /// underscores, because the name becomes SQL text.</summary>
    private static void RequireSimpleIdentifier(string columnName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(columnName);

        foreach (char c in columnName)
        {
            // Example: "Protected_Key2" passes, while "Key;X" or "Key Name" throw. A leading digit
            // is accepted.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                throw new ArgumentException($"'{columnName}' is not a plain column identifier.", nameof(columnName));
            }
        }
    }

    internal int Update(string sql, object parameters)
    {
        // Runs against the main database session factory rather than this helper's connection
        // string, and returns the row count that Dapper reports.
        return MainDatabaseSessionFactory.CreateWriteableSession().Execute((connection, transaction) => connection.Execute(new CommandDefinition(commandText: sql,
            parameters: parameters,
            transaction: transaction)));
    }

    public void SaveLastNewAuditCheck()
    {
        _settingsManager ??= new SettingsManager(_logger, _connectionString);
        using (CacheLock.EnterScope())
        {
            // Only a loaded cache is stamped; an unloaded one is left for Get to read in full.
            if (_loaded)
            {
                // The cache takes local DateTime.Now, while the database column is set by SQLite's
                // datetime().
                _settings.LastCheckNewWebsiteAuditCheck = DateTime.Now;
            }
        }

        // Runs outside CacheLock; the manager logs its own failures and does not rethrow.
        _settingsManager.SaveLastNewAuditCheck();
    }

    /// <summary>Returns the cached settings, loading them from the database on first use.</summary>
    internal Settings Get()
    {
        using (CacheLock.EnterScope())
        {
            // Once loaded, every later call returns the same object until ReplaceCached swaps it.
            if (_loaded)
            {
                return _settings;
            }

            // The first load assigns the cache directly, so no secrets are carried forward and no
            // telemetry tagging happens.
            _settings = new SettingsManager(_logger, _connectionString).Load();
            _loaded = true;

            _log.Information("Settings loaded successfully from database");

            return _settings;
        }
    }

    /// <summary>
    /// Enriches the registered loggers with the loaded settings.
    /// </summary>
    internal static void EnrichLoggers(Settings settings, ILokiLogger logger)
    {
        if (settings.UserId.HasValue)
            logger.AddGlobalEnrichProperty("UserId", settings.UserId.Value);
        if (!string.IsNullOrEmpty(settings.MachineId))
            logger.AddGlobalEnrichProperty("MachineId", settings.MachineId);
        if (!string.IsNullOrEmpty(settings.Locale))
            logger.AddGlobalEnrichProperty("Locale", settings.Locale);

        // Example: ServerId 3 tags the server id and any IP address. ServerId 0 with ProxyPort
        // 8080 and a non-empty host tags a proxy. Otherwise HasProxy is tagged false.
        if (settings.ServerId > 0)
        {
            logger.AddGlobalEnrichProperty("ServerId", settings.ServerId);
            if (settings.ServerIpAddress.IsNotNullOrEmpty())
                logger.AddGlobalEnrichProperty("IP Address", settings.ServerIpAddress);
        }
        else if (settings.ProxyPort > 0 && settings.ProxyHost.IsNotNullOrEmpty())
        {
            logger.AddGlobalEnrichProperty("HasProxy", true);
            logger.AddGlobalEnrichProperty("Proxy", settings.ProxyHost);
        }
        else
        {
            logger.AddGlobalEnrichProperty("HasProxy", false);
        }

        // Version and OS details are tagged on every call, whatever the settings hold.
        logger.AddGlobalEnrichProperty("Version", ApplicationVersionExtensions.CurrentVersion.ToString());
        logger.AddGlobalEnrichProperty("OS", OperatingSystemDetails.Family);
        logger.AddGlobalEnrichProperty("OSArch", OperatingSystemDetails.Architecture);
        logger.AddGlobalEnrichProperty("OSVersion", OperatingSystemDetails.Version);
    }

    private sealed class SettingsManager
    {
        private readonly ILokiLogger _logger;
        private readonly ILogger _log;
        private readonly string _connectionString;

        public SettingsManager(ILokiLogger logger, string connectionString)
        {
            _logger = logger;
            // Same null fallback as the outer constructor.
            _log = logger.ForContext<SettingsManager>() ?? logger;
            _connectionString = connectionString;
        }

        internal Settings Load()
        {
            using SqliteConnection connection = new(_connectionString);
            connection.Open();

            // Only the row with the lowest Id is read. QuerySingle throws when the table is empty,
            // and that error reaches the caller.
            Settings settings = connection.QuerySingle<Settings>("SELECT * FROM Settings ORDER BY Id LIMIT 1;");

            if (settings.SerializedGoogleSheetsFormattingSettings.IsNotNullOrEmpty())
            {
                // Blank JSON gives default formatting settings instead of null.
                settings.GoogleSheetsFormattingSettings = JsonHelper.Deserialize<GoogleSheetsFormattingSettings>(settings.SerializedGoogleSheetsFormattingSettings.AsMemory());
            }
            else
            {
                settings.GoogleSheetsFormattingSettings = new GoogleSheetsFormattingSettings();
            }

            if (settings.SerializedServers.IsNotNullOrEmpty())
            {
                settings.Servers = JsonHelper.Deserialize<List<Server>>(settings.SerializedServers.AsMemory());
            }

            // Also covers JSON that deserialises to null, so Servers is never null after loading.
            if (settings.Servers is null)
            {
                settings.Servers = new List<Server>();
            }

            if (settings.SerializedServerKeys.IsNotNullOrEmpty())
            {
                List<License.Abstractions.Server.ServerKey>? keys = JsonHelper.Deserialize<List<License.Abstractions.Server.ServerKey>>(settings.SerializedServerKeys.AsMemory());
                if (keys is not null)
                {
                    // Ordinal descending by Id, so "b" precedes "a" and "9" precedes "10". Blank
                    // or null JSON leaves ServerKeys as it was.
                    settings.ServerKeys = [.. keys.OrderByDescending(k => k.Id, StringComparer.Ordinal)];
                }
            }

            // A zero page size from the row becomes 100.
            if (settings.PageSize == 0)
            {
                settings.PageSize = 100;
            }

            _log.Information("Settings loaded and deserialized successfully");

            return settings;
        }

        internal void Save(Settings settings)
        {
            MainDatabaseSession session = MainDatabaseSessionFactory.CreateWriteableSession();

            try
            {
                // Logger tagging happens before the write, so it applies even when the write then
                // fails.
                EnrichLoggers(settings, _logger);

                // Turns the object properties into their JSON columns so the update writes current
                // values.
                Serialize(settings);

                // The session logs and swallows a failed write, returning false instead of true.
                bool written = session.Execute((connection, transaction) =>
                {
                    // Binds the outer static cached settings, not the argument; the outer Save has
                    // just made them the same object through ReplaceCached.
                    CommandDefinition cmd = new(commandText: UpdateSettingsSql,
                        parameters: _settings,
                        transaction: transaction);

                    _ = connection.Execute(cmd);
                    return true;
                });

                if (!written)
                {
                    // Turns the session's swallowed failure into an exception, which the catch
                    // below logs once and rethrows.
                    throw new InvalidOperationException("The settings could not be written to the database.");
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to save settings for {UserId}", settings.UserId);
                throw;
            }
        }

        internal void SaveLastNewAuditCheck()
        {
            try
            {
                MainDatabaseSession session = MainDatabaseSessionFactory.CreateWriteableSession();

                session.Execute((connection, transaction) =>
                {
                    // Stamps every row with SQLite's current time in the database itself.
                    CommandDefinition cmd = new(commandText: "UPDATE Settings SET LastCheckNewWebsiteAuditCheck = datetime()",
                        transaction: transaction);

                    _ = connection.Execute(cmd);
                });

                // After a run of failures, the first success logs how many repeats were suppressed
                // and starts a fresh counter.
                if (_lastNewAuditCheckFailing)
                {
                    _lastNewAuditCheckFailures.LogSuppressedCounts();
                    _lastNewAuditCheckFailures = new();
                    _lastNewAuditCheckFailing = false;
                }
            }
            catch (Exception e)
            {
                _lastNewAuditCheckFailing = true;
                // RepeatedEventLog decides whether this repeat is logged or only counted, so a
                // persistent failure does not flood the log.
                if (_lastNewAuditCheckFailures.ShouldLog(_log, LastNewAuditCheckFailedTemplate, e))
                {
                    _log.Error(e, LastNewAuditCheckFailedTemplate);
                }
            }
        }

        internal const string LastNewAuditCheckFailedTemplate = "Failed to save last-new-audit-check timestamp";

        private bool _lastNewAuditCheckFailing;

        private RepeatedEventLog _lastNewAuditCheckFailures = new();

        public static void Serialize(Settings settings)
        {
            // The inverse of Load: object properties become the JSON text columns the update
            // writes.
            settings.SerializedGoogleSheetsFormattingSettings = JsonHelper.Serialize(settings.GoogleSheetsFormattingSettings, DefaultJsonSerializerOptions.Default);
            settings.SerializedServers = JsonHelper.Serialize(settings.Servers, DefaultJsonSerializerOptions.Default);
            settings.SerializedServerKeys = JsonHelper.Serialize(settings.ServerKeys, DefaultJsonSerializerOptions.Default);
        }
    }
}
