/*
 * Exports delimited text to Google Sheets for a website audit crawl. It finds or creates the Drive
 * folders and the target spreadsheet, renames the first sheet or adds sheets, and saves the
 * resulting folder and file ids to the audit and crawl records in both databases. It then streams
 * the text into a sheet in chunks, capped by the spreadsheet cell limit, and formats newly created
 * sheets. One of the create methods must run before PasteDataToSheet, because they set the
 * instance state it reads (_isNewlyCreatedSheet, _websiteAudit). Every Sheets API call goes
 * through DoActionWithExponentialBackoff and AddUserAgentAndQuotaUser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
using Sheets = global::Google.Apis.Sheets;

namespace Dalrotix.Core.Google.GoogleSheets;

/// <summary>
/// Builds on GoogleApiClient, which supplies the database sessions, the crawl, the Google account,
/// credentials and the UserAgent and ApplicationName values used below.
/// </summary>
public class GoogleSheetsClient : GoogleApiClient
{
    /// <summary>
    /// Cell cap for a whole spreadsheet. PasteDataToSheet divides it by the column count to get a
    /// line limit, e.g. 10,000,000 / 4 columns = 2,500,000 lines.
    /// </summary>
    private const int MaximumSheetCells = 10000000;
    /// <summary>
    /// Column count of a fresh grid (A to Z). PasteDataToSheet deletes the columns from the data's
    /// column count up to this index.
    /// </summary>
    private const int DefaultColumnCount = 26;
    /// <summary>
    /// Sheet and spreadsheet titles are cut to 100 characters. The same value of 100 is also the
    /// first retry delay in milliseconds in DoActionWithExponentialBackoff and the multiplier that
    /// turns a fraction into a percentage for Progress.
    /// </summary>
    private const int MaxSheetTitleLength = 100;

    /// <summary>
    /// Receives a 0 to 100 percentage from PasteDataToSheet every 10,000 lines and once more at the
    /// end of a paste.
    /// </summary>
    public Action<int> Progress;
    public Action<int> CombinedProgress;
    /// <summary>
    /// Receives the number of lines read when PasteDataToSheet stops at the line or cell limit, or
    /// when the line count reaches the line limit exactly.
    /// </summary>
    public Action<int> CellLimitReached;

    /// <summary>
    /// Loaded by the create methods when not already set. Its settings receive folder and file ids
    /// and are saved back to both databases.
    /// </summary>
    private WebsiteAudit _websiteAudit;
    /// <summary>
    /// Null until a historical export looks up its file. False means the file was found, and that
    /// is the only case in which an overwrite deletes the old sheet.
    /// </summary>
    private bool? _existingFileIsTrashed;
    /// <summary>
    /// Set when CreateSpreadSheetWithSheetsInFolders creates a spreadsheet. PasteDataToSheet reads
    /// it to skip the row reset and to decide on formatting, so the create call has to come first.
    /// </summary>
    private bool _isNewlyCreatedSheet;
    private readonly GoogleSheetsFormattingSettings _googleSheetsFormattingSettings;

    internal GoogleSheetsClient(
        IProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl,
        GoogleAccount googleAccount)
        : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
    {
        // The formatting settings come from the global settings at construction.
        // GetSpreadSheetTitle and BuildFormattingRequest read this field, and the
        // historical-export branch sets AddTitleDate on it.
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        _googleSheetsFormattingSettings = settings.GoogleSheetsFormattingSettings;
    }

    /// <summary>
    /// Builds a Sheets service authorised by the given credential, with its base URI resolved
    /// through BackendEnvironment.GoogleApi.
    /// </summary>
    protected static SheetsService InitSheetsService(UserCredential credential) => new(
        new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = ApplicationName,
            BaseUri = Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://sheets.googleapis.com/")
        });

    /// <summary>
    /// Single-sheet export: resolves the audit, creates or reuses a spreadsheet with one sheet
    /// titled settings.SheetName, then pastes the whole reader into that sheet. It returns the
    /// folder and spreadsheet ids filled in during creation.
    /// </summary>
    protected GoogleSheetsUploadResult CreateAndUploadToSheetToFolders(StreamReader reader, string delimiter, GoogleSheetsExportSettings settings)
    {
        var credential = GetAuthorisedCredential();
        var service = InitSheetsService(credential);

        var sheetItem = new GoogleSheetItem
        {
            Title = settings.SheetName,
            ShouldCreateSheet = true
        };

        var sheetItemList = new List<IGoogleSheetItem>
        {
            sheetItem
        };

        // Assigning the field here means CreateSpreadSheetWithSheetsInFolders skips its own load
        // and works on the audit chosen by the fallback below.
        _websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));

        //Check if parent audit is null or has no name
        if (_websiteAudit == null || _websiteAudit.Name.IsNullOrEmpty())
        {
            //Parent audit is null, fetch a single,as we know their is only one audit right now.
            _websiteAudit = _processDatabaseSession.Query(new GetSingleWebsiteAuditQuery());
        }

        // Settings must be deserialised before GoogleSheetsSettings is read or written during
        // creation.
        _websiteAudit.DeserializeAll();

        var driveClient = new GoogleDriveClient(
            _processDatabaseSession, _websiteAuditCrawl, _googleAccount, _websiteAudit, credential);

        var createdSheet = CreateSpreadSheetWithSheetsInFolders(
            driveClient, service, sheetItemList, settings, out var uploadResult);

        // sheetItem is the same object placed in sheetItemList, so the SheetId filled in by
        // MapSheetsToSheetItemList during creation can be read here.
        var sheetId = sheetItem.SheetId;

        // Rows are reset to 1000 only if settings.ResetToDefaultRowCount is set and the
        // spreadsheet was reused rather than newly created.
        PasteDataToSheet(
            settings, reader, delimiter, service, createdSheet, sheetId,
            settings.ResetToDefaultRowCount);

        return uploadResult;
    }

    /// <summary>
    /// Finds or creates the spreadsheet for an export, records ids and folder URLs on the audit and
    /// crawl, and lays out one sheet per item that should be created. It returns the refreshed
    /// spreadsheet, with each created item's SheetId filled in. Historical exports reuse their
    /// earlier file by title, while other exports always get a new spreadsheet.
    /// </summary>
    internal Sheets.v4.Data.Spreadsheet CreateSpreadSheetWithSheetsInFolders(
        GoogleDriveClient driveClient,
        SheetsService service,
        List<IGoogleSheetItem> sheetItemList,
        GoogleSheetsExportSettings settings,
        out GoogleSheetsUploadResult uploadResult)
    {
        // Loads the audit only if CreateAndUploadToSheetToFolders or an earlier call has not
        // already done so.
        if (_websiteAudit == null)
        {
            _websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));
        }

        _websiteAudit.DeserializeAll();
        // These flags are true only while no historical id is stored. Near the end they decide
        // whether this run's spreadsheet id is saved as the historical one.
        var setAuditSheetId = _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId.IsNullOrEmpty();
        var setHintSheetId = _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId.IsNullOrEmpty();

        uploadResult = new GoogleSheetsUploadResult();
        // Drive folders are created or found first. The project folder id is taken from the
        // structure entry flagged IsProjectFolder.
        var folderStructure = driveClient.CreateFolders();
        var projectFolderId = folderStructure.Structure.FirstOrDefault(f => f.IsProjectFolder).Id;
        var folderId = string.Empty;
        var sheetId = string.Empty;

        // An empty file name falls back to the sheet name, so the title and the sheet-title search
        // below always have a name to work with.
        if (settings.FileName.IsNullOrEmpty())
        {
            settings.FileName = settings.SheetName;
        }

        // Historical exports never get a date in the title, so the title from GetSpreadSheetTitle
        // stays the same from crawl to crawl. The GetFile lookup below finds the file by that
        // title. Both the formatting settings and this export's settings are changed.
        if (string.Equals(HistoricDataExport.SheetName, settings.FileName, StringComparison.Ordinal) ||
            string.Equals(HistoricalHintDataExport.SheetName, settings.FileName, StringComparison.Ordinal))
        {
            _googleSheetsFormattingSettings.AddTitleDate = false;
            settings.AddTitleDate = false;
        }

        // Decorated title, e.g. "Audit - example.com - " followed by the crawl's finish time when
        // those options are on. It is used for the lookup and for the rename request.
        var spreadSheetName = GetSpreadSheetTitle(settings.FileName, settings);

        // Template exports get their own folder, All uses the project folder, AuditReport uses the
        // audit folder, and every other type uses the hint folder.
        if (settings.ExportType == GoogleSheetsExportType.TemplatesStarters ||
            settings.ExportType == GoogleSheetsExportType.TemplatesSolutions)
        {
            folderId = driveClient.CreateHtmlTemplateFolders(folderStructure, settings);
        }
        else if (settings.ExportType == GoogleSheetsExportType.All)
        {
            folderId = projectFolderId;
        }
        else
        {
            folderId = settings.ExportType == GoogleSheetsExportType.AuditReport ?
                folderStructure.AuditFolder.Id :
                folderStructure.HintFolder.Id;
        }

        //Check if historical file exists, previously trashed, should create it
        if (string.Equals(HistoricDataExport.SheetName, settings.FileName, StringComparison.Ordinal))
        {
            // The lookup uses the decorated title, not the bare file name. When nothing is found,
            // the stored id is cleared and a new spreadsheet is created below.
            var existingFile = driveClient.GetFile(spreadSheetName, folderId);

            //If file not found
            if (existingFile == null)
            {
                _existingFileIsTrashed = true;
                //Save changes to settings
                 _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId = null;
            }
            else
            {
                _existingFileIsTrashed = false;
                // Reusing the found file's id skips the creation step below, and the existing file
                // keeps its sheets and formatting.
                sheetId = existingFile.Id;
            }
        }
        else if (string.Equals(HistoricalHintDataExport.SheetName, settings.FileName, StringComparison.Ordinal))
        {
            var existingFile = driveClient.GetFile(spreadSheetName, folderId);

            //If file not found
            if (existingFile == null)
            {
                _existingFileIsTrashed = true;
                //Save changes to settings
                _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId = null;
            }
            else
            {
                _existingFileIsTrashed = false;
                sheetId = existingFile.Id;
            }
        }

        // New spreadsheets are created through Drive under the bare file name and renamed to
        // spreadSheetName by the batch below.
        if (sheetId.IsNullOrEmpty())
        {
            sheetId = driveClient.CreateSpreadsheet(settings.FileName, folderId).Id;
            _isNewlyCreatedSheet = true;
        }

        var sheetRequest = service.Spreadsheets.Get(sheetId);
        AddUserAgentAndQuotaUser(sheetRequest);
        // The field mask limits the response to each sheet's title and id, which is all the
        // overwrite search needs.
        sheetRequest.Fields = "sheets.properties(title,sheetId)";

        Sheets.v4.Data.Spreadsheet spreadSheet = null;
        // DoActionWithExponentialBackoff returns quietly on a 404 and leaves spreadSheet null,
        // which is turned into an exception below.
        DoActionWithExponentialBackoff(() => { spreadSheet = sheetRequest.Execute(); });

        // A shortcut (https://ux.stackexchange.com/a/196064) to a file in trash binds an ID and returns a 404 https://developers.google.com/drive/api/guides/handle-errors#cannot_get_all_items_in_a_google_shared_drive_folder_or_my_drive
        if (spreadSheet == null)
        {
            throw new Exception("Google Sheets API Timed Out. Please try again later.");
        }

        spreadSheet.DeveloperMetadata = new List<Sheets.v4.Data.DeveloperMetadata>();

        // Deletes only when a historical file was found. For non-historical exports
        // _existingFileIsTrashed is null, the `is false` test fails, and nothing is deleted.
        if (settings.OverwriteExistingFile)
        {
            if (_existingFileIsTrashed is false)
            {
                //Delete the sheet if it existed previously
                var batchUpdateDelete = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
                {
                    Requests = new List<Sheets.v4.Data.Request>()
                };

                var deleteRequest = new Sheets.v4.Data.Request();
                deleteRequest.DeleteSheet = new Sheets.v4.Data.DeleteSheetRequest();

                // The first sheet whose title equals the file name is chosen. With no match
                // SheetId stays unset and no delete request is sent.
                foreach (var sheet in spreadSheet.Sheets)
                {
                    if (string.Equals(sheet.Properties.Title, settings.FileName, StringComparison.Ordinal))
                    {
                        deleteRequest.DeleteSheet.SheetId = sheet.Properties.SheetId;
                        break;
                    }
                }

                if (deleteRequest.DeleteSheet.SheetId.HasValue)
                {
                    batchUpdateDelete.Requests.Add(deleteRequest);
                    BatchUpdate(service, batchUpdateDelete, sheetId);
                }
            }
        }

        //Update upload result
        uploadResult.FolderId = folderId;
        uploadResult.SpreadsheetId = sheetId;

        if (folderId.IsNotNullOrEmpty())
        {
            // For an All export the audit keeps the project folder URL, while the crawl gets the
            // same URL with the project folder id replaced by the audit folder id.
            var uploadedFolderUrl = uploadResult.GetFolderUrl();

            if (settings.ExportType == GoogleSheetsExportType.All)
            {
                _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = uploadedFolderUrl;
                uploadedFolderUrl = uploadedFolderUrl.Replace(folderId, folderStructure.AuditFolder.Id);
            }

            _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = uploadedFolderUrl;

            //Store latest Ids
            if (string.Equals(HistoricDataExport.SheetName, settings.FileName, StringComparison.Ordinal) && setAuditSheetId && sheetId.IsNotNullOrEmpty())
            {
                _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId = sheetId;

                _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId = sheetId;
            }

            if (string.Equals(HistoricalHintDataExport.SheetName, settings.FileName, StringComparison.Ordinal) && setHintSheetId && sheetId.IsNotNullOrEmpty())
            {
                _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId = sheetId;
                _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId = sheetId;
            }
        }

        // Runs on every export, so the stored project folder id always follows the folder
        // structure found above.
        if (projectFolderId.IsNotNullOrEmpty())
        {
            //Set project id if it doesn't exist or is different
            _websiteAudit.Settings.GoogleSheetsSettings.GoogleDriveProjectFolderId = projectFolderId;
            _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveProjectFolderId = projectFolderId;
        }

        //Save to db
        _websiteAudit.Serialize();
        // The audit and the crawl are each written to both the main and the process database, so
        // both hold the same folder and file ids.
        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(_websiteAudit));
        _processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(_websiteAudit));

        _websiteAuditCrawl.Serialize();
        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
        _processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));

        var batchUpdate = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
        {
            Requests = new List<Sheets.v4.Data.Request>()
        };

        // Only items with ShouldCreateSheet take part, and they receive consecutive SheetIndex
        // values; e.g. items A (create), B (skip) and C (create) get 0, null and 1.
        var sheetCount = 0;
        foreach (var sheetItemInList in sheetItemList)
        {
            if (sheetItemInList.ShouldCreateSheet)
            {
                var request = new Sheets.v4.Data.Request();

                // The first created item renames both the spreadsheet, to spreadSheetName, and its
                // first sheet. Each later item adds a sheet with its own title, truncated to 100
                // characters.
                if (sheetCount == 0)
                {
                    //We're going to update the first sheet of the sheet not create a new one.
                    var renameFile = new Sheets.v4.Data.Request
                    {
                        UpdateSpreadsheetProperties = new Sheets.v4.Data.UpdateSpreadsheetPropertiesRequest
                        {
                            Properties = new Sheets.v4.Data.SpreadsheetProperties
                            {
                                Title = spreadSheetName
                            },
                            Fields = "title"
                        }
                    };
                    batchUpdate.Requests.Add(renameFile);

                    request.UpdateSheetProperties = new Sheets.v4.Data.UpdateSheetPropertiesRequest
                    {
                        Properties = new Sheets.v4.Data.SheetProperties
                        {
                            Title = sheetItemInList.Title.Truncate(MaxSheetTitleLength)
                        },
                        Fields = "title"
                    };
                }
                else
                {
                    request.AddSheet = new Sheets.v4.Data.AddSheetRequest
                    {
                        Properties = new Sheets.v4.Data.SheetProperties
                        {
                            Title = sheetItemInList.Title.Truncate(MaxSheetTitleLength)
                        }
                    };
                }

                batchUpdate.Requests.Add(request);
                sheetItemInList.SheetIndex = sheetCount++;
            }
        }

        // All rename and add requests go out as one batch call.
        BatchUpdate(service, batchUpdate, sheetId);

        // Fetched again without a field mask so the response includes the ids of the sheets just
        // added.
        sheetRequest = service.Spreadsheets.Get(sheetId);
        AddUserAgentAndQuotaUser(sheetRequest);

        DoActionWithExponentialBackoff(() => spreadSheet = sheetRequest.Execute());

        if (spreadSheet == null)
        {
            throw new Exception("Get Google Sheetsheets Errored");
        }

        // Copies each created item's sheet id from the refreshed spreadsheet, using the SheetIndex
        // assigned above.
        MapSheetsToSheetItemList(sheetItemList, spreadSheet);

        return spreadSheet;
    }

    /// <summary>
    /// Looks up an existing spreadsheet without creating one. The folder is resolved as in the
    /// create methods, except that All falls through to the hint folder here, and the file is found
    /// by the bare file name. Returns null when Drive finds no file or the Sheets API answers 404.
    /// </summary>
    protected GoogleSheetsUploadResult GetGoogleSheetsUploadResult(
        GoogleDriveClient driveClient,
        SheetsService service,
        GoogleSheetsExportSettings settings)
    {
        var folderStructure = driveClient.CreateFolders();

        string folderId;

        if (settings.ExportType == GoogleSheetsExportType.TemplatesStarters ||
            settings.ExportType == GoogleSheetsExportType.TemplatesSolutions)
        {
            folderId = driveClient.CreateHtmlTemplateFolders(folderStructure, settings);
        }
        else
        {
            folderId = settings.ExportType == GoogleSheetsExportType.AuditReport ?
                folderStructure.AuditFolder.Id :
                folderStructure.HintFolder.Id;
        }

        var file = driveClient.GetFile(settings.FileName, folderId);

        if (file == null)
        {
            return null;
        }

        var sheetRequest = service.Spreadsheets.Get(file.Id);
        AddUserAgentAndQuotaUser(sheetRequest);

        Sheets.v4.Data.Spreadsheet sheet = null;
        DoActionWithExponentialBackoff(() => { sheet = sheetRequest.Execute(); });

        if (sheet == null)
        {
            Log.Warning("Google could not find spreadsheet {FileName} in {FolderId}", settings.FileName, folderId);
            return null;
        }

        return new GoogleSheetsUploadResult
        {
            SpreadsheetId = sheet.SpreadsheetId,
            FolderId = folderId
        };
    }

    /// <summary>
    /// Always creates a new spreadsheet, with no historical lookup or overwrite. It names the
    /// spreadsheet through GetSpreadSheetTitle and lays out sheets the same way as
    /// CreateSpreadSheetWithSheetsInFolders. It leaves _isNewlyCreatedSheet untouched and saves
    /// only the crawl's folder URL.
    /// </summary>
    internal Sheets.v4.Data.Spreadsheet CreateAllHintsSpreadSheetAndFolders(
        GoogleDriveClient driveClient,
        SheetsService service,
        List<IGoogleSheetItem> sheetItemList,
        GoogleSheetsExportSettings settings,
        out GoogleSheetsUploadResult uploadResult)
    {
        uploadResult = new GoogleSheetsUploadResult();
        var folderStructure = driveClient.CreateFolders();

        string folderId = string.Empty;
        if (settings.ExportType == GoogleSheetsExportType.TemplatesStarters ||
            settings.ExportType == GoogleSheetsExportType.TemplatesSolutions)
        {
            folderId = driveClient.CreateHtmlTemplateFolders(folderStructure, settings);
        }
        else
        {
            folderId = settings.ExportType == GoogleSheetsExportType.AuditReport ?
                folderStructure.AuditFolder.Id :
                folderStructure.HintFolder.Id;
        }

        var sheetId = driveClient.CreateSpreadsheet(settings.FileName, folderId).Id;

        var sheetRequest = service.Spreadsheets.Get(sheetId);
        AddUserAgentAndQuotaUser(sheetRequest);

        Sheets.v4.Data.Spreadsheet spreadSheet = null;
        DoActionWithExponentialBackoff(() => { spreadSheet = sheetRequest.Execute(); });

        // A null return happens before uploadResult gets any ids, so the caller's out value is an
        // empty result.
        if (spreadSheet == null)
        {
            Log.Warning("Google could not create spreadsheet {FileName} in {FolderId}", settings.FileName, folderId);
            return null;
        }

        //Update upload result
        uploadResult.FolderId = folderId;
        uploadResult.SpreadsheetId = sheetId;

        // Only the crawl record is updated here; the audit record is not touched.
        if (folderId.IsNotNullOrEmpty())
        {
            _websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = uploadResult.GetFolderUrl();
            _websiteAuditCrawl.Serialize();
            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
            _processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
        }

        var batchUpdate = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
        {
            Requests = new List<Sheets.v4.Data.Request>()
        };

        var sheetCount = 0;
        foreach (var sheetItemInList in sheetItemList)
        {
            if (sheetItemInList.ShouldCreateSheet)
            {
                var request = new Sheets.v4.Data.Request();

                if (sheetCount == 0)
                {
                    //We're going to update the first sheet of the sheet not create a new one.
                    var renameFile = new Sheets.v4.Data.Request
                    {
                        UpdateSpreadsheetProperties = new Sheets.v4.Data.UpdateSpreadsheetPropertiesRequest
                        {
                            Properties = new Sheets.v4.Data.SpreadsheetProperties
                            {
                                Title = GetSpreadSheetTitle(settings.FileName, settings)
                            },
                            Fields = "title"
                        }
                    };
                    batchUpdate.Requests.Add(renameFile);

                    request.UpdateSheetProperties = new Sheets.v4.Data.UpdateSheetPropertiesRequest
                    {
                        Properties = new Sheets.v4.Data.SheetProperties
                        {
                            Title = sheetItemInList.Title.Truncate(MaxSheetTitleLength)
                        },
                        Fields = "title"
                    };
                }
                else
                {
                    request.AddSheet = new Sheets.v4.Data.AddSheetRequest
                    {
                        Properties = new Sheets.v4.Data.SheetProperties
                        {
                            Title = sheetItemInList.Title.Truncate(MaxSheetTitleLength)
                        }
                    };
                }

                batchUpdate.Requests.Add(request);
                sheetItemInList.SheetIndex = sheetCount++;
            }
        }

        BatchUpdate(service, batchUpdate, sheetId);

        sheetRequest = service.Spreadsheets.Get(sheetId);
        AddUserAgentAndQuotaUser(sheetRequest);

        // Fetched again without a field mask so the new sheets' ids are present for the mapping
        // below.
        DoActionWithExponentialBackoff(() => spreadSheet = sheetRequest.Execute());

        MapSheetsToSheetItemList(sheetItemList, spreadSheet);

        return spreadSheet;
    }

    /// <summary>
    /// Relies on position k in sheet.Sheets belonging to the item given SheetIndex k: index 0 is
    /// the renamed first sheet, and added sheets follow in request order. Items without a
    /// SheetIndex keep their current SheetId.
    /// </summary>
    protected static void MapSheetsToSheetItemList(List<IGoogleSheetItem> sheetItemList, Sheets.v4.Data.Spreadsheet sheet)
    {
        foreach (var sheetItem in sheetItemList)
        {
            if (sheetItem.SheetIndex != null)
            {
                sheetItem.SheetId = sheet.Sheets[sheetItem.SheetIndex.Value].Properties.SheetId;
            }
        }
    }

    /// <summary>
    /// Streams delimited text into one sheet. It reads the header to count columns, trims the grid,
    /// buffers lines into chunks of about five million characters, and pastes each chunk at the
    /// next free row. It stops at the line or cell limit and sends formatting with the last batch
    /// when allowed. The reader must be seekable, because it is rewound twice.
    /// </summary>
    protected void PasteDataToSheet(GoogleSheetsExportSettings settings, StreamReader reader, string delimiter, SheetsService service, Sheets.v4.Data.Spreadsheet createdSheet, int? sheetId, bool resetToDefaultRowCount)
    {
        // The header is read only to count columns. A null read means an empty stream, and nothing
        // is sent.
        var headerLine = reader.ReadLine();

        if (headerLine == null)
        {
            return;
        }

        //Line above consumed first line of reader stream, so we need to reset
        reader.DiscardBufferedData();
        reader.BaseStream.Seek(0, SeekOrigin.Begin);

        //Now set up the export.
        var lineCount = reader.BaseStream.CountLines();

        if (lineCount == 0)
        {
            return;
        }

        reader.DiscardBufferedData();
        reader.BaseStream.Seek(0, SeekOrigin.Begin);

        // The column count comes from the header with the first delimiter character trimmed from
        // both ends, then split on the full delimiter; "Url,Title,Status," gives 3.
        var numberOfColumns = headerLine.Trim(delimiter[0]).Split(new[] { delimiter }, StringSplitOptions.None).Length;

        //Data Batching-------

        //Cell maximum is 10,000,000 for all worksheets in a spreadsheet, so cut each out through splitting by multiple of maximum rows
        var maximumPayload = (int)Math.Round(MaximumSheetCells / (decimal)numberOfColumns, 0);

        var maximumLines = lineCount > maximumPayload ? maximumPayload : lineCount;

        //Reset an existing sheet to the default row count of 1000
        if (!_isNewlyCreatedSheet && resetToDefaultRowCount)
        {
            //Delete rows beyond the first 1000
            try
            {
                var deleteRows = new Sheets.v4.Data.Request
                {
                    DeleteDimension = new Sheets.v4.Data.DeleteDimensionRequest()
                    {
                        Range = new Sheets.v4.Data.DimensionRange()
                        {
                            SheetId = sheetId,
                            Dimension = "ROWS",
                            StartIndex = 1000,
                            EndIndex = int.MaxValue
                        }
                    }
                };

                var delete = new List<Sheets.v4.Data.Request>
                {
                    deleteRows
                };

                var deleteReqBody = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
                {
                    Requests = delete
                };

                BatchUpdate(service, deleteReqBody, createdSheet.SpreadsheetId);
            }
            catch (Exception ex)
            {
                // A failed row reset is logged and the paste continues with the rows as they are.
                LogError(ex, "Error in PasteDataToSheet when deleting existing rows for {SheetName}", settings.SheetName);
            }
        }

        //Remove excess columns
        if (numberOfColumns < DefaultColumnCount)
        {
            var deleteColumns = new Sheets.v4.Data.Request
            {
                DeleteDimension = new Sheets.v4.Data.DeleteDimensionRequest()
                {
                    Range = new Sheets.v4.Data.DimensionRange()
                    {
                        SheetId = sheetId,
                        Dimension = "COLUMNS",
                        StartIndex = numberOfColumns,
                        EndIndex = DefaultColumnCount
                    }
                }
            };

            var delete = new List<Sheets.v4.Data.Request>
            {
                deleteColumns
            };

            var deleteReqBody = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
            {
                Requests = delete
            };

            BatchUpdate(service, deleteReqBody, createdSheet.SpreadsheetId);
        }

        // lineIndex counts all lines read, options counts the lines in the current unsent chunk,
        // rowIndex is the grid row where that chunk will be pasted, and payload is the running
        // cell total.
        var lineIndex = 0;
        var options = 0;
        var rowIndex = 0;
        var payload = 0;
        var line = new StringBuilder();

        while (true)
        {
            var currentLine = reader.ReadLine();

            if (currentLine == null)
            {
                break;
            }

            options++;
            lineIndex++;
            payload += numberOfColumns;

            // The first line of each chunk (options is 1) has a leading byte-order mark removed
            // before it is buffered. Every other line is only trimmed of the first delimiter
            // character.
            if (options != 1)
            {
                line.AppendLine(currentLine.Trim(delimiter[0]));
            }
            else
            {
                var lTrimmedHeader = currentLine.Trim(delimiter[0]);
                var utf8Bom = Encoding.UTF8.GetPreamble();
                var lHeaderBytes = Encoding.UTF8.GetBytes(lTrimmedHeader);

                // The mark is detected by comparing the line's UTF-8 bytes with Encoding.UTF8's
                // preamble byte by byte. On a match the remaining bytes are decoded back into the
                // line.
                var containsBom = utf8Bom.Length > 0 && lHeaderBytes.Length >= utf8Bom.Length;

                for (var i = 0; i < utf8Bom.Length; i++)
                {
                    if (lHeaderBytes.Length <= i || lHeaderBytes[i] != utf8Bom[i])
                    {
                        containsBom = false;
                        break;
                    }
                }

                if (containsBom)
                {
                    lTrimmedHeader = Encoding.UTF8.GetString(lHeaderBytes, utf8Bom.Length, lHeaderBytes.Length - utf8Bom.Length);
                }

                line.AppendLine(lTrimmedHeader);
            }

            // The current line has already been appended when the line limit stops the loop, so it
            // goes out with the final paste.
            if (lineIndex > maximumLines)
            {
                CellLimitReached?.Invoke(lineIndex);

                break;
            }

            if (payload + numberOfColumns > MaximumSheetCells)
            {
                // we're going to go over 10,000,000 cells
                CellLimitReached?.Invoke(lineIndex);

                break;
            }

            // Every 10,000 lines Progress reports lineIndex / maximumLines times 100; e.g. 20,000
            // of 80,000 lines reports 25.
            if (lineIndex % 10000 == 0)
            {
                var percentage = (decimal)lineIndex / maximumLines * MaxSheetTitleLength;
                Progress?.Invoke((int)Math.Round(percentage, 0));
            }

            // Once the buffer passes 5,000,000 characters the chunk is pasted at rowIndex and the
            // counters move on, so no single request carries the whole file.
            if (line.Length > 5000000)
            {
                var pasteData = new Sheets.v4.Data.Request
                {
                    PasteData = new Sheets.v4.Data.PasteDataRequest
                    {
                        Coordinate =
                            new Sheets.v4.Data.GridCoordinate
                            { ColumnIndex = 0, RowIndex = rowIndex, SheetId = sheetId },
                        Data = line.ToString(),
                        Type = "PASTE_NORMAL",
                        Delimiter = delimiter
                    }
                };

                var data = new List<Sheets.v4.Data.Request>
                {
                    pasteData
                };

                var reqBody = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
                {
                    Requests = data
                };

                // Chunks after the first send an append of options rows in the same batch, ahead
                // of the paste, so the grid grows to take them.
                if (rowIndex > 0)
                {
                    //Add rows first
                    var appendDim = new Sheets.v4.Data.Request
                    {
                        AppendDimension = new Sheets.v4.Data.AppendDimensionRequest
                        {
                            Dimension = "ROWS",
                            Length = options,
                            SheetId = sheetId
                        }
                    };

                    reqBody.Requests.Insert(0, appendDim);
                }

                BatchUpdate(service, reqBody, createdSheet.SpreadsheetId);

                line.Clear();

                // rowIndex advances by the chunk's line count, so the next chunk starts on the
                // next free row.
                rowIndex += options;

                options = 0;
            }
        }

        // The final batch always appends options rows and pastes whatever is left in the buffer at
        // rowIndex, even when the buffer is empty.
        var appendDims = new Sheets.v4.Data.Request
        {
            AppendDimension =
                new Sheets.v4.Data.AppendDimensionRequest
                { Dimension = "ROWS", Length = options, SheetId = sheetId }
        };

        var data2 = new Sheets.v4.Data.Request
        {
            PasteData =
                new Sheets.v4.Data.PasteDataRequest
                {
                    Coordinate = new Sheets.v4.Data.GridCoordinate
                    {
                        ColumnIndex = 0,
                        RowIndex = rowIndex,
                        SheetId = sheetId
                    },
                    Data = line.ToString(),
                    Type = "PASTE_NORMAL",
                    Delimiter = delimiter
                }
        };

        // Also reports the limit when the line count reached maximumLines exactly without breaking
        // out early.
        if (lineIndex >= maximumLines)
        {
            CellLimitReached?.Invoke(lineIndex);
        }

        //Check license
        Sheets.v4.Data.BatchUpdateSpreadsheetRequest body;
        // Formatting is only added for newly created sheets and non-Consultancy licences; reused
        // files keep their existing formatting. The requests sent are append, paste and the
        // formatting requests, in that order.
        if (LicenseClientContext.SubscriptionLicense.Type is not LicenseType.Consultancy && _isNewlyCreatedSheet)
        {
            // The rowCount used for banding and borders is options, the number of lines in the
            // final chunk. It equals the whole line count only when the data fitted in one chunk.
            var fomatting = BuildFormattingRequest(options, numberOfColumns, sheetId);
            var requests = new List<Sheets.v4.Data.Request>
            {
                appendDims,
                data2
            };
            requests.AddRange(fomatting);
            body = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
            {
                Requests = requests
            };
        }
        else
        {
            body = new Sheets.v4.Data.BatchUpdateSpreadsheetRequest
            {
                Requests = new List<Sheets.v4.Data.Request>
                {
                    appendDims,
                    data2
                }
            };
        }

        BatchUpdate(service, body, createdSheet.SpreadsheetId);

        line.Clear();

        // The final progress uses the same scale; e.g. 80,000 of 80,000 lines reports 100.
        var percentage2 = (decimal)lineIndex / maximumLines * MaxSheetTitleLength;
        Progress?.Invoke((int)Math.Round(percentage2, 0));
    }

    /// <summary>
    /// Sends one batchUpdate with the custom headers and the retry logic, then blocks for one
    /// second, so back-to-back calls from this class are at least a second apart.
    /// </summary>
    private void BatchUpdate(SheetsService service, Sheets.v4.Data.BatchUpdateSpreadsheetRequest batchUpdateRequests, string createdSheetId)
    {
        var batchRequest = service.Spreadsheets.BatchUpdate(batchUpdateRequests, createdSheetId);
        AddUserAgentAndQuotaUser(batchRequest);

        DoActionWithExponentialBackoff(() => batchRequest.Execute() );
        Task.Delay(1000).Wait();
    }

    /// <summary>
    /// Runs the action up to five times. A 404 ends the loop silently, retryable errors wait and
    /// try again, and anything else is rethrown. If all five tries fail with retryable errors, a
    /// generic exception is thrown.
    /// </summary>
    private static void DoActionWithExponentialBackoff(Action executeAction)
    {
        var retryableWebErrorCodes = Array.Empty<HttpStatusCode>();

        //Retry Exponential Backoff
        var retryCount = MaxSheetTitleLength;
        var numberOfTries = 1;
        var multiply = 1;

        while (numberOfTries <= 5)
        {
            try
            {
                executeAction.Invoke();
                break;
            }
            catch (GoogleApiException e)
            {
                // A 404 ends the loop without an exception. Callers that assign a result inside
                // the action see null and decide for themselves.
                if (e.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    //Move on silently
                    break;
                }

                if (IsRetryableSheetsError(e) || retryableWebErrorCodes.Contains(e.HttpStatusCode))
                {
                    // The waits grow as 100, 200, 400, 1000 and 3400 ms: the wait increases by 100
                    // times multiply, and multiply is multiplied by 2, 3, 4 and 5 in turn.
                    Task.Delay(retryCount).Wait();
                    retryCount = retryCount + (MaxSheetTitleLength * multiply);
                    multiply = multiply * (numberOfTries++ + 1);
                    continue;
                }

                // Any non-retryable error propagates unchanged to the caller.
                throw;
            }
        }

        // Reached only when all five attempts ended in retryable errors.
        if (numberOfTries > 5)
        {
            throw new Exception("Google Sheets Retry Attempts Failed");
        }
    }

    /// <summary>
    /// Treats 403, 500, 502 and 503 responses, and any message containing "That's an error", as
    /// worth retrying.
    /// </summary>
    internal static bool IsRetryableSheetsError(GoogleApiException ex)
    {
        return ex.HttpStatusCode == HttpStatusCode.Forbidden ||
               ex.HttpStatusCode == HttpStatusCode.ServiceUnavailable ||
               ex.HttpStatusCode == HttpStatusCode.BadGateway ||
               ex.HttpStatusCode == HttpStatusCode.InternalServerError ||
               ex.Message.Contains("That's an error");
    }

    /// <summary>
    /// Returns the bare file name unless a domain or date option is on in either the global
    /// formatting settings or this export's settings. Otherwise it appends " - " and the domain,
    /// then " - " and the crawl's finish time.
    /// </summary>
    private string GetSpreadSheetTitle(string fileName, GoogleSheetsExportSettings settings)
    {
        if (_googleSheetsFormattingSettings.AddTitleDate is false &&
            _googleSheetsFormattingSettings.AddTitleDomainName is false &&
            settings.AddTitleDate is false &&
            settings.AddTitleDomainName is false)
        {
            return fileName;
        }

        var stringBuilder = new StringBuilder();

        stringBuilder.Append(fileName);

        if (_googleSheetsFormattingSettings.AddTitleDomainName ||
            settings.AddTitleDomainName)
        {
            var domainName = new Uri(_websiteAuditCrawl.Url).Host.Replace("www.", string.Empty);

            // A part is appended only if the whole title, including the " - " separator, stays
            // within 100 characters. A part that doesn't fit is skipped rather than shortened.
            var length = stringBuilder.Length + domainName.Length + " - ".Length;

            if (length <= MaxSheetTitleLength)
            {
                stringBuilder.Append(" - ");
                stringBuilder.Append(domainName);
            }
        }

        if (_googleSheetsFormattingSettings.AddTitleDate ||
            settings.AddTitleDate)
        {
            // The crawl's finish time in invariant yyyy-MM-dd HH:mm form, 16 characters long. An
            // unfinished crawl adds nothing.
            var date = _websiteAuditCrawl.Finished.HasValue ? _websiteAuditCrawl.Finished.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty;

            if (date.IsNotNullOrEmpty())
            {
                var length = stringBuilder.Length + date.Length + " - ".Length;

                if (length <= MaxSheetTitleLength)
                {
                    stringBuilder.Append(" - ");
                    stringBuilder.Append(date);
                }
            }
        }

        // "Audit" with both options on and host "example.com" gives 19 characters before the time
        // is added, and 38 in all.
        return stringBuilder.ToString().Truncate(MaxSheetTitleLength).Trim();
    }

    /// <summary>
    /// Pastes an in-memory builder into a sheet. It encodes the text as UTF-8, detects the
    /// delimiter from the quoted header, and writes any detected delimiter back through the ref
    /// parameter so the caller keeps using it.
    /// </summary>
    protected void PasteStringBuilderToSheet(GoogleSheetsExportSettings settings, SheetsService service, Sheets.v4.Data.Spreadsheet spreadSheet, StringBuilder data, int? sheetId, ref string delimiter)
    {
        //Memory stream to read from
        using var memStream = new MemoryStream(Encoding.UTF8.GetBytes(data.ToString()));

        using var readStream = new StreamReader(memStream);

        try
        {
            //Find delimiter
            var foundDelimiter = FindDelimiter(readStream);

            if (foundDelimiter.IsNotNullOrEmpty())
            {
                delimiter = foundDelimiter;
            }
        }
        catch
        {
            //Fell back to original delimiter, carry on
        }

        // FindDelimiter has already rewound the reader, and the row reset is always skipped for
        // these pastes.
        PasteDataToSheet(settings, readStream, delimiter, service, spreadSheet, sheetId, false);

        // The builder is cleared after the paste so the caller can refill it for the next sheet.
        data.Clear();
    }

    /// <summary>
    /// Guesses the delimiter from a quoted header: the character after the second double quote. For
    /// "Url","Title" that is the comma. The reader is rewound before it returns. Returns null when
    /// there are fewer than two quotes, when a line break follows, or on any exception.
    /// </summary>
    protected static string FindDelimiter(StreamReader reader)
    {
        //try to determine ahead of time if the csv is quoted otherwise we'll just get the wrong count
        try
        {
            var header = reader.ReadLine();

            //Line above consumed first line of reader stream, so we need to reset
            reader.DiscardBufferedData();
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            var count = 0;

            for (var i = 0; i < header.Length; i++)
            {
                var c = header[i];

                if (c == '"')
                {
                    count++;

                    if (count == 2)
                    {
                        // If the second quote is the header's last character, this index is out of
                        // range, and the catch turns that into null.
                        var delimiter = header[i + 1];

                        if (delimiter == '\r')
                        {

                            return null;
                        }

                        if (delimiter == '\n')
                        {

                            return null;
                        }

                        return delimiter.ToString();
                    }
                }
            }
        }
        catch
        {
            //Fell back to original delimiter, carry on
        }

        return null;
    }

    /// <summary>
    /// Builds the formatting requests for a newly created sheet: font, row banding, borders and the
    /// header style, plus frozen rows or columns when enabled. The banding, borders and header
    /// style cover columns 0 to numberOfColumns, and the banding and borders cover rows 0 to
    /// rowCount.
    /// </summary>
    private List<Sheets.v4.Data.Request> BuildFormattingRequest(int rowCount, int numberOfColumns, int? sheetId)
    {
        var requests = new List<Sheets.v4.Data.Request>();

        //Set font
        var updateBackgroundColor = new Sheets.v4.Data.Request
        {
            RepeatCell = new Sheets.v4.Data.RepeatCellRequest
            {
                Range = new Sheets.v4.Data.GridRange
                {
                    SheetId = sheetId
                },
                Cell = new Sheets.v4.Data.CellData
                {
                    UserEnteredFormat = new Sheets.v4.Data.CellFormat
                    {
                        TextFormat = new Sheets.v4.Data.TextFormat
                        {
                            FontFamily = _googleSheetsFormattingSettings.Font,
                        }
                    }
                },
                Fields = "userEnteredFormat(textFormat)"
            }
        };
        requests.Add(updateBackgroundColor);

        //Add banding
        var addBanding = new Sheets.v4.Data.Request
        {
            AddBanding = new Sheets.v4.Data.AddBandingRequest
            {
                BandedRange = new Sheets.v4.Data.BandedRange()
                {
                    Range = new Sheets.v4.Data.GridRange
                    {
                        SheetId = sheetId,
                        StartRowIndex = 0,
                        EndRowIndex = rowCount,
                        StartColumnIndex = 0,
                        EndColumnIndex = numberOfColumns

                    },
                    RowProperties = new Sheets.v4.Data.BandingProperties
                    {
                        FirstBandColor = GoogleSheetsColour.HexToColor(_googleSheetsFormattingSettings.FirstRowColour, "#FFFFFF"),
                        SecondBandColor = GoogleSheetsColour.HexToColor(_googleSheetsFormattingSettings.SecondRowColour, "#FFFFFF"),
                        HeaderColor = GoogleSheetsColour.HexToColor(_googleSheetsFormattingSettings.HeaderRowColour, "#FFFFFF"),
                    }
                }
            }
        };
        requests.Add(addBanding);


        //Add borders
        var borderColor = GoogleSheetsColour.HexToColor(_googleSheetsFormattingSettings.BorderColour, "#FFFFFF");
        // Solid lines of width 1 on the top, the bottom and between rows over the same range as
        // the banding. No vertical borders are set.
        var updateBorders = new Sheets.v4.Data.Request
        {
            UpdateBorders = new Sheets.v4.Data.UpdateBordersRequest
            {
                Range = new Sheets.v4.Data.GridRange
                {
                    SheetId = sheetId,
                    StartRowIndex = 0,
                    EndRowIndex = rowCount,
                    StartColumnIndex = 0,
                    EndColumnIndex = numberOfColumns
                },
                Top = new Sheets.v4.Data.Border()
                {
                    Style = "SOLID",
                    Width = 1,
                    Color = borderColor
                },
                Bottom = new Sheets.v4.Data.Border()
                {
                    Style = "SOLID",
                    Width = 1,
                    Color = borderColor
                },
                InnerHorizontal = new Sheets.v4.Data.Border()
                {
                    Style = "SOLID",
                    Width = 1,
                    Color = borderColor
                }
            }
        };
        requests.Add(updateBorders);

        //Set header row (first row) to be bold and black
        var addBolding = new Sheets.v4.Data.Request
        {
            RepeatCell = new Sheets.v4.Data.RepeatCellRequest
            {
                Range = new Sheets.v4.Data.GridRange
                {
                    SheetId = sheetId,
                    StartRowIndex = 0,
                    EndRowIndex = 1,
                    StartColumnIndex = 0,
                    EndColumnIndex = numberOfColumns
                },
                Cell = new Sheets.v4.Data.CellData
                {
                    UserEnteredFormat = new Sheets.v4.Data.CellFormat
                    {
                        TextFormat = new Sheets.v4.Data.TextFormat
                        {
                            Bold = _googleSheetsFormattingSettings.BoldHeaderRow,
                            FontFamily = _googleSheetsFormattingSettings.Font,
                            ForegroundColor = GoogleSheetsColour.HexToColor(_googleSheetsFormattingSettings.HeaderFontColour, "#000000")
                        }
                    }
                },
                Fields = "userEnteredFormat(textFormat)"
            }
        };
        requests.Add(addBolding);

        //Freeze the header row and first column
        if (_googleSheetsFormattingSettings.FreezeHeaderRow ||
            _googleSheetsFormattingSettings.FreezeFirstColumn &&
            numberOfColumns > 1)
        {
            // The field mask names only the counts being set: both options give
            // "gridProperties(frozenRowCount,frozenColumnCount)", and the header row alone gives
            // "gridProperties(frozenRowCount)".
            var fields = "gridProperties(";
            int? frozenRowCount = null;

            if (_googleSheetsFormattingSettings.FreezeHeaderRow)
            {
                frozenRowCount = 1;
                fields += "frozenRowCount";
            }

            int? frozenColumnCount = null;

            if (_googleSheetsFormattingSettings.FreezeFirstColumn &&
                numberOfColumns > 1)
            {
                frozenColumnCount = 1;
                if (frozenRowCount != null)
                {
                    fields += ",";
                }
                fields += "frozenColumnCount";
            }

            fields += ")";

            var updateSheetProperties = new Sheets.v4.Data.Request
            {
                UpdateSheetProperties = new Sheets.v4.Data.UpdateSheetPropertiesRequest
                {
                    Properties = new Sheets.v4.Data.SheetProperties
                    {
                        SheetId = sheetId,
                        GridProperties = new Sheets.v4.Data.GridProperties
                        {
                            FrozenRowCount = frozenRowCount,
                            FrozenColumnCount = frozenColumnCount
                        }
                    },
                    Fields = fields
                }
            };
            requests.Add(updateSheetProperties);
        }

        return requests;
    }

    /// <summary>
    /// Replaces the library's User-Agent header with UserAgent. It sets QuotaUser to the assigned
    /// user id, the subscription id and the current UTC date and hour, so the quota key changes
    /// hourly. The "h" format is a 12-hour clock, so 3 a.m. and 3 p.m. on one day share a key.
    /// </summary>
    private void AddUserAgentAndQuotaUser(Sheets.v4.SpreadsheetsResource.GetRequest request)
    {
        request.ModifyRequest = message =>
        {
            message.Headers.UserAgent.Clear();
            message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        };

        request.QuotaUser = $"{LicenseClientContext.SubscriptionLicense.AssignedUserId}.{LicenseClientContext.SubscriptionLicense.SubscriptionId}.{DateTime.UtcNow:yyyy.MM.dd.h}";
    }

    /// <summary>
    /// Same header and QuotaUser setup for batch update requests, which need their own overload
    /// because the request type differs.
    /// </summary>
    private void AddUserAgentAndQuotaUser(Sheets.v4.SpreadsheetsResource.BatchUpdateRequest request)
    {
        request.ModifyRequest = message =>
        {
            message.Headers.UserAgent.Clear();
            message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        };

        request.QuotaUser = $"{LicenseClientContext.SubscriptionLicense.AssignedUserId}.{LicenseClientContext.SubscriptionLicense.SubscriptionId}.{DateTime.UtcNow:yyyy.MM.dd.h}";
    }
}
