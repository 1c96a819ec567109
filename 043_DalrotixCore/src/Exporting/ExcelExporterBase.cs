/*
 * Base class for exporters that build an Excel workbook with FlexCel and report progress through
 * public callback fields. It holds one XlsFile in virtual mode, created empty by the constructor
 * or replaced by ImportExcelFile or SetExcelFile. Subclasses add sheets and headers, and write
 * typed cell values or whole query results paged from an IDatabaseSession. When a sheet nears
 * Excel's row limit, they continue on a numbered extra sheet. Save must come last: it sizes
 * columns, drops leftover sheets, writes the file and then sets ExcelFile to null. Static helpers
 * build .xlsx paths under a crawl's data directory, creating folders as needed.
 */
namespace Dalrotix.Core.Exporting;

using Dapper;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal abstract class ExcelExporterBase
{
    /// <summary>
    /// Number of rows AddUrls requests per page. AddUrlsByScope uses its own id window of 10,000
    /// instead.
    /// </summary>
    protected const int PageSize = 100_000;

    /// <summary>
    /// Keeps each sheet a few rows under Excel's 1,048,576 row limit; reaching it moves writing to
    /// a new sheet.
    /// </summary>
    protected const int MaximumRowCount = 1_048_570;

    /// <summary>
    /// The callbacks are invoked with ?. throughout, so any of them may be left unset.
    /// </summary>
    public Action Started;

    public Action Finished;

    public Action<int> Update;

    public Action<string> Errored;

    /// <summary>
    /// Receives the message, the percentage, the processed count and the total, in that order, as
    /// passed by SendMessage.
    /// </summary>
    public Action<string, int, int, int> UpdateMessage;

    internal abstract string Export(string fileSavePath);

    internal abstract string Generate(WebsiteAuditCrawl websiteAuditCrawl);

    public bool IsCancelled { get; private set; }

    protected XlsFile ExcelFile { get; set; }

    protected ILogger Logger { get; }

    /// <summary>
    /// Starts a new workbook in 2016 format with one sheet, so subclasses can add sheets without
    /// loading a file first.
    /// </summary>
    protected ExcelExporterBase(ILogger logger)
    {
        this.Logger = logger;

        ExcelFile = new XlsFile(true);
        // Virtual mode is set before NewFile so the new workbook is created with it on.
        this.ExcelFile.VirtualMode = true;
        this.ExcelFile.NewFile(1, TExcelFileFormat.v2016);

        // Standard row height
        this.ExcelFile.DefaultRowHeight = 290;
    }

    protected void SetExcelFile(XlsFile excelFile)
    {
        this.ExcelFile = excelFile;
    }

    /// <summary>
    /// The progress steps here are fixed and timed. An OperationCanceledException thrown from a
    /// handler ends the steps early but still returns the path.
    /// </summary>
    public string SendFile(string filePath)
    {
        try
        {
            Thread.Sleep(200);
            this.Started?.Invoke();
            this.Update?.Invoke(10);
            Thread.Sleep(200);
            this.Update?.Invoke(40);
            Thread.Sleep(200);
            this.Update?.Invoke(70);
            Thread.Sleep(200);
            this.Update?.Invoke(100);
            this.Finished?.Invoke();

            return filePath;
        }
        catch (OperationCanceledException)
        {
            return filePath;
        }
    }

    /// <summary>
    /// Replaces any current workbook with the file at filePath. Cells written before this call are
    /// dropped unless already saved.
    /// </summary>
    protected void ImportExcelFile(string filePath)
    {
        this.ExcelFile = new XlsFile(filePath);

        // This keeps memory usage down
        // https://www.tmssoftware.biz/flexcel/doc/VCLReport/Reference/Classes/TExcelFile/VirtualMode.htm
        this.ExcelFile.VirtualMode = true;
    }

    protected void ImportExcelFile(Stream fileStream)
    {
        // The false argument is passed straight to FlexCel's stream constructor.
        this.ExcelFile = new XlsFile(fileStream, false);

        // This keeps memory usage down
        this.ExcelFile.VirtualMode = true;
    }

    /// <summary>
    /// Builds the path as the directory plus the URL host with dots replaced by underscores, an
    /// underscore, exportName and .xlsx. For example, host a.b.c and exportName urls give
    /// a_b_c_urls.xlsx. The directory is created as a side effect if it is missing.
    /// </summary>
    internal static string GenerateFilePath(string dataDirectoryPath, string url, string exportName)
    {
        var uri = UriUtilities.Create(url);

        // Make sure the crawl's DataDirectory exists
        if (!Directory.Exists(dataDirectoryPath))
        {
            Directory.CreateDirectory(dataDirectoryPath);
        }

        return Path.Combine(dataDirectoryPath, uri.Host.Replace(".", "_") + "_" + exportName + ".xlsx");
    }

    /// <summary>
    /// Wraps doExport between Started with progress 5 and progress 100 with Finished. If doExport
    /// throws, the final update and Finished are not raised.
    /// </summary>
    protected void Export(Action doExport)
    {
        this.Started?.Invoke();
        this.Update?.Invoke(5);

        doExport();

        this.Update?.Invoke(100);
        this.Finished?.Invoke();
    }

    /// <summary>
    /// Writes the workbook and then empties it. Any exception inside is caught and not rethrown, so
    /// callers get no error signal. Because finally sets ExcelFile to null, a new workbook must be
    /// loaded or set before this instance writes again.
    /// </summary>
    protected void Save(string fileSavePath)
    {
        try
        {
            // Get the total number of sheets in the workbook.
            int sheetCount = this.ExcelFile.SheetCount;

            List<string> sheetsToDelete = new();
            // Sheets are numbered from 1, so the loop runs from 1 to sheetCount inclusive.
            for (int i = 1; i < sheetCount + 1; i++)
            {
                // Activate the sheet.
                this.ExcelFile.ActiveSheet = i;

                string name = this.ExcelFile.SheetName;
                // Sheets whose name starts with "Sheet" are only noted for deletion and are not
                // resized.
                if (name.StartsWith("Sheet"))
                {
                    sheetsToDelete.Add(name);
                    continue;
                }

                // Size rows and columns
                this.AutoSizeRowsAndColumns();
            }

            // We might have data on one sheet, but none on others
            // To keep it tidy, remove empty sheets
            if (sheetsToDelete.Count > 0 && sheetsToDelete.Count < sheetCount)
            {
                foreach (string sheetToDelete in sheetsToDelete)
                {
                    try
                    {
                        // Each sheet is looked up by name because deleting one renumbers the
                        // sheets after it.
                        this.ExcelFile.ActiveSheetByName = sheetToDelete;
                        this.ExcelFile.DeleteSheet(this.ExcelFile.ActiveSheet);
                    }
                    catch (Exception)
                    {
                        // Do Nothing
                    }
                }
            }

            // Select A1
            this.ExcelFile.ActiveSheet = 1;
            // Sheet 1 with cell A1 selected is the state stored in the saved file, since both are
            // set before Save.
            this.ExcelFile.SelectCell(1, 1, false);

            // Save the whole workbook.
            this.ExcelFile.Save(fileSavePath, TFileFormats.Xlsx);

            //// Empty sheets without removing headers and styles.
            sheetCount = this.ExcelFile.SheetCount;
            // Clearing runs after the save, so it only frees the in-memory copy and does not
            // affect the file on disk.
            for (int i = 1; i < sheetCount + 1; i++)
            {
                // Activate the sheet.
                this.ExcelFile.ActiveSheet = i;
                this.ExcelFile.ClearSheet();
            }
        }
        catch (Exception)
        {
            // Do Nothing
        }
        finally
        {
            this.ExcelFile = null;
            GCManager.ForceMemoryCollection();
        }
    }

    /// <summary>
    /// Inserts one sheet after the current last one, makes it active and names it. All later cell
    /// writes go to this sheet until another is activated.
    /// </summary>
    protected void AddNewWorkSheet(string sheetName)
    {
        GCManager.ForceMemoryCollection();

        // The new sheet lands at position SheetCount + 1, which is why ActiveSheet can then be set
        // to the new SheetCount.
        this.ExcelFile.InsertAndCopySheets(0, this.ExcelFile.SheetCount + 1, 1);
        this.ExcelFile.ActiveSheet = this.ExcelFile.SheetCount;
        this.ExcelFile.SheetName = sheetName;
    }

    protected void ActivateSheet(string sheetName)
    {
        this.ExcelFile.ActiveSheetByName = sheetName;
    }

    /// <summary>
    /// Starts from the cell's visible format, so existing font, borders and number format are kept.
    /// It replaces the font colour and sets a solid fill, then writes the value through
    /// AddCellValue.
    /// </summary>
    protected void AddCellValueNegativeStyling(int row, int column, object cellValue)
    {
        var format = this.ExcelFile.GetCellVisibleFormatDef(row, column);
        format.Font.Color = TUIColor.FromArgb(204, 0, 0);
        format.FillPattern.Pattern = TFlxPatternStyle.Solid;
        format.FillPattern.FgColor = TUIColor.FromArgb(255, 155, 155);
        format.FillPattern.BgColor = TExcelColor.Automatic;
        // AddFormat registers the changed format and returns its index, which SetCellFormat then
        // applies to the cell.
        this.ExcelFile.SetCellFormat(row, column, this.ExcelFile.AddFormat(format));

        this.AddCellValue(row, column, cellValue);
    }

    protected void AddCellValuePositiveStyling(int row, int column, object cellValue)
    {
        var format = this.ExcelFile.GetCellVisibleFormatDef(row, column);
        format.Font.Color = TUIColor.FromArgb(76, 119, 49);
        format.FillPattern.Pattern = TFlxPatternStyle.Solid;
        format.FillPattern.FgColor = TUIColor.FromArgb(201, 226, 184);
        format.FillPattern.BgColor = TExcelColor.Automatic;
        this.ExcelFile.SetCellFormat(row, column, this.ExcelFile.AddFormat(format));

        this.AddCellValue(row, column, cellValue);
    }

    /// <summary>
    /// Chooses the Excel cell type from the value's runtime type. Null, empty text and the text
    /// "Not Set" all become an empty cell. Numbers and dates are converted back from their string
    /// form, so the int 42 becomes the text "42" and then the number 42.
    /// </summary>
    protected void AddCellValue(int row, int column, object cellValue)
    {
        string val = cellValue?.ToString();
        if (string.IsNullOrEmpty(val) || val == "Not Set")
        {
            this.ExcelFile.SetCellValue(row, column, null);
            return;
        }

        Type t = cellValue.GetType();
        if (t == typeof(int))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToInt32(val));
        }
        else if (t == typeof(long))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToInt64(val));
        }
        else if (t == typeof(decimal))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDecimal(val));
        }
        else if (t == typeof(double))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDouble(val));
        }
        else if (t == typeof(float))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDouble(val));
        }
        else if (t == typeof(DateTime))
        {
            // DateTime.MinValue counts as no date and leaves the cell empty.
            if ((DateTime)cellValue == DateTime.MinValue)
            {
                this.ExcelFile.SetCellValue(row, column, null);
                return;
            }

            this.ExcelFile.SetCellValue(row, column, Convert.ToDateTime(val));
        }
        else
        {
            // Any other type goes through SetCellFromString, which lets FlexCel read the text as
            // it would typed input.
            this.ExcelFile.SetCellFromString(row, column, val);
        }
    }

    /// <summary>
    /// Same conversion as the other overload, but chosen by the declared dataType rather than the
    /// value's runtime type. This lets a column keep one type even when a value arrives boxed as
    /// something else.
    /// </summary>
    protected void AddCellValue(int row, int column, object cellValue, Type dataType)
    {
        string val = cellValue?.ToString();
        if (string.IsNullOrEmpty(val) || val == "Not Set")
        {
            if (dataType == typeof(int) || dataType == typeof(long) ||
                dataType == typeof(double) || dataType == typeof(float) ||
                dataType == typeof(decimal))
            {
                this.ExcelFile.SetCellValue(row, column, 0);
            }
            else if (dataType == typeof(bool))
            {
                this.ExcelFile.SetCellValue(row, column, "No");
            }
            else
            {
                this.ExcelFile.SetCellValue(row, column, null);
            }

            this.ExcelFile.SetCellValue(row, column, null);
            return;
        }

        if (dataType == typeof(int))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToInt32(val));
            return;
        }

        if (dataType == typeof(long))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToInt64(val));
            return;
        }

        if (dataType == typeof(decimal))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDecimal(val));
            return;
        }

        if (dataType == typeof(double))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDouble(val));
            return;
        }

        if (dataType == typeof(float))
        {
            this.ExcelFile.SetCellValue(row, column, Convert.ToDouble(val));
            return;
        }

        if (dataType == typeof(DateTime))
        {
            // The empty-date check is a text match, so it applies only when the current culture
            // formats DateTime.MinValue exactly as this string.
            if ("01/01/0001 00:00:00" == val)
            {
                this.ExcelFile.SetCellValue(row, column, null);
                return;
            }

            this.ExcelFile.SetCellValue(row, column, Convert.ToDateTime(val));
            return;
        }

        this.ExcelFile.SetCellFromString(row, column, val);
    }

    /// <summary>
    /// Writes headers along row 1 and skips "Id" and "RowNumber". The column counter advances only
    /// for written headers, so the remaining headers sit side by side from column 1.
    /// </summary>
    protected void AddHeaderForReportQueryResults(ReportQueryResults reportQueryResults)
    {
        if (reportQueryResults?.Headers == null)
        {
            return;
        }

        int columnCounter = 1;
        foreach (string header in reportQueryResults.Headers)
        {
            if (header == "Id" || header == "RowNumber")
            {
                continue;
            }

            this.AddColumnHeader(header, columnCounter);

            columnCounter++;
        }
    }

    public static string GenerateFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Url, name);
    }

    public static string GenerateTempFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(Path.Combine(websiteAuditCrawl.DataDirectoryPath, "temp"), websiteAuditCrawl.Url, name);
    }

    public static string GenerateTempFilePath(string tempDirectoryPath, WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(tempDirectoryPath, websiteAuditCrawl.Url, name);
    }

    public static string GenerateExportsRootFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports"), websiteAuditCrawl.Url, name);
    }

    /// <summary>
    /// The file name uses the lower-cased hint id with an "_indexable" or "_notindexable" suffix,
    /// under exports/hints.
    /// </summary>
    public static string GenerateIndexablityExportsHintsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hints.Hint hint, bool indexable)
    {
        string dir = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints");
        string type = indexable ? hint.Id.ToLower() + "_indexable" : hint.Id.ToLower() + "_notindexable";

        return GenerateFilePath(dir, websiteAuditCrawl.Url, type);
    }

    /// <summary>
    /// Looks for an existing hint export first under exports/hints, then under exports. If neither
    /// file exists, it returns the data-directory path whether or not that file exists.
    /// </summary>
    public static string GenerateClosestExportsHintsFile(WebsiteAuditCrawl websiteAuditCrawl, Hints.Hint hint)
    {
        string filePath = GenerateExportsHintsFilePath(websiteAuditCrawl, hint);
        if (File.Exists(filePath))
        {
            return filePath;
        }

        filePath = GenerateExportsHintsExportsFilePath(websiteAuditCrawl, hint);
        if (File.Exists(filePath))
        {
            return filePath;
        }

        return GenerateExportsHintsRootFilePath(websiteAuditCrawl, hint);
    }

    public static string GenerateExportsHintsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hints.Hint hint)
    {
        return GenerateFilePath(Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints"), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    public static string GenerateExportsHintsExportsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hints.Hint hint)
    {
        return GenerateFilePath(Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports"), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    public static string GenerateExportsHintsRootFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hints.Hint hint)
    {
        // Path.Combine with a single element yields that element, so this is the data directory
        // itself.
        return GenerateFilePath(Path.Combine(new string[] { websiteAuditCrawl.DataDirectoryPath }), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    public bool IsExportAlreadyGenerated(string exportFilePath)
    {
        return File.Exists(exportFilePath);
    }

    /// <summary>
    /// Creates the target file's folder. It throws on a null or empty path, and also on a path
    /// without a directory part such as a bare file name.
    /// </summary>
    protected void CreateDirectory(string fileSavePath)
    {
        if (string.IsNullOrEmpty(fileSavePath))
        {
            throw new Exception("No file path supplied");
        }

        string? dir = Path.GetDirectoryName(fileSavePath);
        if (string.IsNullOrEmpty(dir))
        {
            throw new Exception("No directory found");
        }

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    protected bool HasCancellationBeenRequested()
    {
        return this.IsCancelled;
    }

    /// <summary>
    /// Sets IsCancelled, which HasCancellationBeenRequested reports to the running export.
    /// </summary>
    public void Cancel()
    {
        this.IsCancelled = true;
    }

    /// <summary>
    /// Sizes each column by its header text in row 1 and skips columns whose header is blank.
    /// URL-like and description headers get at least 20672, Host and Rule at least 11539. Other
    /// columns are autofitted and then widened to (length + 3) * 256 when that exceeds the width
    /// read before autofitting. For example, "Status Code" has 11 characters, giving 14 * 256 =
    /// 3584.
    /// </summary>
    protected void AutoSizeRowsAndColumns()
    {
        int numberOfCols = this.ExcelFile.ColCount;
        for (int i = 1; i < numberOfCols + 1; i++)
        {
            int currentWidth = this.ExcelFile.GetColWidth(i);

            string val = this.ExcelFile.GetCellValue(1, i)?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                continue;
            }

            // EndsWith ignores case, so headers such as "Canonical url" also get the wide setting.
            if (val == "URL" || val.EndsWith("URL", StringComparison.OrdinalIgnoreCase) || val == "Learn More" || val == "Description")
            {
                if (20672 > currentWidth)
                {
                    this.ExcelFile.SetColWidth(i, 20672);
                }

                continue;
            }

            if (val == "Host" || val == "Rule")
            {
                if (11539 > currentWidth)
                {
                    this.ExcelFile.SetColWidth(i, 11539);
                }

                continue;
            }

            this.ExcelFile.AutofitCol(i, false, 1.2);

            var newWidth = (int)Math.Round((val.Length + 3) * 256m, 0, MidpointRounding.AwayFromZero);
            if (newWidth > currentWidth)
            {
                this.ExcelFile.SetColWidth(i, newWidth);
            }
        }
    }

    protected void AdjustUrlColumn(int column)
    {
        this.ExcelFile.SetColWidth(column, 20672);
    }

    protected void AddColumnHeader(string name, int column)
    {
        this.AddColumnHeader(name, 1, column);
    }

    protected void AddColumnHeader(string name, int row, int column)
    {
        // Use a header format
        var format = this.ExcelFile.GetCellVisibleFormatDef(row, column);
        // Size20 is set to 16 * 15 = 240 for header cells.
        format.Font.Size20 = 16 * 15;
        format.Font.Style = TFlxFontStyles.Bold;
        this.ExcelFile.SetCellFormat(row, column, this.ExcelFile.AddFormat(format));

        this.ExcelFile.SetCellFromString(row, column, name);
    }

    /// <summary>
    /// Writes the label as text in column 1 and the raw value in column 2 of the given row.
    /// </summary>
    protected void AddNameValue(int row, string name, object value)
    {
        this.ExcelFile.SetCellValue(row, 2, value);
        this.ExcelFile.SetCellFromString(row, 1, name);
    }

    /// <summary>
    /// Turns processed and total into a whole percentage, truncated by the int cast, so 999 of 1000
    /// gives 99. A zero count or zero total gives 0. A processed count above total is capped at 99
    /// and reported as total of total.
    /// </summary>
    protected void SendMessage(string message, int processed, int total)
    {
        if (processed > total)
        {
            this.Update?.Invoke(99);
            this.UpdateMessage?.Invoke(message, 99, total, total);
            return;
        }

        int percentage = 0;
        if (processed > 0 && total > 0)
        {
            // Calculate percentage of processed over total
            percentage = (int)((decimal)processed / (decimal)total * 100);
        }

        this.Update?.Invoke(percentage);
        this.UpdateMessage?.Invoke(message, percentage, processed, total);
    }

    /// <summary>
    /// Streams every row of a URL or resource query into sheetName and later numbered sheets. A
    /// first query for page 1 of size 1 provides the headers. The loop then fetches pages of
    /// PageSize until a page has no items.
    /// </summary>
    protected void AddUrls(IDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, string sheetName, ReportQueryType reportQueryType, List<string> columnGroups = null)
    {
        var reportQuerySettings = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id, websiteAuditCrawl.Settings.DoInternationalAnalysis, reportQueryType, false);
        switch (reportQueryType)
        {
            // Plain and internal URL queries join links, resource queries join resources by URL,
            // and other query types set no join.
            case ReportQueryType.Urls:
            case ReportQueryType.UrlsInternal:
                reportQuerySettings.Join = TableJoin.Link;
                break;
            case ReportQueryType.Resources:
                reportQuerySettings.Join = TableJoin.ResourceByUrl;
                break;
        }

        var type = typeof(UrlResource);
        var results = processDatabaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(type.Name, reportQuerySettings, 1, 1, false, false));
        _ = results.Total;

        // Add first sheet
        this.AddNewWorkSheet(sheetName);
        // Do headers
        this.AddHeaderForReportQueryResults(results);

        int rowCounter = 2;
        int pageNum = 1;
        int sheetNum = 1;
        while (true)
        {
            GCManager.ForceMemoryCollection();

            // Get all URLs in the audit
            ReportQueryResults resultsList = processDatabaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(type.Name, reportQuerySettings, pageNum, PageSize, false, false));
            if (!resultsList.Items.HasItems())
            {
                break;
            }

            // Every key except "Id" is written in dictionary order from column 1, so the key order
            // must match the headers.
            foreach (object item in resultsList.Items)
            {
                int columnCounter = 1;
                if (item is not IDictionary<string, object> dictionary)
                {
                    // A non-dictionary item ends the current page only; the outer loop still moves
                    // on to the next page.
                    break;
                }

                foreach (string key in dictionary.Keys)
                {
                    if (key == "Id")
                    {
                        continue;
                    }

                    this.AddCellValue(rowCounter, columnCounter, dictionary[key]);
                    columnCounter++;
                }

                rowCounter++;

                // Row 1 of each extra sheet holds the headers, so writing resumes at row 2. With
                // sheetName "Urls" the extra sheets are "Urls 2", "Urls 3" and so on.
                if (rowCounter >= MaximumRowCount)
                {
                    // Avoid data limit issues with thousands of rows
                    sheetNum++;
                    this.AddNewSheetForReportQueryResults($"{sheetName} {sheetNum}", results);
                    rowCounter = 2;
                }
            }

            // Increment page number - get next bunch of URLs
            pageNum++;
        }
    }

    /// <summary>
    /// Like AddUrls, but uses the columns from DataBuilder and walks windows of UrlResource ids
    /// instead of page numbers. It reports progress through updateMessage, which may be null. It
    /// returns early when the count query reports no rows.
    /// </summary>
    protected void AddUrlsByScope(IDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, string sheetName, ReportQueryType reportQueryType, Action<string, int, int> updateMessage)
    {
        // First, just create a blank dataset, and get the count and add the headers
        ReportQuerySettings<UrlResource> reportQuerySettings = new(websiteAuditCrawl.Id, websiteAuditCrawl.Settings.DoInternationalAnalysis, reportQueryType, false);
        reportQuerySettings.Columns = DataBuilder.Columns(websiteAuditCrawl, reportQueryType, true);

        if (updateMessage is not null)
        {
            updateMessage("Starting Export", 1, 100);
        }

        ReportQueryResults resultsCount = processDatabaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(reportQuerySettings, 1, 1, false, false));
        if (updateMessage is not null)
        {
            updateMessage("Starting Export", 1, 100);
        }

        if (resultsCount.Total == 0)
        {
            if (updateMessage is not null)
            {
                updateMessage("Finished Export", 100, 100);
            }

            return;
        }

        // The highest id in UrlResource decides when an empty window may end the loop.
        var maxKey = processDatabaseSession.WithConnection(connection =>
        {
            return connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource");
        });

        int pageSize = 10_000;

        if (updateMessage is not null)
        {
            updateMessage("Starting Export", 1, 100);
        }

        if (updateMessage is not null)
        {
            updateMessage("Adding Columns", 1, 100);
        }

        // Add first sheet
        this.AddNewWorkSheet(sheetName);
        // Do headers
        this.AddHeaderForReportQueryResults(resultsCount);

        // Add Urls to first sheet
        int rowCounter = 2, sheetCounter = 1, minKey = 1, lastMaxKey = pageSize, progressNumber = 2;
        while (true)
        {
            // Get all URLs in the audit
            var from = minKey;
            var to = lastMaxKey;

            GCManager.ForceMemoryCollection();

            // Get range of urls based on id
            var resultsList = processDatabaseSession.Query<ReportQueryResults>(new ReportQuery<UrlResource>(reportQuerySettings, from, to, false, false));

            minKey = lastMaxKey;
            lastMaxKey = minKey + pageSize;

            // An empty window below maxKey is skipped, so gaps in ids do not stop the export. The
            // loop ends at the first empty window whose upper bound has reached maxKey. For
            // example, with maxKey 25000, the window 20000 to 30000 still runs, and the loop ends
            // at the next empty window.
            if (!resultsList.Items.HasItems())
            {
                if (to >= maxKey)
                {
                    break;
                }
            }
            else
            {
                foreach (var item in resultsList.Items)
                {
                    // progressNumber starts at 2 and rises by one per item. It is reported against
                    // resultsCount.Total as the processed count.
                    progressNumber++;

                    int columnCounter = 1;
                    if (updateMessage is not null)
                    {
                        updateMessage($"Adding URLs to Export", progressNumber, resultsCount.Total);
                    }

                    if (item is not IDictionary<string, object> dictionary)
                    {
                        break;
                    }

                    foreach (string key in dictionary.Keys)
                    {
                        if (key == "Id")
                        {
                            continue;
                        }

                        this.AddCellValue(rowCounter, columnCounter, dictionary[key]);
                        columnCounter++;
                    }

                    rowCounter++;

                    if (rowCounter >= MaximumRowCount)
                    {
                        // Avoid data limit issues with thousands of rows
                        if (updateMessage is not null)
                        {
                            updateMessage("Adding New Sheet", progressNumber, resultsCount.Total);
                        }

                        sheetCounter++;
                        this.AddNewSheetForReportQueryResults($"{sheetName} {sheetCounter}", resultsCount);
                        rowCounter = 2;
                    }
                }
            }
        }

        if (updateMessage is not null)
        {
            updateMessage($"Finishing Building Export", 99, 100);
        }
    }

    /// <summary>
    /// Adds a numbered sheet and repeats the header row on it, so each rolled-over sheet reads like
    /// the first.
    /// </summary>
    private void AddNewSheetForReportQueryResults(string sheetName, ReportQueryResults results)
    {
        this.AddNewWorkSheet(sheetName);
        this.AddHeaderForReportQueryResults(results);
    }
}
