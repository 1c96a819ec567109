using System.Data;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Exporting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Web;
    using Common.Extensions;
    using Common.Uris;
    using Hints;
    using Serilog;
    using WebsiteAuditor;
    using WebsiteAuditor.Resources.Queries;
    using WebsiteAuditor.Urls;

    /// <summary>
    /// Abstact CSV export.
    /// </summary>
    public abstract class CsvExportBase
    {
        /// <summary>
        /// The page size
        /// </summary>
        protected const int PageSize = 100000;

        /// <summary>
        /// The maximum row count.
        /// </summary>
        protected const int MaximumRowCount = 1048570;

        private readonly int _totalSteps;
        private int _currentStep;

        /// <summary>
        /// The separator character.
        /// </summary>
        public static string Separator = ",";

        public Action Started;

        public Action Finished;

        /// <summary>
        /// The update.
        /// </summary>
        public Action<int> Update;

        /// <summary>
        /// The errored.
        /// </summary>
        public Action<string> Errored;

        /// <summary>
        /// The update message.
        /// </summary>
        public Action<string, int, int, int> UpdateMessage;

        /// <summary>
        /// The website audit crawl.
        /// </summary>
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; }

        /// <summary>
        /// The logger.
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// The database session.
        /// </summary>
        public IProcessDatabaseSession DatabaseSession { get; set; }

        private static readonly Dictionary<string, string[]> EnumNames = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Array> EnumValues = new Dictionary<string, Array>(StringComparer.Ordinal);

        /// <summary>
        /// Gets a value indicating whether is cancelled.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvExportBase"/> class.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="databaseSession">The database session.</param>
        protected CsvExportBase(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        {
            // The logger context is the concrete export type, so log entries name the derived
            // class.
            Logger = Logging.LoggerInstance.LokiLogger.ForContext(this.GetType());
            DatabaseSession = databaseSession;
            WebsiteAuditCrawl = websiteAuditCrawl;
            // The separator comes from the current culture's list separator, which is a comma in
            // some cultures and a semicolon in others. It is static, so each new export resets it
            // for every writer in the process.
            Separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvExportBase"/> class.
        /// </summary>
        protected CsvExportBase()
        {
            Logger = Logging.LoggerInstance.LokiLogger.ForContext(this.GetType());
            // The separator comes from the current culture's list separator, which is a comma in
            // some cultures and a semicolon in others. It is static, so each new export resets it
            // for every writer in the process.
            Separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        }

        /// <summary>
        /// Generates the export.
        /// </summary>
        internal string Generate()
        {
            // Any failure during export gives an empty string instead of an exception.
            try
            {
                return Export();
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Generates the export.
        /// </summary>
        public string GenerateString()
        {
            // Any failure during export gives an empty string instead of an exception.
            try
            {
                return ExportToString();
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Export as a string.
        /// </summary>
        /// <returns></returns>
        public abstract string Export();

        /// <summary>
        /// Export as a string.
        /// </summary>
        /// <returns></returns>
        public abstract string ExportToString();

        /// <summary>
        /// Export as a stream.
        /// </summary>
        /// <returns></returns>
        public abstract StreamReader ExportToStream();

        /// <summary>
        /// Increments the step.
        /// </summary>
        protected void IncrementStep()
        {
            _currentStep++;
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="processed">The processed.</param>
        /// <param name="total">The total.</param>
        protected void SendMessage(string message, int processed, int total)
        {
            // When processed goes past the total, progress is held at 99 and the total is reported
            // as the processed count. This keeps the reported progress from going over 100.
            if (processed > total)
            {
                Update?.Invoke(99);
                UpdateMessage?.Invoke(message, 99, total, total);
                return;
            }

            var percentage = 0;
            // With nothing processed or a zero total, progress stays at 0 and the division by zero
            // is avoided.
            if (processed > 0 && total > 0)
            {
                // The division is done in decimal and then truncated. For example, 250 of 1000
                // gives 25, and 999 of 1000 gives 99.
                percentage = (int)((decimal)processed / (decimal)total * 100);
            }

            Update?.Invoke(percentage);
            UpdateMessage?.Invoke(message, percentage, processed, total);
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void SendMessage(string message)
        {
            // Step-based progress uses the step counter kept by IncrementStep as the processed
            // count.
            SendMessage(message, _currentStep, _totalSteps);
        }

        /// <summary>
        /// Determines whether this instance [can cancel].
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance [can cancel]; otherwise, <c>false</c>.
        /// </returns>
        protected bool HasCancellationBeenRequested()
        {
            return IsCancelled;
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public void Cancel()
        {
            Logger.Information("Cancelling and throwing OperationCanceledException");

            // The flag is set before the throw, so code that checks HasCancellationBeenRequested
            // sees the cancellation.
            IsCancelled = true;
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Writes to file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="writeData">The write data.</param>
        protected static void WriteToFile(string filePath, Action<TextWriter> writeData)
        {
            // Appends
            try
            {
                // FileMode.Append only allows write access and always adds to the end of an
                // existing file.
                using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write))
                {
                    using (var buffered = new BufferedStream(stream))
                    {
                        using (var writer = new StreamWriter(buffered, Encoding.UTF8, 512))
                        {
                            // The callback writes through the 512-character writer buffer.
                            // Disposing the writer also flushes what it holds.
                            writeData(writer);

                            buffered.Flush();
                            writer.Flush();
                            stream.Flush();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Writes to file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="writeData">The write data.</param>
        protected void WriteFile(string filePath, Action<TextWriter> writeData)
        {
            // Started and Finished are both raised even when the write is cancelled, so listeners
            // always see the pair.
            Started?.Invoke();

            try
            {
                using (var stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // OpenOrCreate keeps any existing content, and seeking to the end makes this
                    // write append to it. Without the seek, new rows would overwrite the start of
                    // the file.
                    stream.Seek(0, SeekOrigin.End);

                    using (var buffered = new BufferedStream(stream))
                    {
                        using (var writer = new StreamWriter(buffered, Encoding.UTF8, 512))
                        {
                            // The callback writes through the 512-character writer buffer.
                            // Disposing the writer also flushes what it holds.
                            writeData(writer);

                            buffered.Flush();
                            writer.Flush();
                            stream.Flush();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }

            Finished?.Invoke();
        }


        /// <summary>
        /// Writes to a string.
        /// </summary>
        /// <param name="writeData">The write data.</param>
        protected string? WriteToString(Action<TextWriter> writeData)
        {
            Started?.Invoke();

            string str = null;

            try
            {
                using (var stream = new MemoryStream())
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        writeData(writer);

                        writer.Flush();
                        stream.Flush();

                        // The buffered bytes are turned into a string only after the writer has
                        // been flushed, so the last characters are not lost.
                        str = Encoding.Default.GetString(stream.ToArray());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }

            Finished?.Invoke();

            return str;
        }

        /// <summary>
        /// Writes to a MemoryStream.
        /// </summary>
        /// <param name="writeData">The write data.</param>
        protected StreamReader WriteToStream(Action<TextWriter> writeData)
        {
            Started?.Invoke();

            StreamReader reader = null;
            MemoryStream stream = new MemoryStream();
            // The writer is not disposed on success, because disposing it would close the stream
            // the reader depends on.
            TextWriter writer = new StreamWriter(stream);

            try
            {
                writeData(writer);

                writer.Flush();
                stream.Flush();

                // The stream is rewound so the returned reader starts at the first byte written.
                stream.Position = 0;

                // The reader takes over the memory stream and is left open for the caller. Byte
                // order mark detection is turned on.
                reader = new StreamReader(stream, Encoding.UTF8, true);
            }
            catch (OperationCanceledException)
            {
                stream?.Dispose();
                writer?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }

            Finished?.Invoke();

            return reader;
        }

        /// <summary>
        /// Writes the default value.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="type">The type.</param>
        protected static void WriteDefaultValue(TextWriter writer, Type type)
        {
            // The empty default depends on the column type. Text, date and enum columns get an
            // empty quoted field, numbers get 0, and booleans get "No". Any other type gets only
            // the separator.
            if (type == typeof(string) ||
                type == typeof(DateTime) ||
                type == typeof(Enum) ||
                type.BaseType == typeof(Enum))
            {
                writer.Write("\"");
                writer.Write(string.Empty);
                writer.Write("\"");
            }
            else if (type == typeof(double) ||
                     type == typeof(decimal) ||
                     type == typeof(float) ||
                     type == typeof(int) ||
                     type == typeof(long))
            {
                writer.Write(0);
            }
            else if (type == typeof(bool))
            {
                writer.Write("\"");
                writer.Write("No");
                writer.Write("\"");
            }

            // Every field is followed by the separator, so each row ends with a trailing
            // separator.
            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the value.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="defaultValue">defaultValue.</param>
        /// <param name="replaceCommas">if set to <c>true</c> [replace commas].</param>
        /// <param name="autoDefaults"></param>
        protected static void WriteValue(TextWriter writer, object value, object defaultValue = null, bool replaceCommas = true, bool autoDefaults = false)
        {
            // When a value is null, the caller's default is written, or else an empty field. The
            // separator is still added so the columns stay aligned.
            if (value == null)
            {
                if (defaultValue != null)
                {
                    var type2 = defaultValue.GetType();
                    if (type2 == typeof(string) || type2 == typeof(bool))
                    {
                        writer.Write("\"");
                        writer.Write(defaultValue is bool boolDefault ? (boolDefault ? "Yes" : "No") : (string)defaultValue);
                        writer.Write("\"");
                    }
                    else
                    {
                        writer.Write(defaultValue);
                    }
                }

                writer.Write(Separator);
                return;
            }

            var type = value.GetType();

            // If the type is null and is a nullable type, resolve the underlying type
            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (type == typeof(string))
            {
                writer.Write("\"");
                if ((value == null) && (autoDefaults))
                {
                    writer.Write(string.Empty);
                }
                else
                {
                    writer.Write(CleanString((string)value, replaceCommas));
                }
                writer.Write("\"");
            }
            else if (type == typeof(DateTime))
            {
                writer.Write("\"");
                if ((value == null) && (autoDefaults))
                {
                    writer.Write(string.Empty);
                }
                else
                {
                    writer.Write(value);
                }
                writer.Write("\"");
            }
            else if (type == typeof(double) ||
                     type == typeof(decimal) ||
                     type == typeof(float) ||
                     type == typeof(int) ||
                     type == typeof(long))
            {
                if ((value == null) && (autoDefaults))
                {
                    writer.Write(0);
                }
                else
                {
                    writer.Write(value);
                }
            }
            else if (type == typeof(bool))
            {

                // A boolean is written as Yes or No by round-tripping it through its text form.
                if (bool.TryParse(value.ToString(), out var boolValue))
                {
                    writer.Write("\"");
                    if ((value == null) && (autoDefaults))
                    {
                        writer.Write("No");
                    }
                    else if (boolValue)
                    {
                        writer.Write("Yes");
                    }
                    else
                    {
                        writer.Write("No");
                    }
                    writer.Write("\"");
                }
            }
            else if (type == typeof(Enum) || type.BaseType == typeof(Enum))
            {
                writer.Write("\"");
                if ((value == null) && (autoDefaults))
                {
                    writer.Write("No");
                }
                else
                {
                    var name = Enum.GetName(type, value).SplitCamelCase();
                    writer.Write(name);
                }
                writer.Write("\"");
            }

            // Every field is followed by the separator, so each row ends with a trailing
            // separator.
            writer.Write(Separator);
        }

        /// <summary>
        /// Cleans the string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="replaceCommas">if set to <c>true</c> [replace commas].</param>
        protected static string CleanString(string? value, bool replaceCommas = true)
        {
            // Fields are wrapped in double quotes, so quotes inside the text become apostrophes.
            // Without this, a field could be closed early.
            value = value.Replace("\"", "'");

            // CRLF is replaced first so that it becomes a single space rather than two. Every line
            // break is removed so that each record stays on one line.
            value = value.Replace("\r\n", " ");
            value = value.Replace('\r', ' ');
            value = value.Replace('\n', ' ');

            return value;
        }

        /// <summary>
        /// Writes the date looker format.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteDateLookerFormat(TextWriter writer, DateTime? value)
        {
            writer.Write("\"");

            if (value.HasValue)
            {
                // The invariant culture keeps month names in English whatever the machine's
                // culture is.
                writer.Write(value.Value.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.Write(string.Empty);
            }

            writer.Write("\"");
            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the date time.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteDateTime(TextWriter writer, DateTime? value)
        {
            writer.Write("\"");

            if (value.HasValue)
            {
                // DateTime is written with the current culture's default format.
                writer.Write(value.Value);
            }

            writer.Write("\"");
            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the number.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteNumber(TextWriter writer, int? value)
        {
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }

            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the number.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteNumber(TextWriter writer, long? value)
        {
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }

            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the number.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteNumber(TextWriter writer, decimal? value)
        {
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }

            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the string.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="replaceCommas">if set to <c>true</c> [replace commas].</param>
        protected static void WriteString(TextWriter writer, string? value, bool replaceCommas = true)
        {
            writer.Write("\"");

            if (value.IsNullOrWhiteSpace())
            {
                writer.Write(string.Empty);
            }
            else
            {
                writer.Write(CleanString(value, replaceCommas));
            }

            writer.Write("\"");
            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the header string.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="replaceCommas">if set to <c>true</c> [replace commas].</param>
        protected static void WriteStringHeader(TextWriter writer, string? value, bool replaceCommas = true)
        {
            writer.Write("\"");

            if (value.IsNullOrWhiteSpace())
            {
                writer.Write(string.Empty);
            }
            else
            {
                // The check ignores case, but the replacement does not. Only an exact "Url"
                // becomes "URL", and "url" is left unchanged.
                if (value.IndexOf("Url", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    value = value.Replace("Url", "URL");
                }
                writer.Write(CleanString(value, replaceCommas));
            }

            writer.Write("\"");
            writer.Write(Separator);
        }

        /// <summary>
        /// Writes the integer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        protected static void WriteInt(TextWriter writer, int value)
        {
            writer.Write(value);
            writer.Write(Separator);
        }

        /// <summary>
        /// Starts the new row.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected static void StartNewRow(TextWriter writer)
        {
            // Rows end with the platform's newline sequence.
            writer.Write(Environment.NewLine);
        }

        /// <summary>
        /// Generates the export file name path.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="exportFileName">Name of the export file.</param>
        public static string GenerateExportFileNamePath(WebsiteAuditCrawl websiteAuditCrawl, string exportFileName)
        {
            var dataDirectoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");
            // The name is HTML-decoded, lower-cased, stripped of special characters, and has
            // spaces replaced with underscores. For example, "Broken Links" becomes
            // "broken_links".
            var dataFileName = HttpUtility.HtmlDecode(exportFileName).ToLower().RemoveSpecialCharacters().Replace(" ", "_");

            return GenerateFilePathWithHost(dataDirectoryPath, websiteAuditCrawl.Url, dataFileName);
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="hint">hint.</param>
        /// <param name="exportFileName">name of the export</param>
        /// <param name="addToRootFolder">whether to add to the root exports folder</param>
        public static string GenerateHtmlTemplateHintExportFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint, string exportFileName, bool addToRootFolder = false)
        {
            // Hint exports go into a hints subfolder unless addToRootFolder is set.
            var dataDirectoryPath = addToRootFolder ? Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports") : Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints");

            string dataFileName;
            if (hint.CustomExportFileName.IsNotNullOrEmpty())
            {
                // A custom export file name is used exactly as given, without the normalising
                // applied to titles.
                dataFileName = hint.CustomExportFileName;
            }
            else
            {
                dataFileName = HttpUtility.HtmlDecode(hint.Title).ToLower().RemoveSpecialCharacters().Replace(" ", "_");
            }

            exportFileName = HttpUtility.HtmlDecode(exportFileName).ToLower().RemoveSpecialCharacters().Replace(" ", "_");
            // The export name comes first, then the hint name. For example, "summary" and
            // "missing_titles" give summary_missing_titles before the host prefix is added.
            return GenerateFilePathWithHost(dataDirectoryPath, websiteAuditCrawl.Url, $"{exportFileName}_{dataFileName}");
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="hint">hint.</param>
        /// <param name="addToRootFolder">whether to add to the root exports folder</param>
        public static string GenerateHintExportFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint, bool addToRootFolder = false)
        {
            var dataDirectoryPath = addToRootFolder ? Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports") : Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints");

            string dataFileName;
            if (hint.CustomExportFileName.IsNotNullOrEmpty())
            {
                dataFileName = hint.CustomExportFileName;
            }
            else
            {
                dataFileName = HttpUtility.HtmlDecode(hint.Title).ToLower().RemoveSpecialCharacters().Replace(" ", "_");
            }

            return GenerateFilePathWithHost(dataDirectoryPath, websiteAuditCrawl.Url, dataFileName);
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="dataDirectoryPath">The data directory path.</param>
        /// <param name="url">The URL.</param>
        /// <param name="exportName">Name of the export.</param>
        internal static string GenerateFilePathWithHost(string dataDirectoryPath, string url, string exportName)
        {
            var uri = UriHelper.TryCreate(url);

            if (Directory.Exists(dataDirectoryPath) == false)
            {
                Directory.CreateDirectory(dataDirectoryPath);
            }

            return Path.Combine(dataDirectoryPath, uri.Host.Replace(".", "_") + "_" + exportName + ".csv");
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="exportName">Name of the export.</param>
        internal static string GenerateReportExportFilePath(WebsiteAuditCrawl websiteAuditCrawl, string exportName)
        {
            var dataDirectoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");
            var dataFileName = exportName.ToLower().RemoveSpecialCharacters().Replace(" ", "_");

            return GenerateFilePathWithHost(dataDirectoryPath, websiteAuditCrawl.Url, dataFileName);
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl.</param>
        /// <param name="fileName">Name of the file.</param>
        internal static string GenerateFilePath(WebsiteAuditCrawl websiteAuditCrawl, string fileName)
        {
            return GenerateFilePath(websiteAuditCrawl.DataDirectoryPath, fileName);
        }

        internal static string GenerateProjectFilePath(WebsiteAudit websiteAudit, string fileName)
        {
            var dataDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, "exports");
            var csvFileName = fileName.ToLower().RemoveSpecialCharacters().Replace(" ", "_");
            // ".csv" is appended only when the normalised name does not already end in "csv".
            if (!csvFileName.EndsWith("csv", StringComparison.Ordinal))
                csvFileName += ".csv";


            return GenerateFilePath(dataDirectoryPath, csvFileName);
        }

        /// <summary>
        /// Generates the export file path.
        /// </summary>
        /// <param name="dataDirectoryPath">The data directory path.</param>
        /// <param name="fileName">Name of the file.</param>
        internal static string GenerateFilePath(string dataDirectoryPath, string fileName)
        {
            // The directory is created when needed, so callers can write to the returned path
            // straight away.
            if (Directory.Exists(dataDirectoryPath) == false)
            {
                Directory.CreateDirectory(dataDirectoryPath);
            }

            return Path.Combine(dataDirectoryPath, fileName);
        }

        /// <summary>
        /// Adds the referencing URLs.
        /// </summary>
        internal void AddExampleReferencingUrls(TextWriter writer, long urlHash)
        {
            var session = (IDatabaseSession)DatabaseSession;

            var referencingUrls = session.Query(new FetchUrlsLinkingToResourceQuery(urlHash));

            // When there are no referencing URLs, nothing is written, not even an empty row.
            if (referencingUrls.HasItems() == false)
            {
                return;
            }

            // Each referencing URL becomes its own field on a single row, with no limit on the
            // count.
            foreach (var sourceUrl in referencingUrls)
            {
                WriteString(writer, sourceUrl.Url, false);
            }

            StartNewRow(writer);
        }

        /// <summary>
        /// Adds up to 5 referencing URLs directly to a string buffer.
        /// </summary>
        public void AddExampleReferencingUrlsToBuffer(StringBuilder buffer, long urlHash)
        {
            var session = (IDatabaseSession)DatabaseSession;

            var referencingUrls = session.Query(new FetchUrlsLinkingToResourceQuery(urlHash));

            var count = 0;
            foreach (var sourceUrl in referencingUrls)
            {
                // At most 5 URLs are written, and padding fills the remaining slots. Each call
                // therefore always adds exactly 5 fields.
                if (count >= 5) break;
                AppendCsvValue(buffer, sourceUrl.Url, false);
                count++;
            }

            // Pad remaining slots
            while (count < 5)
            {
                // Each missing URL adds one empty field, so the columns stay aligned across rows.
                buffer.Append(Separator);
                count++;
            }
        }

        /// <summary>
        /// Adds up to 5 urls linking to the URL directly to a string buffer.
        /// </summary>
        public void AddExampleLinkingUrlsToBuffer(StringBuilder buffer, long urlHash)
        {
            const string sql = @"SELECT u.Url, l.AnchorText, l.IsNofollow, l.Location, l.IsImage, l.HtmlNodeParentUrlTextHash
                                      FROM Link l
                                      LEFT JOIN UrlResource u ON u.UrlHash = l.ParentUrlHash
                                      WHERE l.HrefHash = @UrlHash
                                      GROUP BY u.Url, l.AnchorText, l.IsNofollow, l.Location, l.IsImage, l.HtmlNodeParentUrlTextHash
                                      ORDER BY RANDOM()";

            // Page number 0 means no OFFSET, so this asks for at most 5 rows in random order.
            var results = Fetch(sql, 5, 0, new { UrlHash = urlHash });

            // When there are no results, nothing is appended, so the 25 padded fields are not
            // added either.
            if (results.HasItems() == false)
            {
                return;
            }

            var count = 0;
            foreach (var result in results)
            {
                if (count >= 5) break;
                AppendCsvValue(buffer, result.Url, replaceCommas: false);
                AppendCsvValue(buffer, result.AnchorText, replaceCommas: true);
                AppendCsvValue(buffer, result.IsNofollow == 1 ? "Yes" : "No", false);
                AppendCsvValue(buffer, result.Location == 0 ? "Content" : "Navigation", false);
                AppendCsvValue(buffer, result.IsImage == 1 ? "Yes" : "No", false);
                count++;
            }

            // Pad remaining slots, one empty value per column
            while (count < 5)
            {
                // Each missing link adds 5 empty fields, one for each column written above. A full
                // block is therefore 5 links times 5 columns, or 25 fields.
                for (var column = 0; column < 5; column++)
                {
                    buffer.Append(Separator);
                }
                count++;
            }
        }

        /// <summary>
        /// Adds up to 5 urls linking to the URL, picked at random.
        /// </summary>
        internal void AddExampleLinkingUrls(TextWriter writer, long urlHash)
        {
            const string sql = @"SELECT u.Url, l.AnchorText, l.IsNofollow, l.Location, l.IsImage, l.HtmlNodeParentUrlTextHash
                                      FROM Link l
                                      LEFT JOIN UrlResource u ON u.UrlHash = l.ParentUrlHash
                                      WHERE l.HrefHash = @UrlHash
                                      GROUP BY u.Url, l.AnchorText, l.IsNofollow, l.Location, l.IsImage, l.HtmlNodeParentUrlTextHash
                                      ORDER BY RANDOM()";

            // Page number 0 means no OFFSET, so this asks for at most 5 rows in random order.
            var results = Fetch(sql, 5, 0, new { UrlHash = urlHash });

            if (results.HasItems() == false)
            {
                return;
            }

            // The version check is done once, outside the loop, and decides which location column
            // is read for every row.
            var hasInContentColumn = WebsiteAuditCrawl.IsVersionLessThan3Dot4();
            foreach (var result in results)
            {
                WriteString(writer, result.Url, replaceCommas: false);
                WriteString(writer, result.AnchorText);
                WriteString(writer, result.IsNofollow == 1 ? "Yes" : "No");
                // InContent only exists in older (< 3.4) crawl databases
                if (hasInContentColumn)
                {
                    WriteString(writer, result.InContent == 1 ? "Content" : "Navigation");
                }
                else
                {
                    WriteString(writer, result.Location == 0 ? "Content" : "Navigation");
                }
                WriteString(writer, result.IsImage == 1 ? "Yes" : "No");
            }

            // All linking examples share one row, with 5 fields for each link.
            StartNewRow(writer);
        }

        /// <summary>
        /// Appends a CSV-formatted value directly to a StringBuilder.
        /// </summary>
        public static void AppendCsvValue(StringBuilder buffer, object value, bool replaceCommas)
        {
            // A null value becomes an empty field, but it still gets its separator.
            if (value == null)
            {
                buffer.Append(Separator);
                return;
            }

            var type = value.GetType();

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (type == typeof(string))
            {
                buffer.Append('"');
                buffer.Append(CleanString((string)value, replaceCommas));
                buffer.Append('"');
            }
            else if (type == typeof(DateTime))
            {
                buffer.Append('"');
                buffer.Append(value);
                buffer.Append('"');
            }
            else if (type == typeof(double) || type == typeof(decimal) || type == typeof(float) ||
                     type == typeof(int) || type == typeof(long))
            {
                buffer.Append(value);
            }
            else if (type == typeof(bool))
            {
                buffer.Append('"');
                buffer.Append((bool)value ? "Yes" : "No");
                buffer.Append('"');
            }
            else if (type == typeof(Enum) || type.BaseType == typeof(Enum))
            {
                buffer.Append('"');
                buffer.Append(System.Enum.GetName(type, value).SplitCamelCase());
                buffer.Append('"');
            }
            else
            {
                // Types not listed above are written as quoted, cleaned text from ToString.
                buffer.Append('"');
                buffer.Append(CleanString(value.ToString(), replaceCommas));
                buffer.Append('"');
            }

            buffer.Append(Separator);
        }

        protected IEnumerable<dynamic> Fetch(string sql, int pageSize, int pageNumber, object param = null)
        {
            return DatabaseSession.Query((connection, transaction) =>
            {
                var offset = string.Empty;

                // Page 1 gives a skip of 0, so pages 0 and 1 return the same rows.
                if (pageNumber > 0)
                {
                    // Page numbers start at 1. For example, pageNumber 3 with pageSize 100 skips
                    // 200 rows. A pageNumber of 0 adds no OFFSET, so only the first pageSize rows
                    // come back.
                    var skip = (pageNumber - 1) * pageSize;
                    offset = $"OFFSET {skip}";
                }

                // LIMIT and OFFSET are appended to the caller's SQL, so that SQL must not already
                // end with its own LIMIT or a semicolon.
                var query = $"{sql} LIMIT {pageSize} {offset}";

                return connection.Query(query, param, transaction);
            });
        }
    }
}
