/*
 * Creates a new website audit from a settings file. Import reads the file as text and passes it to
 * CreateFromSerializedSettings, which deserializes WebsiteAuditCrawlSettings with Pascal-case
 * options and inserts a WebsiteAudit record. It then creates a data directory and a Files
 * directory, writing the record again after each step. Finally it adjusts the settings: resource
 * analysis is turned on where needed, a Google date window is set, Google accounts are unbound and
 * Sheets is reset. Any failure produces an error result. Import reports it through Errored and
 * returns null. The audit record can already exist in the database when a directory step fails.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Website;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;

namespace Dalrotix.Core.WebsiteAuditor
{
    public class WebsiteAuditFromSettingsImporter
    {
        private readonly MainDatabaseSession _mainDatabaseSession;
        private readonly ILogger _logger;
        private readonly bool _isCloud;

        public Action Started;
        public Action<WebsiteAudit> Finished;
        public Action<int> Update;
        public Action<string> Errored;

        /// <summary>
        /// A single writable database session is opened here and used for every command this
        /// instance issues. The cloud flag chooses Error or Warning as the log level for read and
        /// directory failures.
        /// </summary>
        public WebsiteAuditFromSettingsImporter(ILogger logger)
        {
            _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            _logger = logger.ForContext(GetType());
            _isCloud = StaticServiceProvider.Common.DalrotixConfig.IsCloud;
        }

        /// <summary>
        /// Returns null both when the file cannot be read and when creation fails, each time after
        /// invoking Errored with a message. Otherwise it returns the successful result.
        /// </summary>
        public WebsiteAuditImportResult? Import(string importFilePath)
        {
            string serializedSettings;
            try
            {
                using var reader = File.OpenText(importFilePath);
                serializedSettings = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Errored?.Invoke("Failed to extract the settings from the imported file.");
                if (_isCloud)
                {
                    _logger.Error(ex, "Failed to read settings from sbs file {FilePath}", importFilePath);
                }
                else
                {
                    _logger.Warning(ex, "Failed to read settings from sbs file {FilePath}", importFilePath);
                }

                return null;
            }

            var result = CreateFromSerializedSettings(serializedSettings.AsMemory(), importFilePath);
            if (result.IsError)
            {
                Errored?.Invoke(result.ErrorMessage);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Every database write below is preceded by websiteAudit.Serialize(), so each insert or
        /// update carries the audit's current state.
        /// </summary>
        private WebsiteAuditImportResult CreateFromSerializedSettings(ReadOnlyMemory<char> serializedSettings, string importFilePath)
        {
            WebsiteAudit? websiteAudit = null;
            try
            {
                WebsiteAuditCrawlSettings? settings;
                try
                {
                    // If this yields null, the settings.Url access below throws, and the outer
                    // catch turns that into an error result.
                    settings = JsonHelper.Deserialize<WebsiteAuditCrawlSettings>(
                        serializedSettings,
                        DefaultJsonSerializerOptions.PascalJsonSerializerOptions
                    );
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Cannot deserialize settings from sbs file {FilePath}", importFilePath);
                    return new WebsiteAuditImportResult(websiteAudit: null)
                    {
                        IsError = true,
                        ErrorMessage = $"Cannot deserialize settings: {ex}"
                    };
                }

                // Settings is this same settings object, so later changes to settings also change
                // the audit's Settings.
                websiteAudit = new WebsiteAudit
                {
                    Name = "Imported: " + settings.Url,
                    Description = "Website project create via settings import",
                    IsFavorite = true,
                    LatestStatus = WebsiteAuditorStatus.None,
                    NumberOfCrawls = 0,
                    Settings = settings,
                    Url = settings.Url
                };

                // WebsiteAuditLogId is zeroed before the insert.
                settings.WebsiteAuditLogId = 0;
                websiteAudit.Serialize();

                _mainDatabaseSession.ExecuteCommand(new InsertWebsiteAuditCommand(websiteAudit));

                try
                {
                    // Directory creation happens only after the insert. On failure, the error text
                    // is stored on the already-inserted record and the result still carries that
                    // audit.
                    var directory = WebsiteAuditManager.GetOrCreateUniqueDirectoryPath(websiteAudit);
                    var settingsInformation = StaticServiceProvider.Common.SettingsHelper.Settings;
                    websiteAudit.DataDirectoryPath = Path.Combine(settingsInformation.AuditDataDirectory, directory);

                    DirectoryManager.DeleteAndCreateDirectory(websiteAudit.DataDirectoryPath);

                    websiteAudit.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                }
                catch (Exception ex)
                {
                    websiteAudit.Error = $"Error creating data directory {websiteAudit.DataDirectoryPath} - {ex}";
                    websiteAudit.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

                    if (_isCloud)
                    {
                        _logger.Error(ex, "Error creating data directory {DataDirectoryPath} for {Url}", websiteAudit.DataDirectoryPath, websiteAudit.Url);
                    }
                    else
                    {
                        _logger.Warning(ex, "Error creating data directory {DataDirectoryPath} for {Url}", websiteAudit.DataDirectoryPath, websiteAudit.Url);
                    }

                    return new WebsiteAuditImportResult(websiteAudit)
                    {
                        IsError = true,
                        ErrorMessage = "Error creating data folder for audit."
                    };
                }

                // A FileDirectoryPath that is still empty defaults to a Files folder inside the
                // new data directory.
                if (websiteAudit.FileDirectoryPath.IsNullOrEmpty())
                {
                    websiteAudit.FileDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, "Files");
                }

                try
                {
                    DirectoryManager.CreateDirectory(websiteAudit.FileDirectoryPath);
                    websiteAudit.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                }
                catch (Exception ex)
                {
                    websiteAudit.Error = $"Error creating file directory {websiteAudit.FileDirectoryPath} - {ex}";
                    websiteAudit.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

                    if (_isCloud)
                    {
                        _logger.Error(ex, "Error creating file directory {FileDirectoryPath} for {Url}", websiteAudit.FileDirectoryPath, websiteAudit.Url);
                    }
                    else
                    {
                        _logger.Warning(ex, "Error creating file directory {FileDirectoryPath} for {Url}", websiteAudit.FileDirectoryPath, websiteAudit.Url);
                    }

                    return new WebsiteAuditImportResult(websiteAudit)
                    {
                        IsError = true,
                        ErrorMessage = "Error creating data folder for audit."
                    };
                }

                // Frontend or mobile analysis switches on resource analysis.
                if (settings.DoFrontend || settings.DoMobileAnalysis)
                {
                    settings.DoResourceAnalysis = true;
                }

                // The window ends yesterday and spans GoogleDays days; with GoogleDays 28,
                // GoogleFromDate is today minus 29 days and GoogleToDate is today minus 1.
                var days = settings.GoogleDays;
                settings.GoogleFromDate = DateTime.Today.AddDays(-(days + 1));
                settings.GoogleToDate = settings.GoogleFromDate.AddDays(days);

                // Imported settings never keep Google Analytics or Search Console bindings; both
                // are switched off with their account ids and site URL cleared. Both settings
                // objects are assumed non-null here.
                settings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                settings.GoogleAnalyticsSettings.ProfileId = 0;
                settings.DoGoogleAnalytics = false;

                settings.DoGoogleSearchConsole = false;
                settings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                settings.GoogleSearchConsoleSettings.SiteUrl = string.Empty;

                // Code coverage analysis expands into both CSS and JavaScript coverage.
                if (settings.DoCodeCoverageAnalysis)
                {
                    websiteAudit.Settings.DoCssCoverageAnalysis = true;
                    settings.DoCssCoverageAnalysis = true;
                    websiteAudit.Settings.DoJavaScriptCoverageAnalysis = true;
                    settings.DoJavaScriptCoverageAnalysis = true;
                }

                settings.GoogleSheetsSettings = new GoogleSheetsSettings();

                websiteAudit.NumberOfCrawls = 0;

                // This final update stores the adjusted settings; the earlier writes held the
                // values as imported.
                websiteAudit.Serialize();
                _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

                return new WebsiteAuditImportResult(websiteAudit) { IsSuccess = true };
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "An error occurred whilst creating a website audit from settings for {Url}", websiteAudit?.Url);

                return new WebsiteAuditImportResult(websiteAudit: null)
                {
                    IsError = true,
                    ErrorMessage = $"An error occurred whilst creating a website audit from settings: {ex}"
                };
            }
        }
    }
}
