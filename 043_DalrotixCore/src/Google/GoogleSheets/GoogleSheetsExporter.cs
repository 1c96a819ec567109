/*
 * Uploads crawl export CSVs to Google Sheets in two ways: a single stream becomes one sheet, or a
 * set of hint exports becomes one spreadsheet per hint plus a summary spreadsheet that links to
 * them. The hint paths first keep only hints that have a statistics getter and a non-zero URL
 * count. Each hint's CSV is then reused from disk or generated, and a spreadsheet is created for
 * it unless an upload result for that name is found. Finally a summary table is built as delimited
 * text whose cells hold HYPERLINK formulas. The caller's settings object is shared and rewritten
 * along the way, first with per-hint names and then with the summary name. Progress is counted as
 * finished steps over a total that grows by one per included hint, and is raised through
 * CombinedProgress.
 */
namespace Dalrotix.Core.Google.GoogleSheets
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using Dalrotix.Common.Extensions;
    using Dalrotix.Common.Utilities;
    using Dalrotix.Core.Exporting;
    using Dalrotix.Core.Hints;
    using Dalrotix.Core.WebsiteAuditor;
    using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
    using Dalrotix.Core.WebsiteAuditor.Queries;
    using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
    using Dalrotix.WebsiteAuditor.Abstractions.Data;

    /// <summary>
    /// Relies on inherited sessions, crawl, account and the Progress and CombinedProgress events.
    /// Each hint export call builds its own credential, Sheets service and Drive client.
    /// </summary>
    internal class GoogleSheetsExporter : GoogleSheetsClient
    {
        internal GoogleSheetsExporter(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, GoogleAccount googleAccount)
            : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
        {
        }

        /// <summary>
        /// Uploads one delimited stream as a single sheet. A blank or whitespace SheetName is
        /// replaced with "Export" on the caller's own settings object. The delimiter is detected
        /// from the stream, with the culture list separator as the fallback.
        /// </summary>
        public GoogleSheetsUploadResult ExportData(StreamReader streamReader, GoogleSheetsExportSettings settings)
        {
            var delimiter = GetDelimiter(streamReader);
            if (settings.SheetName.IsNullOrWhiteSpace())
            {
                settings.SheetName = "Export";
            }
            return CreateAndUploadToSheetToFolders(streamReader, delimiter, settings);
        }

        /// <summary>
        /// Runs the same steps as ExportData, as a separate entry point for hint exports.
        /// </summary>
        public GoogleSheetsUploadResult ExportHint(StreamReader streamReader, GoogleSheetsExportSettings settings)
        {
            var delimiter = GetDelimiter(streamReader);
            if (settings.SheetName.IsNullOrWhiteSpace())
            {
                settings.SheetName = "Export";
            }
            return CreateAndUploadToSheetToFolders(streamReader, delimiter, settings);
        }

        // New Method to export all hint sections
        public GoogleSheetsUploadResult ExportAllHintSections(WebsiteAuditCrawl websiteAuditCrawl,
            IList<Hint> hints, GoogleSheetsExportSettings settings)
        {
            // plan for progress for uploads
            // 1. create main blank sheet
            // (for each hint)
            // 2. create and format the individual hint sheet
            // 3. paste hint data to hint sheets
            // (end for each)
            // 4. create summary sheet data
            // 5. paste data to Main Sheet
            // done!

            int uploads = 4; // steps 1, 3, 4 and 5
            // uploaded counts finished steps. uploads starts at the four fixed steps and grows by
            // one per hint that passes the filters below, so the ratio is only settled once that
            // loop ends.
            int uploaded = 0;

            var items = new List<HintSheetItem>();
            var sheetName = settings.SheetName;
            // Only a null or empty name falls back here; a whitespace-only name is kept, unlike in
            // ExportData.
            if (sheetName.IsNullOrEmpty())
            {
                sheetName = "All Hints";
            }

            // The handler captures the local counters, so any Progress event, including those
            // forwarded from HintExport below, re-reports the current combined step ratio rather
            // than the export's own value.
            Progress += (progress) =>
            {
                UpdateCombinedProgress(uploaded, uploads);
            };

            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);
            //
            var credential = GetAuthorisedCredential();
            var sheetsService = GoogleSheetsClient.InitSheetsService(credential);
            //
            // Partial WebsiteAudit with extra stuff added for sheets
            var websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));
            websiteAudit.DeserializeAll();
            //
            var drive = new GoogleDriveClient(_processDatabaseSession, _websiteAuditCrawl, _googleAccount, websiteAudit, credential);

            // A null template number is passed to HintExport as 0.
            var htmlTemplateNumber = settings.HtmlTemplateNumber ?? 0;

            //
            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);
            //
            var getters = FastReflection.GetAllPropertyGetters<HintStatistics>();
            //
            foreach (var hint in hints)
            {
                // Sections that the crawl settings and statistics exclude are skipped before any
                // counting, so they add nothing to the progress total.
                if (!HintsClient.CanIncludeHintSection(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint.Section, 
                        isHtmlTemplate: false, websiteAuditCrawl.VersionMajor))
                {
                    continue;
                }

                if (!getters.TryGetValue(hint.GetHintId(), out var getHintValueFunc))
                {
                    continue;
                }

                // The getter returns an object and the cast unboxes it, so the matching statistic
                // must be an int.
                var urls = (int)getHintValueFunc(websiteAuditCrawl.HintStatistics);
                // we can ignore if there are zero URLs or blacklisted hints
                if (urls == 0)
                    continue;

                // add items we need for sheet creation
                var item = new HintSheetItem
                {
                    Title = SantizeHintTitle(hint),
                    HintId = hint.GetHintId(),
                    Hint = hint
                };
                items.Add(item);
                item.Urls = urls;
                item.ShouldCreateSheet = true;

                // add to progress denominator
                uploads++;
            }

            // report progress
            uploaded++;
            // Worked total: with three hints passing, uploads ends at 7, so this report is 3/7 of
            // 100, rounded to 43.
            UpdateCombinedProgress(uploaded, uploads);

            // Starts as the culture's list separator and is overwritten by any delimiter detected
            // in a hint CSV. The last detected value carries over to later hints and into the
            // summary data.
            var locale = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            //
            foreach (var item in items)
            {
                var hint = item.Hint;

                // we already exported, so ignore
                if (!HintExportFileExists(_websiteAuditCrawl, hint, out string filePath))
                {
                    // No file exists at either export path, so the CSV is generated now with the
                    // chosen template number; Generate returns the path it wrote.
                    var export = new HintExport(_websiteAuditCrawl, _processDatabaseSession, hint, templateNumber: htmlTemplateNumber);
                    export.Update += (progress) =>
                    {
                        this.Progress?.Invoke(progress);
                    };
                    filePath = export.Generate();
                }

                // Generation can still leave no file. The item then counts as a finished step
                // without a progress report, waits one second and keeps a null upload result, so
                // the summary shows its plain quoted title with no link.
                if (!File.Exists(filePath))
                {
                    uploaded++;
                    Task.Delay(1000).Wait();
                    continue;
                }

                // Times this item's upload so that fast items can be padded to at least one second
                // below.
                var stop = Stopwatch.StartNew();

                // Per-hint names overwrite the caller's settings; the summary names are written
                // after the loop.
                settings.FileName = item.Title;
                settings.SheetName = item.Title;
                // A non-null result is taken as an existing spreadsheet for this name and kept as
                // is. Only a null result leads to creating a spreadsheet and pasting the CSV.
                item.GoogleSheetsUploadResult = GetGoogleSheetsUploadResult(drive, sheetsService, settings);
                //
                if (item.GoogleSheetsUploadResult == null)
                {
                    // Reads with Encoding.Default but with byte-order-mark detection on, so a BOM
                    // in the CSV overrides the default encoding.
                    using (var reader = new StreamReader(filePath, Encoding.Default, true))
                    {
                        try
                        {
                            // Detection failures are swallowed and leave the previous delimiter in
                            // place.
                            var delimiterFound = GoogleSheetsClient.FindDelimiter(reader);
                            if (delimiterFound.IsNotNullOrEmpty())
                            {
                                locale = delimiterFound;
                            }
                        }
                        catch { }

                        // The one-element list holds the same HintSheetItem object, so a SheetId
                        // set on it during creation is visible through item on the next lines.
                        var items2 = new List<HintSheetItem>() { item }.Select(s => (IGoogleSheetItem)s).ToList();
                        var spreadSheet = CreateSpreadSheetWithSheetsInFolders(drive, sheetsService, items2, settings, out var sheetUploadResult);
                        var sheetId = item.SheetId;
                        // The reader that delimiter detection already used is handed on for
                        // pasting.
                        PasteDataToSheet(settings, reader, locale, sheetsService, spreadSheet, sheetId, settings.ResetToDefaultRowCount);
                        //
                        // update the item with information about the result
                        item.GoogleSheetsUploadResult = sheetUploadResult;
                    }
                }

                // report progress
                uploaded++;
                UpdateCombinedProgress(uploaded, uploads);

                stop.Stop();
                // An item that finished in 0.4 seconds is followed by a one-second pause; one that
                // took 3 seconds is not.
                if (stop.Elapsed.TotalSeconds < 1)
                {
                    Task.Delay(1000).Wait();
                }
            }
            //
            var templatePortion = string.Empty;
            // A template name is added as a prefix with a trailing space, so template "Client"
            // with the default name gives "Client All Hints".
            if (!string.IsNullOrEmpty(settings.HtmlTemplateName))
            {
                templatePortion = settings.HtmlTemplateName + " ";
            }
            settings.FileName = templatePortion + sheetName;
            settings.SheetName = templatePortion + sheetName;
            //
            // this is it, gotta do this clunkily
            Task.Delay(5000).Wait();
            Task.Delay(5000).Wait();
            // Null means no summary spreadsheet exists yet for this name, so one is created and
            // filled. Otherwise the found result is returned unchanged and its step is counted
            // without a report.
            var uploadResult = GetGoogleSheetsUploadResult(drive, sheetsService, settings);
            if (uploadResult == null)
            {
                // The summary spreadsheet gets a single sheet titled "Summary", and its SheetId is
                // read from this list element after creation.
                var items2 = new List<HintSheetItem>() { new HintSheetItem() { Title = "Summary", ShouldCreateSheet = true } }.Select(s => (IGoogleSheetItem)s).ToList();
                //
                var spreadSheet = CreateAllHintsSpreadSheetAndFolders(drive, sheetsService, items2, settings, out uploadResult);
                //
                // report progress
                uploaded++;
                UpdateCombinedProgress(uploaded, uploads);
                //
                Task.Delay(5000).Wait();
                //
                // Data for summary sheet
                var all = CreateAllHintsSummarySheetData(items, delimiter: locale);
                // Add to the first sheet
                var sheetId = items2[0].SheetId;
                Task.Delay(5000).Wait();

                // locale is passed by ref, so the paste call can change the delimiter variable.
                PasteStringBuilderToSheet(settings, sheetsService, spreadSheet, all, sheetId, ref locale);
            }
            else
            {
                // increment progress anyway
                uploaded++;
            }
            //
            // report progress
            uploaded++;
            // Final report. The returned result is the summary spreadsheet's, not any per-hint
            // one.
            UpdateCombinedProgress(uploaded, uploads);

            //
            return uploadResult;
        }

        /// <summary>
        /// Turns the step counts into a whole percentage. decimal keeps the fraction that integer
        /// division would drop, and AwayFromZero rounds halves up, so 1 of 8 gives 12.5 and is
        /// reported as 13. Both callers start uploads at four, so the divisor is never zero.
        /// </summary>
        private void UpdateCombinedProgress(int uploaded, int uploads)
        {
            // calculate progress proportion
            decimal progress = ((decimal)uploaded / uploads) * 100;
            //
            this.CombinedProgress?.Invoke((int)Math.Round(progress, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Follows the same flow as ExportAllHintSections for one section. It differs in the
        /// summary name ("&lt;section&gt; Hints" with an optional template prefix) and in
        /// generating CSVs without a template number. It also waits inside the creation branch
        /// rather than before the lookup, and builds the summary with CreateSummarySheetData.
        /// </summary>
        public GoogleSheetsUploadResult ExportHintSection(string sectionName, WebsiteAuditCrawl websiteAuditCrawl,
            IList<Hint> hints, GoogleSheetsExportSettings settings)
        {
            // plan for progress for uploads
            // 1. create main blank sheet
            // (for each hint)
            // 2. create and format the individual hint sheet
            // 3. paste hint data to hint sheets
            // (end for each)
            // 4. create summary sheet data
            // 5. paste data to Main Sheet
            // done!

            int uploads = 4; // steps 1, 3, 4 and 5
            int uploaded = 0;

            var items = new List<HintSheetItem>();

            Progress += (progress) =>
            {
                UpdateCombinedProgress(uploaded, uploads);
            };

            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);
            //
            var credential = GetAuthorisedCredential();
            var sheetsService = GoogleSheetsClient.InitSheetsService(credential);
            //
            // Partial WebsiteAudit with extra stuff added for sheets
            var websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));
            websiteAudit.DeserializeAll();
            //
            var drive = new GoogleDriveClient(_processDatabaseSession, _websiteAuditCrawl, _googleAccount, websiteAudit, credential);

            //
            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);
            //
            var getters = FastReflection.GetAllPropertyGetters<HintStatistics>();
            //
            foreach (var hint in hints)
            {
                if (!HintsClient.CanIncludeHintSection(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint.Section, 
                        isHtmlTemplate: false, websiteAuditCrawl.VersionMajor))
                {
                    continue;
                }

                if (!getters.TryGetValue(hint.GetHintId(), out var getHintValueFunc))
                {
                    continue;
                }

                var urls = (int)getHintValueFunc(websiteAuditCrawl.HintStatistics);
                // we can ignore if there are zero URLs or blacklisted hints
                if (urls == 0)
                    continue;

                // add items we need for sheet creation
                var item = new HintSheetItem
                {
                    Title = SantizeHintTitle(hint),
                    HintId = hint.GetHintId(),
                    Hint = hint
                };
                items.Add(item);
                item.Urls = urls;
                item.ShouldCreateSheet = true;

                // add to progress denominator
                uploads++;
            }

            // report progress
            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);

            var locale = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            //
            foreach (var item in items)
            {
                var hint = item.Hint;

                // we already exported, so ignore
                if (!HintExportFileExists(_websiteAuditCrawl, hint, out string filePath))
                {
                    // No template number is passed here, so HintExport uses its parameter's
                    // default.
                    var export = new HintExport(_websiteAuditCrawl, _processDatabaseSession, hint);
                    export.Update += (progress) =>
                    {
                        this.Progress?.Invoke(progress);
                    };
                    filePath = export.Generate();
                }

                if (!File.Exists(filePath))
                {
                    uploaded++;
                    Task.Delay(1000).Wait();
                    continue;
                }

                var stop = Stopwatch.StartNew();

                settings.FileName = item.Title;
                settings.SheetName = item.Title;
                item.GoogleSheetsUploadResult = GetGoogleSheetsUploadResult(drive, sheetsService, settings);
                //
                if (item.GoogleSheetsUploadResult == null)
                {
                    using (var reader = new StreamReader(filePath, Encoding.Default, true))
                    {
                        try
                        {
                            var delimiterFound = GoogleSheetsClient.FindDelimiter(reader);
                            if (delimiterFound.IsNotNullOrEmpty())
                            {
                                locale = delimiterFound;
                            }
                        }
                        catch { }

                        var items2 = new List<HintSheetItem>() { item }.Select(s => (IGoogleSheetItem)s).ToList();
                        var spreadSheet = CreateSpreadSheetWithSheetsInFolders(drive, sheetsService, items2, settings, out var sheetUploadResult);
                        var sheetId = item.SheetId;
                        PasteDataToSheet(settings, reader, locale, sheetsService, spreadSheet, sheetId, settings.ResetToDefaultRowCount);
                        //
                        // update the item with information about the result
                        item.GoogleSheetsUploadResult = sheetUploadResult;
                    }
                }

                // report progress
                uploaded++;
                UpdateCombinedProgress(uploaded, uploads);

                stop.Stop();
                if (stop.Elapsed.TotalSeconds < 1)
                {
                    Task.Delay(1000).Wait();
                }
            }
            //
            var templatePortion = string.Empty;
            if (!string.IsNullOrEmpty(settings.HtmlTemplateName))
            {
                templatePortion = settings.HtmlTemplateName + " ";
            }
            // Section "Images" with no template name gives "Images Hints" for both the file and
            // the sheet.
            settings.FileName = templatePortion + sectionName + " Hints";
            settings.SheetName = templatePortion + sectionName + " Hints";
            //
            // this is it, gotta do this clunkily
            var uploadResult = GetGoogleSheetsUploadResult(drive, sheetsService, settings);
            if (uploadResult == null)
            {
                Task.Delay(1000).Wait();
                var items2 = new List<HintSheetItem>() { new HintSheetItem() { Title = "Summary", ShouldCreateSheet = true } }.Select(s => (IGoogleSheetItem)s).ToList();
                //
                var spreadSheet = CreateAllHintsSpreadSheetAndFolders(drive, sheetsService, items2, settings, out uploadResult);
                //
                // report progress
                uploaded++;
                UpdateCombinedProgress(uploaded, uploads);
                //
                Task.Delay(5000).Wait();
                //
                // Data for summary sheet
                var all = CreateSummarySheetData(items, delimiter: locale, sectionName, uploadResult);
                // Add to the first sheet
                var sheetId = items2[0].SheetId;
                Task.Delay(5000).Wait();

                PasteStringBuilderToSheet(settings, sheetsService, spreadSheet, all, sheetId, ref locale);
            }
            else
            {
                // increment progress anyway
                uploaded++;
            }
            //
            // report progress
            uploaded++;
            UpdateCombinedProgress(uploaded, uploads);

            //
            return uploadResult;
        }

        /// <summary>
        /// Falls back to the current culture's list separator when detection throws or returns null
        /// or empty, for example "," in en-US or ";" in many European cultures.
        /// </summary>
        private static string GetDelimiter(StreamReader streamReader)
        {
            try
            {
                var delimiterFound = GoogleSheetsClient.FindDelimiter(streamReader);
                if (delimiterFound.IsNotNullOrEmpty())
                {
                    return delimiterFound;
                }
            }
            catch { }
            return CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        }

        /// <summary>
        /// Builds the all-hints summary as delimited text: a nine-column header row, then one row
        /// per item joined with Environment.NewLine. Rows are sorted by section with ordinal
        /// comparison, then by importance and by the hint's own Urls value, both descending.
        /// </summary>
        private static StringBuilder CreateAllHintsSummarySheetData(List<HintSheetItem> hintSheets, string delimiter)
        {
            var builder = new StringBuilder("Section");
            builder.Append(delimiter);
            builder.Append("Hint");
            builder.Append(delimiter);
            builder.Append("Coverage");
            builder.Append(delimiter);
            builder.Append("URLs");
            builder.Append(delimiter);
            builder.Append("Previous URLs");
            builder.Append(delimiter);
            builder.Append("Importance");
            builder.Append(delimiter);
            builder.Append("Warning Type");
            builder.Append(delimiter);
            builder.Append("Learn More");
            builder.Append(delimiter);
            builder.Append("Sheet URL");
            foreach (var hint in hintSheets
                .OrderBy(i => i.Hint.Section, StringComparer.Ordinal)
                .ThenByDescending(h => h.Hint.Importance)
                .ThenByDescending(h => h.Hint.Urls)
                .ToList())
            {
                var item = hint.Hint;
                builder.Append(System.Environment.NewLine);
                builder.Append(hint.Hint.Section);
                builder.Append(delimiter);
                // With an upload result, the hint cell is a HYPERLINK formula to the hint's tab;
                // without one, it is the quoted hint title.
                builder.Append(hint.GoogleSheetsUploadResult != null ? hint.SheetInternalHyperLinkFormula(hint.GoogleSheetsUploadResult, delimiter) : $"\"{item.Title}\"");
                builder.Append(delimiter);
                // Numbers are written with the invariant culture, so the decimal separator is
                // always "." whatever delimiter is in use.
                builder.Append(item.Coverage.ToString(CultureInfo.InvariantCulture));
                builder.Append(delimiter);
                builder.Append(item.Urls.ToString(CultureInfo.InvariantCulture));
                builder.Append(delimiter);
                builder.Append(item.PreviousUrls.ToString(CultureInfo.InvariantCulture));
                builder.Append(delimiter);
                // Each importance label carries a numeric prefix; a value not listed leaves the
                // cell empty.
                switch (item.Importance)
                {
                    case HintImportance.None:
                        builder.Append("0 - None");
                        break;
                    case HintImportance.Low:
                        builder.Append("1 - Low");
                        break;
                    case HintImportance.Medium:
                        builder.Append("2 - Medium");
                        break;
                    case HintImportance.High:
                        builder.Append("3 - High");
                        break;
                    case HintImportance.Critical:
                        builder.Append("4 - Critical");
                        break;

                }
                builder.Append(delimiter);
                // Warning types also get numeric prefixes, for example Insight is 1 and Diagnostic
                // is 5; a type not listed leaves the cell empty.
                switch (item.WarningType)
                {
                    case HintWarningType.Issue:
                        builder.Append("4 - Issue");
                        break;
                    case HintWarningType.PotentialIssue:
                        builder.Append("3 - Potential Issue");
                        break;
                    case HintWarningType.Opportunity:
                        builder.Append("2 - Opportunity");
                        break;
                    case HintWarningType.Diagnostic:
                        builder.Append("5 - Diagnostic");
                        break;
                    case HintWarningType.Insight:
                        builder.Append("1 - Insight");
                        break;
                }
                builder.Append(delimiter);
                if (item.KnowledgeBaseUrl.IsNotNullOrEmpty())
                {
                    // The display text is the URL up to its first "?". The link target keeps the
                    // full query, with utm_source=app rewritten to utm_source=sheets. The inner
                    // quotes are doubled because the whole formula is one quoted CSV field.
                    var temp = item.KnowledgeBaseUrl.Contains('?') ? item.KnowledgeBaseUrl.Substring(0, item.KnowledgeBaseUrl.IndexOf('?')) : item.KnowledgeBaseUrl;
                    builder.Append($"\"=HYPERLINK(\"\"{item.KnowledgeBaseUrl.ToString().Replace("utm_source=app", "utm_source=sheets")}\"\"{delimiter}\"\"{temp}\"\")\"");
                }
                else
                {
                    builder.Append("");
                }
                builder.Append(delimiter);
                // The last column is the bare tab URL, empty when the item has no upload result.
                builder.Append(hint.GoogleSheetsUploadResult != null ? hint.SheetInternalHyperLinkUrl(hint.GoogleSheetsUploadResult) : string.Empty);
            }

            return builder;
        }

        /// <summary>
        /// Builds the per-section summary with the same columns as the all-hints table minus
        /// Section, using the section name as the first header. Items titled "Summary" are dropped,
        /// and items with a SheetId come first. OrderByDescending is stable, so input order is kept
        /// within each group.
        /// </summary>
        private static StringBuilder CreateSummarySheetData(List<HintSheetItem> items, string delimiter, string sectionName, GoogleSheetsUploadResult sheet)
        {
            // skip Sheet 1 (we're adding summary to it)
            var hintSheetsOrdered = items.Where(i => !string.Equals(i.Title, "Summary", StringComparison.Ordinal)).OrderByDescending(i => i.SheetId.HasValue).ToList();

            var data = new StringBuilder($"{sectionName} Hints");
            data.Append(delimiter);
            data.Append("Coverage");
            data.Append(delimiter);
            data.Append("Urls");
            data.Append(delimiter);
            data.Append("Previous URLs");
            data.Append(delimiter);
            data.Append("Importance");
            data.Append(delimiter);
            data.Append("Warning Type");
            data.Append(delimiter);
            data.Append("Learn More");
            data.Append(delimiter);
            data.Append("Sheet URL");
            foreach (var hint in hintSheetsOrdered)
            {
                data.Append(System.Environment.NewLine);
                data.Append(hint.GoogleSheetsUploadResult != null ? hint.SheetInternalHyperLinkFormula(hint.GoogleSheetsUploadResult, delimiter) : $"\"{hint.Title}\"");
                data.Append(delimiter);
                data.Append(hint.Hint.Coverage.ToString(CultureInfo.InvariantCulture));
                data.Append(delimiter);
                data.Append(hint.Urls.ToString(CultureInfo.InvariantCulture));
                data.Append(delimiter);
                data.Append(hint.Hint.PreviousUrls.ToString(CultureInfo.InvariantCulture));
                data.Append(delimiter);
                switch (hint.Hint.Importance)
                {
                    case HintImportance.None:
                        data.Append("0 - None");
                        break;
                    case HintImportance.Low:
                        data.Append("1 - Low");
                        break;
                    case HintImportance.Medium:
                        data.Append("2 - Medium");
                        break;
                    case HintImportance.High:
                        data.Append("3 - High");
                        break;
                    case HintImportance.Critical:
                        data.Append("4 - Critical");
                        break;

                }
                data.Append(delimiter);
                switch (hint.Hint.WarningType)
                {
                    case HintWarningType.Issue:
                        data.Append("4 - Issue");
                        break;
                    case HintWarningType.PotentialIssue:
                        data.Append("3 - Potential Issue");
                        break;
                    case HintWarningType.Opportunity:
                        data.Append("2 - Opportunity");
                        break;
                    case HintWarningType.Diagnostic:
                        data.Append("5 - Diagnostic");
                        break;
                    case HintWarningType.Insight:
                        data.Append("1 - Insight");
                        break;
                }
                data.Append(delimiter);
                if (hint.Hint.KnowledgeBaseUrl.IsNotNullOrEmpty())
                {
                    var temp = hint.Hint.KnowledgeBaseUrl.Contains('?') ? hint.Hint.KnowledgeBaseUrl.Substring(0, hint.Hint.KnowledgeBaseUrl.IndexOf('?')) : hint.Hint.KnowledgeBaseUrl;
                    data.Append($"\"=HYPERLINK(\"\"{hint.Hint.KnowledgeBaseUrl.ToString().Replace("utm_source=app", "utm_source=sheets")}\"\"{delimiter}\"\"{temp}\"\")\"");
                }
                else
                {
                    data.Append("");
                }
                data.Append(delimiter);
                data.Append(hint.GoogleSheetsUploadResult != null ? hint.SheetInternalHyperLinkUrl(hint.GoogleSheetsUploadResult) : string.Empty);
            }

            return data;
        }

        /// <summary>
        /// Reuses a CSV that is already on disk, checking the normal export path first and then the
        /// root-folder path. filePath is null only when this returns false.
        /// </summary>
        private static bool HintExportFileExists(WebsiteAuditCrawl websiteAuditCrawl, Hint hint, out string? filePath)
        {
            // An empty candidate path is skipped rather than checked on disk.
            var hintFilePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, addToRootFolder: false);

            if (hintFilePath.IsNotNullOrEmpty() && File.Exists(hintFilePath))
            {
                filePath = hintFilePath;
                return true;
            }

            hintFilePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, addToRootFolder: true);

            if (hintFilePath.IsNotNullOrEmpty() && File.Exists(hintFilePath))
            {
                filePath = hintFilePath;
                return true;
            }

            filePath = null;
            return false;
        }

        /// <summary>
        /// HTML-decodes the title, then strips apostrophes, equals signs and double quotes, so it
        /// can sit inside the quoted HYPERLINK field without closing it. For example, Title
        /// &amp;quot;A&amp;quot; = B decodes to Title "A" = B and ends as Title A  B.
        /// </summary>
        private static string SantizeHintTitle(Hint hint)
        {
            return HttpUtility.HtmlDecode(hint.Title).Replace("'", string.Empty).Replace("=", string.Empty).Replace("\"", string.Empty);
        }
    }

    /// <summary>
    /// Holds one hint's tab in an export: the base sheet item's Title and SheetId, plus the hint,
    /// its URL count and, once a spreadsheet exists, the upload result.
    /// </summary>
    public class HintSheetItem : Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets.GoogleSheetItem
    {
        /// <summary>
        /// URL count read from HintStatistics for this hint. The section summary prints this value,
        /// while the all-hints summary prints the Hint's own Urls.
        /// </summary>
        public int Urls { get; set; }

        public string? HintId { get; set; }

        public Hint? Hint { get; set; }

        /// <summary>
        /// Stays null until a spreadsheet is found or created for the item; the summary builders
        /// use null to choose plain text over links.
        /// </summary>
        public GoogleSheetsUploadResult? GoogleSheetsUploadResult { get; set; }

        /// <summary>
        /// With delimiter "," and SheetId 12, this gives "=HYPERLINK(""&lt;spreadsheet
        /// url&gt;#gid=12"",""&lt;title&gt;"")" in outer quotes, so a CSV parser yields one cell
        /// holding the formula. The delimiter also serves as the formula's argument separator.
        /// </summary>
        public string SheetInternalHyperLinkFormula(GoogleSheetsUploadResult sheet, string delimiter)
        {
            return $"\"=HYPERLINK(\"\"{sheet.GetSpreadsheetUrl()}#gid={this.SheetId}\"\"{delimiter}\"\"{this.Title}\"\")\"";
        }

        /// <summary>
        /// The gid fragment selects the tab with this SheetId; a null SheetId leaves nothing after
        /// "gid=".
        /// </summary>
        public string SheetInternalHyperLinkUrl(GoogleSheetsUploadResult sheet)
        {
            return $"{sheet.GetSpreadsheetUrl()}#gid={this.SheetId}";
        }
    }
}
