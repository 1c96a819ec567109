/*
 * Base class for exporters that build an Excel workbook with ClosedXML, write it to disk, and
 * report progress through the public Started, Update, UpdateMessage and Finished delegates. A
 * derived exporter fills ExcelFile by creating or activating sheets, which sets ActiveWorksheet,
 * and then writes headers and typed cell values through helpers that target that active sheet.
 * AddUrls and AddUrlsByScope page UrlResource report rows from a database session into sheets, and
 * start a numbered continuation sheet with a repeated header when a sheet fills up. Save removes
 * placeholder sheets, sizes columns from their header text and writes the file, after which
 * ExcelFile stays null until a new workbook is set or imported. Static helpers build the .xlsx
 * paths for a crawl's data, temp, exports and hint folders.
 */
using System.Globalization;
using ClosedXML.Excel;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Exporting;

public abstract class ExcelExporterBaseClosedXml
{
    /// <summary>
    /// Page size passed to each ReportQuery in AddUrls; AddUrlsByScope steps by its own 10,000
    /// instead.
    /// </summary>
    protected const int PageSize = 100000;

    /// <summary>
    /// Row limit per sheet for the paged URL writers. Once the next row number reaches this value a
    /// new sheet is started, so each sheet holds rows 2 to 1,048,569 (1,048,568 data rows under one
    /// header), below Excel's limit of 1,048,576 rows.
    /// </summary>
    protected const int MaximumRowCount = 1048570;

    /// <summary>
    /// Name of the sheet Save adds when the workbook has no sheets and ExportHadFailures is false;
    /// cell A1 of that sheet holds NoDataMessage.
    /// </summary>
    internal const string NoDataSheetName = "No data";

    internal const string NoDataMessage = "This export found no data for this audit.";


    /// <summary>
    /// The progress delegates are public fields and may be null; every call site uses ?.Invoke, so
    /// an exporter runs without listeners.
    /// </summary>
    public System.Action Started;

    public System.Action Finished;

    /// <summary>
    /// Receives a percentage from 0 to 100.
    /// </summary>
    public System.Action<int> Update;

    /// <summary>
    /// Action used to retrieve the message of an update. This is a bit of a hack because we already have Update which updates the message. I did not want to cause a breaking change
    /// </summary>
    public System.Action<string, int, int, int> UpdateMessage;

    public System.Action<string> Errored;

    internal abstract string Export(string fileSavePath);

    internal abstract string Generate(WebsiteAuditCrawl websiteAuditCrawl);

    public bool IsCancelled { get; private set; }

    /// <summary>
    /// Every helper writes to this workbook. Save sets it to null, so a new workbook must be
    /// supplied through SetExcelFile or ImportExcelFile before the same instance writes again.
    /// </summary>
    protected XLWorkbook ExcelFile { get; set; }

    /// <summary>
    /// The instance-level cell, header, link and sizing helpers all act on this sheet;
    /// AddNewWorkSheet, ActivateSheet and Save change it.
    /// </summary>
    protected IXLWorksheet ActiveWorksheet { get; set; }

    protected Serilog.ILogger Logger { get; }

    public DalrotixConfig DalrotixConfig { get; set; }

    protected ExcelExporterBaseClosedXml(Serilog.ILogger logger)
    {
        // ForContext tags each log entry with the concrete exporter type rather than this base
        // class.
        Logger          = logger.ForContext(GetType());
        // Config is read once at construction; the public setter can replace it afterwards.
        DalrotixConfig  = StaticServiceProvider.Common.DalrotixConfig;
        ExcelFile       = new XLWorkbook();
    }

    protected void SetExcelFile(XLWorkbook excelFile) => ExcelFile = excelFile;

    public string SendFile(string filePath)
    {
        // No file work happens here: Started is raised, then 10, 40, 70 and 100 percent are
        // reported with blocking 200 ms waits, about 800 ms in all, and the path is returned
        // unchanged. An OperationCanceledException from a listener, such as one raised through
        // Cancel, ends the sequence without Finished, and the path is still returned.
        try
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(200)).Wait();

            Started?.Invoke();
            Update?.Invoke(10);
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(200)).Wait();

            Update?.Invoke(40);
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(200)).Wait();

            Update?.Invoke(70);
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(200)).Wait();

            Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch (OperationCanceledException) { }

        return filePath;
    }

    /// <summary>
    /// Both overloads replace ExcelFile, discarding any unsaved sheets of the previous workbook.
    /// </summary>
    protected void ImportExcelFile(string filePath) => ExcelFile = new XLWorkbook(filePath);

    protected void ImportExcelFile(System.IO.Stream fileStream) => ExcelFile = new XLWorkbook(fileStream);

    internal static string GenerateFilePath(string dataDirectoryPath, string url, string exportName)
    {
        var uri = UriHelper.TryCreate(url);
        DirectoryManager.CreateDirectory(dataDirectoryPath);
        return System.IO.Path.Combine(dataDirectoryPath, $"{uri.Host.Replace(".", "_")}_{exportName}.xlsx");
    }

    /// <summary>
    /// Reports 5 percent before the work and 100 percent after it. An exception from doExport
    /// propagates, so neither 100 nor Finished is reported.
    /// </summary>
    protected void Export(System.Action doExport)
    {
        Started?.Invoke();

        Update?.Invoke(5);
        doExport();

        Update?.Invoke(100);
        Finished?.Invoke();
    }

    /// <summary>
    /// Errors are logged rather than rethrown, so callers get no exception when the file was not
    /// written. The finally block nulls ExcelFile on every path, including the early return.
    /// </summary>
    protected void Save(string fileSavePath)
    {
        try
        {
            // The count is taken before any deletion so the check below can tell whether every
            // sheet is a placeholder.
            var sheetcnt = ExcelFile.Worksheets.Count;
            var sheetsToRemove = new System.Collections.Generic.List<string>();
            foreach (IXLWorksheet worksheet in ExcelFile.Worksheets)
            {
                var name = worksheet.Name;
                // AutoSizeRowsAndColumns acts on ActiveWorksheet, so each sheet is made active
                // before it is sized.
                ActiveWorksheet = worksheet;

                // Sheets with the word Sheet in the name were probably never activated because no records were added
                if (name.StartsWith("Sheet", System.StringComparison.Ordinal))
                {
                    sheetsToRemove.Add(name);
                    continue;
                }

                AutoSizeRowsAndColumns();
            }

            // Placeholder sheets are removed only if at least one other sheet remains. Sheet1 plus
            // Links leaves just Links, while a workbook holding only Sheet1 keeps it unchanged.
            if (sheetsToRemove.Count > 0 && sheetsToRemove.Count < sheetcnt)
            {
                foreach (var sheet in sheetsToRemove)
                {
                    try
                    {
                        // A failed delete is logged and the remaining deletions continue.
                        ExcelFile.Worksheets.Delete(sheet);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error when deleting worksheet {SheetName}", sheet);
                    }
                }
            }

            // Only a workbook that had no sheets at all reaches this branch. With failures
            // flagged, no file is written; otherwise a single No data sheet is added so the file
            // still explains itself.
            if (ExcelFile.Worksheets.Count == 0)
            {
                if (ExportHadFailures)
                {
                    Logger.Warning("Export query failed and no rows were added, so no file was written at {FilePath}", fileSavePath);
                    return;
                }
                ExcelFile.Worksheets.Add(NoDataSheetName).Cell(1, 1).Value = NoDataMessage;
            }

            ActiveWorksheet = ExcelFile.Worksheets.FirstOrDefault();
            ExcelFile.SaveAs(fileSavePath);
       }
       catch (Exception ex)
       {
           Logger.Error(ex, "Error occurred whilst generating report at {FilePath}", fileSavePath);
       }
       finally
       {
           // Set free the memory from the workbook object after we're done with it
           ExcelFile = null;
       }
    }

    /// <summary>
    /// Override this to indicate when a failure was captured and therefore there may be rows worth exporting.
    /// </summary>
    protected virtual bool ExportHadFailures => false;

    protected void AddNewWorkSheet(string sheetName) => ActiveWorksheet = ExcelFile.Worksheets.Add(sheetName);

    /// <summary>
    /// Matching is exact and case-sensitive; with no match ActiveWorksheet becomes null and the
    /// instance helpers that follow have no sheet to write to.
    /// </summary>
    protected void ActivateSheet(string sheetName) => ActiveWorksheet = ExcelFile.Worksheets.FirstOrDefault(s => s.Name.Equals(sheetName, System.StringComparison.Ordinal));


    /// <summary>
    /// Applies a dark red font and a solid fill with a light red pattern colour, then writes the
    /// value through AddCellValue.
    /// </summary>
    protected void AddCellValueNegativeStyling(int row, int column, object cellValue)
    {
        var style = ActiveWorksheet.Cell(row, column).Style;
        style.Font.FontColor = XLColor.FromArgb(204, 0, 0);
        style.Fill.PatternType = XLFillPatternValues.Solid;
        style.Fill.PatternColor = XLColor.FromArgb(255, 155, 155);
        ActiveWorksheet.Cell(row, column).Style = style;
        AddCellValue(row, column, cellValue);
    }

    /// <summary>
    /// Green counterpart of the negative styling: dark green font with a light green pattern
    /// colour, then the value.
    /// </summary>
    protected void AddCellValuePositiveStyling(int row, int column, object cellValue)
    {
        var style = ActiveWorksheet.Cell(row, column).Style;
        style.Font.FontColor = XLColor.FromArgb(76, 119, 49);
        style.Fill.PatternType = XLFillPatternValues.Solid;
        style.Fill.PatternColor = XLColor.FromArgb(201, 226, 184);
        ActiveWorksheet.Cell(row, column).Style = style;
        AddCellValue(row, column, cellValue);
    }

    /// <summary>
    /// Writes to ActiveWorksheet using the type rules of the private overload.
    /// </summary>
    protected void AddCellValue(int row, int column, object cellValue) => AddCellValue(ActiveWorksheet, row, column, cellValue);

    /// <summary>
    /// The cell shows name as its text, and the hyperlink points to url with name as its tooltip.
    /// </summary>
    protected void AddLink(int row, int column, string name, string url)
    {
        ActiveWorksheet.Cell(row, column).Value = name;
        ActiveWorksheet.Cell(row, column).SetHyperlink(new XLHyperlink(url, name));
    }

    /// <summary>
    /// If no sheet has that exact name, the value goes to the first sheet; a workbook with no
    /// sheets makes First throw.
    /// </summary>
    protected static void AddCellValue(XLWorkbook excelFile, string sheetName, int row, int column, object cellValue) => AddCellValue(excelFile.Worksheets.FirstOrDefault(s => s.Name.Equals(sheetName, System.StringComparison.Ordinal)) ?? excelFile.Worksheets.First(), row, column, cellValue);

    private static void AddCellValue(IXLWorksheet activeWorksheet, int row, int column, object cellValue)
    {
        // Convert.ToString turns null into an empty string, so null, empty and the text Not Set in
        // any letter case all leave a blank cell.
        var value = System.Convert.ToString(cellValue, CultureInfo.InvariantCulture);

        if (string.IsNullOrEmpty(value) || string.Equals(value, "Not Set", System.StringComparison.OrdinalIgnoreCase))
        {
            activeWorksheet.Cell(row, column).Value = Blank.Value;
            return;
        }

        // Numbers and dates are parsed back from their invariant string so that Excel stores them
        // as numbers and dates, not text. A float is stored as a double.
        var valueCls = cellValue.GetType();

        if (valueCls == typeof(int))
        {
            activeWorksheet.Cell(row, column).Value = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return;
        }

        if (valueCls == typeof(long))
        {
            activeWorksheet.Cell(row, column).Value = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return;
        }

        if (valueCls == typeof(decimal))
        {
            activeWorksheet.Cell(row, column).Value = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return;
        }

        if (valueCls == typeof(double))
        {
            activeWorksheet.Cell(row, column).Value = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return;
        }

        if (valueCls == typeof(float))
        {
            activeWorksheet.Cell(row, column).Value = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return;
        }
        if (valueCls == typeof(DateTime))
        {
            // DateTime.MinValue formats as this string under the invariant culture, so an unset
            // date becomes a blank cell instead of the year 1.
            if (string.Equals("01/01/0001 00:00:00", value, StringComparison.Ordinal))
            {
                activeWorksheet.Cell(row, column).Value = Blank.Value;
                return;
            }

            activeWorksheet.Cell(row, column).Value = System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            return;
        }

        // Every other type, such as bool, enums and strings, is stored as its invariant text.
        activeWorksheet.Cell(row, column).Value = value;
    }
    /// <summary>
    /// Does nothing when the results or their headers are null.
    /// </summary>
    protected void AddHeaderForReportQueryResults(ReportQueryResults reportQueryResults)
    {
        if (reportQueryResults?.Headers == null)
        {
            return;
        }

        // Only written headers advance the column, so headers Id, URL, Status put URL in column 1
        // and Status in column 2, matching the data rows.
        var columnOrder = 1;
        foreach (var columnName in reportQueryResults.Headers!)
        {
            // Id and RowNumber are left out of the header, as they are of the rows.
            if (columnName.Equals("Id", StringComparison.Ordinal) || columnName.Equals("RowNumber", StringComparison.Ordinal))
            {
                continue;
            }

            AddColumnHeader(columnName, columnOrder);
            columnOrder++;
        }
    }

    /// <summary>
    /// Places the file directly in the crawl's data directory.
    /// </summary>
    public static string GenerateFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Url, name);
    }

    /// <summary>
    /// Places the file in a temp folder under the crawl's data directory.
    /// </summary>
    public static string GenerateTempFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "temp"), websiteAuditCrawl.Url, name);
    }

    /// <summary>
    /// Uses the given directory instead of the crawl's own, naming the file after the crawl's host.
    /// </summary>
    public static string GenerateTempFilePath(string tempDirectoryPath, WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(tempDirectoryPath, websiteAuditCrawl.Url, name);
    }
    /// <summary>
    /// Places the file in the exports folder under the crawl's data directory.
    /// </summary>
    public static string GenerateExportsRootFilePath(WebsiteAuditCrawl websiteAuditCrawl, string name)
    {
        return GenerateFilePath(System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports"), websiteAuditCrawl.Url, name);
    }

    public static string GenerateIndexabilityExportsHintsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint, bool indexable)
    {
        var innerDataDirectoryPath = System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints");
        var name = indexable ? hint.Id.ToLower() + "_indexable" : hint.Id.ToLower() + "_notindexable";

        return GenerateFilePath(innerDataDirectoryPath, websiteAuditCrawl.Url, name);
    }

    /// <summary>
    /// Each probe goes through GenerateFilePath, so the exports and exports/hints folders are
    /// created even when no file is found. The path returned last is not checked and may not exist.
    /// </summary>
    public static string GenerateClosestExportsHintsFile(WebsiteAuditCrawl websiteAuditCrawl, Hint hint)
    {
        // Incase we are dealing with a newer hint which uses a special hints/ folder when generating, we will return this path
        var filepath = GenerateExportsHintsFilePath(websiteAuditCrawl, hint);
        if (System.IO.File.Exists(filepath))
        {
            return filepath;
        }

        // Incase we are dealing with hints which are stored under the exports folder, return that path
        filepath = GenerateExportsHintsExportsFilePath(websiteAuditCrawl, hint);
        if (System.IO.File.Exists(filepath))
        {
            return filepath;
        }

        // If none of these exist, or we don't wan the stuff which exists, return the filepath for the DataDirectoryPath (did not get generated)
        return GenerateExportsHintsRootFilePath(websiteAuditCrawl, hint);
    }

    /// <summary>
    /// Newest layout: exports/hints, file named after the lowercased hint Id.
    /// </summary>
    public static string GenerateExportsHintsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint)
    {
        return GenerateFilePath(System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints"), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    public static string GenerateExportsHintsExportsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint)
    {
        return GenerateFilePath(System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports"), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    /// <summary>
    /// Path.Combine with one argument returns it unchanged, so the file sits directly in the data
    /// directory.
    /// </summary>
    public static string GenerateExportsHintsRootFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint)
    {
        return GenerateFilePath(System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath), websiteAuditCrawl.Url, hint.Id.ToLower());
    }

    public static bool IsExportAlreadyGenerated(string exportFilePath)
    {
        return System.IO.File.Exists(exportFilePath);
    }

    /// <summary>
    /// Ensures the parent folder of a file path exists. A bare name such as report.xlsx has an
    /// empty directory part and throws No directory found, as does a null or empty path.
    /// </summary>
    protected static void CreateDirectory(string fileSavePath)
    {
        if (string.IsNullOrEmpty(fileSavePath))
        {
            throw new System.Exception("No file path supplied");
        }

        var folderSavePath = System.IO.Path.GetDirectoryName(fileSavePath);
        if (string.IsNullOrEmpty(folderSavePath))
        {
            throw new System.Exception("No directory found");
        }

        DirectoryManager.CreateDirectory(folderSavePath);
    }

    protected bool HasCancellationBeenRequested()
    {
        return IsCancelled;
    }

    /// <summary>
    /// Throws immediately; SendFile catches this exception type and still returns its path.
    /// </summary>
    public static void Cancel()
    {
        throw new OperationCanceledException();
    }

    /// <summary>
    /// Despite the name, only column widths change, and each column is judged by its header text in
    /// row 1.
    /// </summary>
    protected void AutoSizeRowsAndColumns()
    {
        var columnCount = ActiveWorksheet.Columns().Count();

        // Rows and columns are 1 indexed
        for (var i = 1 ; i < columnCount + 1 ; i++)
        {
            // The current width is read first so the fixed widths below only widen a column and
            // never narrow it.
            var width = ActiveWorksheet.Column(i).Width;
            XLCellValue firstCellValue = ActiveWorksheet.Cell(1, i).Value;
            var value = firstCellValue.ToString();
            // Columns with an empty header in row 1 keep their width.
            if (value.IsNullOrWhiteSpace())
            {
                continue;
            }

            // Urls
            if (string.Equals(value, "URL", System.StringComparison.Ordinal) || value.EndsWith("URL", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Learn More", System.StringComparison.Ordinal) || string.Equals(value, "Description", System.StringComparison.Ordinal))
            {
                // Headers equal to URL, Learn More or Description, or ending in URL in any case
                // such as Canonical url, get a width of at least 80.
                if (80d > width)
                {
                    ActiveWorksheet.Column(i).Width = 80d;
                }

                continue;
            }

            // Host and Rule columns get a width of at least 45.
            if (string.Equals(value, "Host", System.StringComparison.Ordinal) || string.Equals(value, "Rule", System.StringComparison.Ordinal))
            {
                if (45d > width)
                {
                    ActiveWorksheet.Column(i).Width = 45d;
                }

                continue;
            }

            // Any other headed column is fitted to its contents.
            ActiveWorksheet.Column(i).AdjustToContents();
        }
    }

    /// <summary>
    /// Sets a width of exactly 80, narrowing a wider column, unlike the minimum applied in
    /// AutoSizeRowsAndColumns.
    /// </summary>
    protected void AdjustUrlColumn(int column) {
        ActiveWorksheet.Column(column).Width = 80d;
    }

    protected void SetColWidth(int column, double width) {
        ActiveWorksheet.Column(column).Width = width;
    }

    /// <summary>
    /// Headers go in row 1, which is also the row AutoSizeRowsAndColumns reads.
    /// </summary>
    protected void AddColumnHeader(string name, int column)
    {
        AddColumnHeader(name, 1, column);
    }

    /// <summary>
    /// Writes through AddCellValue, so a header of Not Set comes out blank, then makes the cell 12
    /// point and bold.
    /// </summary>
    protected void AddColumnHeader(string name, int row, int column)
    {
        AddCellValue(row, column, name);
        ActiveWorksheet.Cell(row, column).Style.Font.FontSize = 12;
        ActiveWorksheet.Cell(row, column).Style.Font.Bold = true;
    }

    /// <summary>
    /// Writes a label in column 1 and its value in column 2 of the given row.
    /// </summary>
    protected void AddNameValue(int row, string name, object value)
    {
        AddCellValue(row, 2, value);
        AddCellValue(row, 1, name);
    }

    /// <summary>
    /// If processed exceeds total, 99 percent is reported and total is passed as the processed
    /// count, so the bar never shows 100 before the work ends.
    /// </summary>
    protected void SendMessage(string message, int processed, int total)
    {
        if (processed > total)
        {
            Update?.Invoke(99);
            UpdateMessage?.Invoke(message, 99, total, total);
            return;
        }

        int percentage = 0;
        if (processed > 0 && total > 0)
        {
            // Decimal division, then truncation: 1 of 3 gives 33 and 2 of 3 gives 66. Zero or
            // negative counts give 0.
            percentage = (int)((decimal)processed / (decimal)total * 100);
        }

        Update?.Invoke(percentage);
        UpdateMessage?.Invoke(message, percentage, processed, total);
    }

    /// <summary>
    /// Fills one sheet, plus numbered continuation sheets, with UrlResource rows for the query
    /// type; the Id and RowNumber keys are skipped, as in the header.
    /// </summary>
    protected void AddUrls(IDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, string sheetName,
        ReportQueryType reportQueryType, System.Collections.Generic.List<string>? columnGroups = null)
    {
       var reportOptions = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id, websiteAuditCrawl.Settings, reportQueryType);

        // All and Internal join on links and Resources joins resources by URL; any other type
        // keeps the default join.
        switch (reportQueryType)
        {
            case ReportQueryType.All:
            case ReportQueryType.Internal:
                reportOptions.Join = TableJoin.Link;
                break;
            case ReportQueryType.Resources:
                reportOptions.Join = TableJoin.ResourceByUrl;
                break;
        }

        var urlRsType = typeof(UrlResource);
        // A one-row query supplies the header names; the same results also head every continuation
        // sheet.
        var query = new ReportQuery<UrlResource>(urlRsType.Name, reportOptions, 1, 1);
        var reportQueryResults = processDatabaseSession.QueryWithAttach(query);
        AddNewWorkSheet(sheetName);
        AddHeaderForReportQueryResults(reportQueryResults);
        var row = 2;
        var qOffset = 1;
        var sheetCount = 1;
        // The loop advances qOffset by one for each PageSize query and ends at the first query
        // that returns no items.
        while (true)
        {
            query = new ReportQuery<UrlResource>(urlRsType.Name, reportOptions, qOffset, PageSize);
            var queryResults = processDatabaseSession.QueryWithAttach(query);

            if (!queryResults.Items.HasItems())
            {
                break;
            }

            foreach (var item in queryResults.Items)
            {
                var columnOrder = 1;
                // A row that is not a dictionary ends only the current page; the outer loop still
                // requests the next page.
                if (item is not System.Collections.Generic.IDictionary<string, object> dataRow)
                {
                    break;
                }

                foreach (var key in dataRow.Keys)
                {
                    if (key.Equals("Id", StringComparison.Ordinal) || key.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AddCellValue(row, columnOrder, dataRow[key]);
                    columnOrder++;
                }

                row++;
                // When row reaches MaximumRowCount, the next rows go to a new sheet named with a
                // count, such as URLs 2, starting again at row 2.
                if (row < MaximumRowCount)
                {
                    continue;
                }

                sheetCount++;
                AddNewSheetForReportQueryResults($"{sheetName} {sheetCount}", reportQueryResults);
                row = 2;
            }

            qOffset++;
        }
    }

    // This was taken from the URLs export. We started using this for exports which are always going to be on the data grids level.
    protected void AddUrlsByScope(IDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, string sheetName,
        ReportQueryType reportQueryType, Action<string, int, int>? updateMessage)
    {

        // Compressed link analysis follows the crawl setting, and the column set comes from
        // DataBuilder for this query type.
        var reportOptions = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id, websiteAuditCrawl.Settings, reportQueryType);
        reportOptions.CompressLinks = websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;
        reportOptions.Columns = DataBuilder.Columns(websiteAuditCrawl, reportQueryType, true);

        updateMessage?.Invoke("Starting Export", 1, 100);

        // A one-row query provides the headers and the Total count. With a Total of 0, 100 of 100
        // is reported and no sheet is added.
        var query = new ReportQuery<UrlResource>(reportOptions, 1, 1);
        var reportQueryResults = processDatabaseSession.QueryWithAttach(query);
        updateMessage?.Invoke("Starting Export", 1, 100);
        var url = reportQueryResults.Total;
        if (url == 0)
        {
            updateMessage?.Invoke("Finished Export", 100, 100);
            return;
        }

        // The highest UrlResource Id bounds the loop below.
        var total = processDatabaseSession.Query<int>((connection, transaction) => connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource", transaction));
        var chunks = 10000;

        // Get the data in chunks of 10,000
        updateMessage?.Invoke("Starting Export", 1, 100);
        updateMessage?.Invoke("Adding Columns", 1, 100);
        AddNewWorkSheet(sheetName);
        AddHeaderForReportQueryResults(reportQueryResults);
        var row = 2;
        var sheetCount = 1;
        // Windows move as skip 1 with take 10000, then skip 10000 with take 20000, then 20000 with
        // 30000, because each new offset is the previous limit.
        var offset = 1;
        var limit = chunks;
        var currentIndex = 2;
        while (true)
        {
            var skip = offset;
            var take = limit;
            query = new ReportQuery<UrlResource>(reportOptions, skip, take);
            var queryResults = processDatabaseSession.QueryWithAttach(query);

            offset = limit;
            limit = offset + chunks;

            // An empty result ends the loop only once take has reached MAX(Id); below that, only
            // the window moves forward, and a non-empty result never ends the loop.
            if (!queryResults.Items.HasItems())
            {
                if (take >= total)
                {
                    break;
                }
                continue;
            }

            foreach (var item in queryResults.Items)
            {
                // currentIndex starts at 2 and increases before each report, so the first progress
                // value is 3, counted against the first query's Total.
                currentIndex++;
                var columnOrder = 1;
                updateMessage?.Invoke("Adding URLs to Export", currentIndex, reportQueryResults.Total);
                if (item is not System.Collections.Generic.IDictionary<string, object> dataRow)
                {
                    // A non-dictionary row ends only the current window's rows; the while loop
                    // continues.
                    break;
                }

                foreach (var key in dataRow.Keys)
                {
                    if (key.Equals("Id", StringComparison.Ordinal) || key.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AddCellValue(row, columnOrder, dataRow[key]);
                    columnOrder++;
                }

                row++;
                if (row < MaximumRowCount)
                {
                    continue;
                }

                // Same rollover at MaximumRowCount as in AddUrls, with a progress message before
                // the new sheet is added.
                updateMessage?.Invoke("Adding New Sheet", currentIndex, reportQueryResults.Total);
                sheetCount++;
                AddNewSheetForReportQueryResults($"{sheetName} {sheetCount}", reportQueryResults);
                row = 2;
            }
        }

        updateMessage?.Invoke("Finishing Building Export", 99, 100);
    }

    /// <summary>
    /// Adds the sheet, which becomes active, and repeats the header row on it.
    /// </summary>
    private void AddNewSheetForReportQueryResults(string sheetName, ReportQueryResults results)
    {
        AddNewWorkSheet(sheetName);
        AddHeaderForReportQueryResults(results);
    }
}
