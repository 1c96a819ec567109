/*
 * Writes the historical audit data of a website audit as CSV, with one row for each record that
 * HistoricalDataFetcher returns. The constructor loads and deserializes the audit. Export,
 * ExportToString and ExportToStream each pass WriteData to a base-class writer and tag any
 * exception with the crawl id before rethrowing. WriteData rebuilds the history, fetches it, then
 * reflects over WebsiteAuditHistoricalDataItem twice: once to write headers and fill a set of
 * property names to skip, then once per record to write values for the same properties in the same
 * order. Dictionary properties expand into several columns, named either from an enum given by
 * ExportDataAttribute or from the keys of the last record, and TryGetValueForEnumName matches enum
 * names to dictionary keys.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Api.Attributes;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Projects;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Serilog;
using Dalrotix.Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public sealed class HistoricDataExport : CsvExportBase
    {
        public static readonly string SheetName = "Historical Audit Data";
        public static readonly string ReportFileName = "historic_audit_data";

        /// <summary>
        /// Loaded once in the constructor and reused by every export call, both for the output path
        /// and for HistoricalDataFetcher.BuildData.
        /// </summary>
        private readonly WebsiteAudit _websiteAudit;
        private readonly ILogger _logger;

        public HistoricDataExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, ILogger logger)
            : base(websiteAuditCrawl, databaseSession)
        {
            // Throws ArgumentNullException when no logger is given; otherwise every log event
            // carries HistoricDataExport as its Serilog source context.
            _logger = logger?.ForContext<HistoricDataExport>() ?? throw new ArgumentNullException(nameof(logger));

            // Opens a writeable main database session of its own, separate from the process
            // session passed to the base class, to load the audit by the crawl's WebsiteAuditId.
            var session = MainDatabaseSessionFactory.CreateWriteableSession();
            _websiteAudit = session.Query(new GetWebsiteAuditQuery(WebsiteAuditCrawl.WebsiteAuditId));
            // DeserializeAll runs once here, before the audit is used by GenerateProjectFilePath
            // and HistoricalDataFetcher.BuildData.
            _websiteAudit.DeserializeAll();
            
            _logger.Information("HistoricDataExport initialized successfully");
        }

        public override string Export()
        {
            try
            {
                var path = GenerateProjectFilePath(_websiteAudit, ReportFileName);
                
                // Remove any existing export file of this name in the same projects directory
                if (File.Exists(path))
                {
                    File.Delete(path);
                    // Blocks for one second after the delete before the new file is written.
                    Task.Delay(1000).Wait();
                }

                // WriteFile drives WriteData with a writer for this path; the path is returned
                // only when writing finished without an exception.
                WriteFile(path, WriteData);

                _logger.Information("Successfully exported historical data to file: {FilePath}", path);
                return path;
            }
            catch (Exception ex)
            {
                // The crawl id is put into the exception's Data, and "throw;" rethrows the same
                // exception with its original stack trace, so handlers further up can tell which
                // crawl failed.
                ex.Data["WebsiteAuditCrawlId"] = WebsiteAuditCrawl.Id;
                throw;
            }
        }

        
        public override string ExportToString()
        {
            try
            {
                var result = WriteToString(WriteData);
                // A null result is logged with length 0.
                _logger.Information("Successfully exported historical data to string, length: {Length}", result?.Length ?? 0);
                return result;
            }
            catch (Exception ex)
            {
                ex.Data["WebsiteAuditCrawlId"] = WebsiteAuditCrawl.Id;
                throw;
            }
        }

        public override StreamReader ExportToStream()
        {
            try
            {
                var result = WriteToStream(WriteData);
                _logger.Information("Successfully exported historical data to stream");
                return result;
            }
            catch (Exception ex)
            {
                ex.Data["WebsiteAuditCrawlId"] = WebsiteAuditCrawl.Id;
                throw;
            }
        }

        /// <summary>
        /// Writes the header row and then one row per historical record. Columns line up only
        /// because the header pass and the row pass walk the same allProperties array and skip the
        /// same names held in skipIndexes, so any change to one pass has to be mirrored in the
        /// other.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            try
            {
                SendMessage("Building Historical Audit Data");

                // The build step runs before every fetch; BuildData receives the crawl id, while
                // FetchData is keyed by the audit id alone.
                HistoricalDataFetcher.BuildData(_websiteAudit, true, WebsiteAuditCrawl.Id);

                var data = HistoricalDataFetcher.FetchData(WebsiteAuditCrawl.WebsiteAuditId);
                // A null result is logged as 0 records.
                var recordCount = data?.Count() ?? 0;
                _logger.Information("Fetched historical data, record count: {RecordCount}", recordCount);

                // The same PropertyInfo array serves the headers and every row, so both passes see
                // the properties in one order.
                var allProperties = typeof(WebsiteAuditHistoricalDataItem).GetProperties();
                // A property named here gets neither a header nor row values; the names added are
                // PropertyInfo.Name values, used unchanged in both passes.
                var skipIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The header columns for dictionaries without an enum come from the keys of this
                // last record only. Rows from earlier audits are written by looking up these same
                // keys in the same order, with 0 for any key they lack.
                var lastRecord = data.LastOrDefault();

                // Write the header row and work out the column names
                for (var i = 0; i < allProperties.Length; i++)
                {
                    var info = allProperties[i];
                    var isDictionary = info.PropertyType.IsGenericType && info.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>);

                    // The name rules are ordinal and so case-sensitive: "WebsiteAuditId" is
                    // skipped but a property named "IsValid" is not, and a property ending in
                    // "Hints" is dropped only when it is a dictionary.
                    if (info.Name.EndsWith("Id", StringComparison.Ordinal) || info.Name.Equals("ScheduledInterval") || info.Name.Equals("HintStatistics") ||
                        info.Name.Equals("EndDate") || info.Name.Equals("Hreflang") || info.Name.Equals("HtmlLang") ||
                        info.Name.Equals("Pagination") || info.Name.Equals("StructuredDataErrors") || info.Name.Equals("StructuredDataFormats") ||
                        info.Name.EndsWith("StatusCodes", StringComparison.Ordinal) || info.Name.Equals("DuplicateContentByType") ||
                        (isDictionary && info.Name.EndsWith("Hints", StringComparison.Ordinal)) ||
                        info.Name.StartsWith("Serialized", StringComparison.Ordinal))
                    {
                        skipIndexes.Add(info.Name);
                        continue;
                    }

                    // Only the first ExportDataAttribute and the first Ignored attribute are kept;
                    // passing true includes inherited attributes.
                    var customAttributes = info.GetCustomAttributes(true);
                    
                    ExportDataAttribute customAttr = null;
                    Ignored ignored = null;

                    foreach (var customAttribute in customAttributes)
                    {
                        if (customAttr == null && customAttribute is ExportDataAttribute)
                        {
                            customAttr = customAttribute as ExportDataAttribute;
                        }

                        if (ignored == null && customAttribute is Ignored)
                        {
                            ignored = customAttribute as Ignored;
                        }
                    }

                    // An Ignored property is skipped even when it also carries
                    // ExportDataAttribute.
                    if (ignored != null)
                    {
                        skipIndexes.Add(info.Name);
                        continue;
                    }

                    // A dictionary property produces header columns only when lastRecord exists.
                    // When it has no ExportDataAttribute and the last record holds null for it, it
                    // also falls through to skipIndexes, so the row pass never writes it.
                    if (isDictionary)
                    {
                        //for this audit print out the headers for each visible hint

                        if (lastRecord != null)
                        {
                            // CrawlDepth gets 11 fixed headers, "Crawl Depth 0" to "Crawl Depth 9"
                            // plus "Crawl Depth 10+", whatever keys the last record holds.
                            if (string.Equals(info.Name, nameof(lastRecord.CrawlDepth), StringComparison.Ordinal))
                            {
                                for (var d = 0; d < 10; d++)
                                {
                                    WriteString(writer, $"Crawl Depth {d}", true);
                                }

                                WriteString(writer, "Crawl Depth 10+", true);

                                continue; // Skip to the next item
                            }

                            if (string.Equals(info.Name, nameof(lastRecord.TopLinkedUrls), StringComparison.Ordinal))
                            {
                                // TopLinkedUrls becomes 10 fixed pairs of URL and link-count
                                // columns numbered 1 to 10, which is 20 headers; the row pass pads
                                // each row to ten pairs.
                                for (var d = 1; d < 11; d++)
                                {
                                    WriteString(writer, $"Top Linked URL {d}", true);
                                    WriteString(writer, $"Top Linked URL {d} Links", true);
                                }

                                continue; // Skip to the next item
                            }

                            // Builds the column prefix from the property name: "Indentifcation" is
                            // replaced with "Identification" before the split, and "Css" and "Java
                            // Script" are rewritten after it.
                            var dictionaryColumnPrefix = info.Name.Replace("Indentifcation", "Identification").SplitCamelCase();
                            dictionaryColumnPrefix = dictionaryColumnPrefix.Replace("Css", "CSS").Replace("Java Script", "JavaScript"); // this is a handy fix!

                            // With an ExportDataAttribute there is one header for each name of its
                            // PropertyEnum, in Enum.GetNames order, regardless of the data; the
                            // row pass looks values up by these same names in the same order.
                            if (customAttr != null)
                            {
                                var uniqueHintNames = Enum.GetNames(customAttr.PropertyEnum);
                                foreach (var hintName in uniqueHintNames)
                                {
                                    WriteString(writer, $"{dictionaryColumnPrefix}: {hintName.SplitCamelCase()}", true);
                                }
                                continue; // Skip to the next item                                
                            }
                            else
                            {
                                // Without an enum, the headers are "prefix: key" for each key of
                                // the last record's dictionary. The value is cast to
                                // Dictionary<string, decimal> when the second generic argument is
                                // decimal and to Dictionary<string, int> otherwise.
                                var value = info.GetValue(lastRecord, null);
                                if (value != null)
                                {
                                    if (info.PropertyType.GetGenericArguments()[1] == typeof(decimal))
                                    { 
                                        foreach (var subItem in ((Dictionary<string, decimal>)value).Keys)
                                        {
                                            WriteString(writer, $"{dictionaryColumnPrefix}: {subItem}", true);
                                        }

                                        continue; // Skip to the next item
                                    }

                                    foreach (var subItem in ((Dictionary<string, int>)value).Keys)
                                    {
                                        WriteString(writer, $"{dictionaryColumnPrefix}: {subItem}", true);
                                    }

                                    continue; // Skip to the next item
                                }
                            }
                        }
                        // if this is a dictionary and we don't have a record to look at for the hint names, then skip the column
                        skipIndexes.Add(info.Name);
                        continue;
                    }

                    // Four properties get fixed header names; every other non-dictionary property
                    // uses its split name through WriteStringHeader.
                    switch (info.Name)
                    {
                        case nameof(WebsiteAuditHistoricalDataItem.StartDate):
                            WriteString(writer, $"Audit Date", true);
                            continue;

                        case nameof(WebsiteAuditHistoricalDataItem.SiteScore):
                            WriteString(writer, $"Audit Score", true);
                            continue;

                        case nameof(WebsiteAuditHistoricalDataItem.SeoScore):
                            WriteString(writer, $"SEO Score", true);
                            continue;

                        case nameof(WebsiteAuditHistoricalDataItem.Url):
                            WriteString(writer, $"URL", true);
                            continue;
                    }

                    WriteStringHeader(writer, info.Name.SplitCamelCase(), true);
                }

                // Ends the header row, which is written even when there are no records.
                StartNewRow(writer);

                var hadData = false;

                foreach (var record in data)
                {
                    for (var i = 0; i < allProperties.Length; i++)
                    {
                        var info = allProperties[i];

                        if (skipIndexes.Contains(info.Name))
                        {
                            continue;
                        }

                        // The value is read once, before the dictionary check, and every branch
                        // below uses it.
                        var value = info.GetValue(record, null);
                        if (info.PropertyType.IsGenericType && info.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                        {
                            //if this is one of the cumulative hint dictionaries then write the key values out in the next column

                            if (string.Equals(info.Name, nameof(record.TopLinkedUrls), StringComparison.Ordinal))
                            {
                                if (value == null)
                                {
                                    for (var l = 1; l < 11; l++)
                                    {
                                        WriteString(writer, "None", true);
                                        WriteNumber(writer, 0);
                                    }
                                }
                                else
                                {
                                    var dictionary = value as Dictionary<string, int>;

                                    // Entries are written in dictionary enumeration order and then
                                    // padded to ten pairs. For example, 3 entries leave c at 4, so
                                    // e runs from 4 to 10 and adds 7 "None"/0 pairs, giving 20
                                    // cells in total.
                                    var c = 1;
                                    foreach (var pair in dictionary)
                                    {
                                        WriteString(writer, pair.Key, true);
                                        WriteNumber(writer, pair.Value);

                                        c++;
                                    }

                                    for (var e = c; e < 11; e++)
                                    {
                                        WriteString(writer, "None", true);
                                        WriteNumber(writer, 0);
                                    }
                                }
                                continue;
                            }

                            if (string.Equals(info.Name, nameof(record.CrawlDepth), StringComparison.Ordinal) && value == null)
                            {
                                // This writes 11 zeros, one for each crawl depth header column.
                                for (var c = 0; c < 11; c++)
                                {
                                    WriteNumber(writer, 0);
                                }

                                continue;
                            }

                            // Takes the first ExportDataAttribute, as the header pass did, to
                            // decide whether values follow the enum names or the last record's
                            // keys.
                            var customAttributes = info.GetCustomAttributes(true);
                            ExportDataAttribute listType = null;
                            foreach (var customAttribute in customAttributes)
                            {
                                listType = customAttribute as ExportDataAttribute;

                                if (listType != null)
                                {
                                    break;
                                }
                            }

                            // Let's trying and make sure that null values are written right...
                            if (value == null)
                            {
                                // A null dictionary without an enum writes a 0 for each header key
                                // taken from the last record.
                                if (listType != null)
                                {
                                    // Writes one 0 per enum name so the row keeps the column count
                                    // of its header.
                                    var uniqueHintNames = Enum.GetNames(listType.PropertyEnum);
                                    foreach (var hintName in uniqueHintNames)
                                    {
                                        WriteNumber(writer, 0);
                                    }
                                }
                                else
                                {
                                    // lastRecord's dictionary is non-null at this point, because
                                    // the header pass skipped this property when it was null.
                                    var headerKeys = info.GetValue(lastRecord, null) as System.Collections.IDictionary;
                                    for (var k = 0; k < headerKeys.Count; k++)
                                    {
                                        WriteNumber(writer, 0);
                                    }
                                }
                            }
                            else if (info.PropertyType.GetGenericArguments()[1] == typeof(decimal))
                            {
                                var dictionary = value as Dictionary<string, decimal>;
                                if (listType != null)
                                {
                                    var uniqueHintNames = Enum.GetNames(listType.PropertyEnum);
                                    foreach (var hintName in uniqueHintNames)
                                    {
                                        // Enum names are matched to keys through
                                        // TryGetValueForEnumName, so keys stored in split or
                                        // snake_case form still land in the right column; a name
                                        // with no match writes 0.
                                        WriteNumber(writer, TryGetValueForEnumName(dictionary, hintName, out var dictValue) ? dictValue : 0);
                                    }
                                }
                                else
                                {
                                    // Writes values in the order of the header keys taken from the
                                    // last record, with 0 for any key this record lacks.
                                    foreach (var headerKey in ((Dictionary<string, decimal>)info.GetValue(lastRecord, null)).Keys)
                                    {
                                        WriteNumber(writer, dictionary.TryGetValue(headerKey, out var returnValue) ? returnValue : 0);
                                    }
                                }
                            }
                            else
                            {
                                var dictionary = value as Dictionary<string, int>;

                                //get issue data! get hint names sorted and handle 
                                if (listType != null)
                                {
                                    var uniqueHintNames = Enum.GetNames(listType.PropertyEnum);
                                    foreach (var hintName in uniqueHintNames)
                                    {
                                        WriteNumber(writer, TryGetValueForEnumName(dictionary, hintName, out var count) ? count : 0);
                                    }
                                }
                                else
                                {
                                    // Same header-key order as the decimal branch, here for int
                                    // dictionaries.
                                    foreach (var headerKey in ((Dictionary<string, int>)info.GetValue(lastRecord, null)).Keys)
                                    {
                                        WriteNumber(writer, dictionary.TryGetValue(headerKey, out var returnValue) ? returnValue : 0);
                                    }
                                }
                            }
                            continue;
                        }

                        // Handle value type columns
                        //figure out what the type is
                        var columnType = value?.GetType() ?? info.PropertyType;

                        //if it's nullable, get the first generic argument
                        if (columnType.IsGenericType && columnType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            // columnType comes from the runtime value when there is one and from
                            // the declared type otherwise. Unwrapping Nullable<> matters only in
                            // the null case, so that WriteDefaultValue receives DateTime rather
                            // than DateTime? for a DateTime? property.
                            columnType = columnType.GetGenericArguments()[0];                                                               
                        }

                        if (value == null)
                        {
                            WriteDefaultValue(writer, columnType);
                            continue;
                        }

                        if (value != null && columnType == typeof(DateTime))
                        {
                            // DateTime values go through WriteDateLookerFormat instead of
                            // WriteValue.
                            WriteDateLookerFormat(writer, (DateTime)value);
                            continue;
                        }

                        // Write the value
                        WriteValue(writer, value, null, true, true);
                    }

                    // Write new row
                    StartNewRow(writer);
                    // Set after a full row, so the fallback message below appears only when data
                    // enumerated no records.
                    hadData = true;
                }

                if (!hadData)
                {
                    // With no records, the output is the header row followed by this single
                    // message row.
                    WriteString(writer, "There is no historical data for this project.", true);
                    StartNewRow(writer);
                }

                SendMessage("Finished Building Historical Audit Data Export");
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so callers never get a partial export as a
                // success.
                _logger.Error(ex, "Error writing historical audit data export for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                throw;
            }
        }

        /// <summary>
        /// Finds the value for an enum member name by trying two spellings of it: the
        /// SplitCamelCase form and the JsonNamingPolicy.SnakeCaseLower form ("MissingTitle" becomes
        /// "missing_title"). An exact case-insensitive key match is tried first; failing that, the
        /// first key that starts with either spelling at a word boundary is used. Keys are searched
        /// in dictionary enumeration order, so among several prefix matches the first enumerated
        /// wins. Returns false with default(TValue) when nothing matches.
        /// </summary>
        internal static bool TryGetValueForEnumName<TValue>(Dictionary<string, TValue> dictionary, string enumName, out TValue value)
        {
            var splitName = enumName.SplitCamelCase();
            var snakeCaseName = JsonNamingPolicy.SnakeCaseLower.ConvertName(enumName);

            string[] candidates = { splitName, snakeCaseName };

            var exactKey = dictionary.Keys.FirstOrDefault(k =>
                string.Equals(k, candidates[0], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(k, candidates[1], StringComparison.OrdinalIgnoreCase));

            if (exactKey != null)
            {
                value = dictionary[exactKey];
                return true;
            }

            var prefixKey = dictionary.Keys.FirstOrDefault(k =>
                IsBoundedPrefixMatch(k, candidates[0]) || IsBoundedPrefixMatch(k, candidates[1]));

            if (prefixKey != null)
            {
                value = dictionary[prefixKey];
                return true;
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// True when key starts with name, ignoring case, and the match ends at a word boundary.
        /// With name "Missing Title": "missing title", "Missing Title: 3" and "Missing Title (h1)"
        /// match; "Missing Titles" fails on the "s", and "Missing Title Tag" fails because the
        /// spaces are followed by the letter "T".
        /// </summary>
        private static bool IsBoundedPrefixMatch(string key, string name)
        {
            if (!key.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var end = name.Length;
            if (end == key.Length)
            {
                return true;
            }

            var nextChar = key[end];

            // Reject if the match is mid-word: the next character continues the word
            if (char.IsLetter(nextChar) || nextChar == '_')
            {
                return false;
            }

            // Skip consecutive spaces, then accept unless a new word follows
            while (end < key.Length && key[end] == ' ')
            {
                end++;
            }

            // After the spaces, only the end of the key or a non-letter, such as a digit, ":" or
            // "(", completes the match.
            return end == key.Length || !char.IsLetter(key[end]);
        }

    }
}
