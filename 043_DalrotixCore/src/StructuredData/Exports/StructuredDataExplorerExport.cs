/*
 * Writes a website audit crawl's structured-data explorer results as CSV, to a report file, a
 * string or a stream. Each path first runs a one-row query to learn the total and the column
 * headers, then pages through the results 10000 rows at a time and writes one CSV row per
 * dictionary item, leaving out the Id, UrlHash, AutoEntityId and RowNumber columns. Name, Format,
 * EntityId and Error values are rewritten as display text, and all other columns are written as
 * they come. Progress is reported through Started, Update and Finished, and paging stops once
 * MaximumRowCount is reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.StructuredData.Exports;

/// <summary>
/// T only types the exporter settings; the rows written come from StructuredDataQuery results, not
/// from values of type T.
/// </summary>
public sealed class StructuredDataExplorerExport<T> : CsvExportBase
{
    /// <summary>
    /// Supplies Name, HintId and Filtered, which Export uses only to build the output file name.
    /// </summary>
    private readonly ExporterSettings<T> _settings;
    /// <summary>
    /// Passed unchanged to every StructuredDataQuery this class runs, and its ExplorerType decides
    /// whether AutoEntityId is read for each row.
    /// </summary>
    private readonly StructuredDataQuerySettings _structuredDataQuerySettings;

    /// <summary>
    /// The crawl and session go to the base class, but the writing methods run their queries on a
    /// session leased from ProcessDatabaseSessionCache for the crawl.
    /// </summary>
    public StructuredDataExplorerExport(ExporterSettings<T> settings,
                                StructuredDataQuerySettings structuredDataQuerySettings,
                                WebsiteAuditCrawl websiteAuditCrawl,
                                IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    {
        _settings = settings;
        _structuredDataQuerySettings = structuredDataQuerySettings;
    }

    public override string Export()
    {
        // Default filename...
        var fileName = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // With no Name, the file name is only the local timestamp, for example 20240101120000.
        if (_settings.Name.IsNotNullOrEmpty())
        {
            // Without a HintId the name is Name plus the timestamp, so each export gets a new
            // file. With a HintId there is no timestamp, only Name with an optional "_filtered"
            // suffix, so repeated exports map to the same path.
            fileName =
                string.IsNullOrWhiteSpace(_settings.HintId)
                ? $"{_settings.Name}_{fileName}"
                : $"{_settings.Name}{(_settings.Filtered ? "_filtered" : null)}";
        }

        var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, fileName);
        // When a file already exists at the path, nothing is queried or written and the existing
        // path is returned, so a HintId-named export is produced only once.
        if (!File.Exists(filePath))
        {
            WriteDataBuffered(filePath);
        }

        return filePath;
    }

    /// <summary>
    /// Sends the same row-writing logic as the file path into the base helper, which gives it a
    /// TextWriter and collects the text.
    /// </summary>
    public override string ExportToString() => WriteToString(WriteData);

    /// <summary>
    /// Sends the same row-writing logic into the base stream helper and returns a reader over what
    /// it wrote.
    /// </summary>
    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    /// <summary>
    /// Writes the header and all rows to a single writer. The caller owns the writer, and this
    /// method raises Started, Update and Finished itself.
    /// </summary>
    private void WriteData(TextWriter writer)
    {
        Started?.Invoke();

        // The lease is disposed when the method returns, so the session stays valid for the probe
        // query and every page query that follows.
        using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
        var databaseSession = lease.Session;

        // Page 1 with a page size of 1 fetches only enough to read Total, used for progress, and
        // Headers, used for the header row.
        var initialResult = databaseSession.Query(new StructuredDataQuery(_structuredDataQuerySettings, 1, 1));

        // An empty result set gives a one-cell CSV with a message in place of a header, and
        // progress jumps straight to 100.
        if (initialResult.Total == 0)
        {
            WriteString(writer, "No data available for this export.", true);
            Update?.Invoke(100);
            Finished?.Invoke();
            return;
        }

        // Page size for the data queries. Page numbers start at 1, so page 2 with this size covers
        // the second block of 10000 rows.
        var take = 10000;

        Update?.Invoke(1);
        Task.Delay(1000).Wait(); //NOTE: TOTALLY PUTTING THIS HERE INTENTIONALLY SO THAT THE POPUP DOESN'T FLASH OPEN
        Update?.Invoke(4);     //TO STOP PEOPLE THINKING PERCENTAGE OF PROGRESS IS THERE FOR NO REASON
        // The header skips the same four keys as the row loop below, so header and rows keep the
        // same column count.
        AddHeaderForReportQueryResults(initialResult, writer);

        // Counts rows written, starting at 2 rather than 0. It is compared with MaximumRowCount to
        // stop paging, and the do-while also ends when a page comes back empty.
        var rowNumber = 2;
        var page = 1;
        // Counts items seen, starting at 2, and is used only to work out the progress percentage.
        var count = 2;

        // Both maps are keyed by ErrorType member name. One holds the numeric code, which picks
        // the Schema or Google prefix, and the other holds the description text that is shown.
        var errorTypeCodes = new Dictionary<string, int>(StringComparer.Ordinal);
        var errorTypes = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (ErrorType errorType in Enum.GetValues(typeof(ErrorType)))
        {
            var errorTypeName = errorType.ToString();
            errorTypes.Add(errorTypeName, errorType.DescriptionAttr());
            errorTypeCodes.Add(errorTypeName, (int)errorType);
        }

        // The page is advanced before the empty check, so the loop ends on the first page that
        // returns no items.
        do
        {
            var result = databaseSession.Query(new StructuredDataQuery(_structuredDataQuerySettings,
                                                                       page,
                                                                       take));
            page += 1;
            if (!result.Items.HasItems())
            {
                break;
            }

            foreach (var item in result.Items)
            {
                count += 1;
                // A non-dictionary item ends only the current page's foreach. The outer loop still
                // asks for the next page.
                if (item is not IDictionary<string, object> values)
                {
                    break;
                }

                var isAutoEntityId = false;
                // AutoEntityId is only consulted in the Object view; when it is "Yes", the
                // EntityId column shows "Not Found" instead of the generated id.
                if (_structuredDataQuerySettings.ExplorerType == StructuredDataExplorerType.Object
                    && values.TryGetValue("AutoEntityId", out var autoEntityId))
                {
                    isAutoEntityId = autoEntityId.ToString().Equals("Yes", StringComparison.Ordinal);
                }

                // Columns are written in the dictionary's key order and must line up with the
                // header. Id, UrlHash, AutoEntityId and RowNumber are skipped here and in the
                // header.
                foreach (var key in values.Keys)
                {
                    
                    if (key.Equals("Id", StringComparison.Ordinal)
                        || key.Equals("UrlHash", StringComparison.Ordinal)
                        || key.Equals("AutoEntityId", StringComparison.Ordinal)
                        || key.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Key matching is ordinal and case-sensitive, so a key such as "name" falls
                    // through to the plain WriteValue branch.
                    var value = values[key];
                    if (key.Equals("Name", StringComparison.Ordinal))
                    {
                        // Every "@" is removed, so a value such as "@Product" is written as
                        // "Product".
                        var scrubbedValue = value.ToString().Replace("@", string.Empty);
                        WriteString(writer, scrubbedValue, true);
                    }
                    else if (key.Equals("Format", StringComparison.Ordinal))
                    {
                        // Any value starting with "JSON" in any case, such as "json" or "JSONLD",
                        // is written as "JSON-LD". Other formats are written as they are.
                        if (value.ToString().StartsWith("JSON", StringComparison.OrdinalIgnoreCase))
                        {
                            WriteString(writer, "JSON-LD", true);
                        }
                        else
                        {
                            WriteString(writer, $"{value}", true);
                        }
                    }
                    else if (key.Equals("EntityId", StringComparison.Ordinal))
                    {
                        if (isAutoEntityId)
                        {
                            WriteString(writer, "Not Found", true);
                        }
                        else
                        {
                            {
                                WriteString(writer, $"{value}", true);
                            }
                        }
                    }
                    else if (key.Equals("Error", StringComparison.Ordinal))
                    {
                        // Spaces are removed so a display form such as "A B" matches an enum
                        // member named "AB". A null value becomes an empty string here, so the
                        // lookup cannot throw.
                        var userFriendlyErrorType = value?.ToString()?.Replace(" ", string.Empty) ?? string.Empty;
                        if (errorTypeCodes.TryGetValue(userFriendlyErrorType, out var errorTypeCode))
                        {
                            // Codes below 200 get the "Schema: " prefix and all others get
                            // "Google: ", followed by the member's description text rather than
                            // its name.
                            if (errorTypeCode < 200)
                            {
                                WriteString(writer, 
                                            $"Schema: {errorTypes[userFriendlyErrorType]}",
                                            true);
                            }
                            else
                            {
                                WriteString(writer, 
                                            $"Google: {errorTypes[userFriendlyErrorType]}",
                                            true);
                            }
                        }
                        else if (value == null || string.IsNullOrEmpty(value.ToString()))
                        {
                            // A null or empty Error value that matched no enum name is written as
                            // "None".
                            WriteString(writer, "None", true);
                        }
                        else
                        {
                            WriteValue(writer, value);
                        }
                    }
                    else
                    {
                        WriteValue(writer, value);
                    }
                }

                // The row ends after the last non-skipped key, and rowNumber advances once per row
                // written, including rows with no columns.
                StartNewRow(writer);
                rowNumber += 1;

                var progress = 0m;
                if (count > 2)
                {
                    // Progress is count divided by Total. For example, with Total 500 and the
                    // first item, count is 3, so 3 / 500 * 100 = 0.6, which rounds to 1.
                    progress = (decimal)(count) / initialResult.Total * 100;
                }

                // Values of 98 and above are not sent, so 100 is reported only after all pages are
                // done.
                if (progress < 98)
                {
                    Update?.Invoke((int)Math.Round(progress, 0));
                }

                // This ends the current page. The do-while condition then sees the same value and
                // ends the paging loop too.
                if (rowNumber == MaximumRowCount)
                {
                    break;
                }
            }
        } while (rowNumber != MaximumRowCount);

        if (rowNumber == 0)
        {
            WriteValue(writer, "No data available for this export.");
        }

        Update?.Invoke(100);
        Finished?.Invoke();
    }

    /// <summary>
    /// Does the same work as WriteData but writes to filePath through WriteFile calls: one for the
    /// header and one per page of results. Each page's rows are formatted inside a lambda that
    /// updates rowNumber and count, which the outer loop reads.
    /// </summary>
    private void WriteDataBuffered(string filePath)
    {
        Started?.Invoke();

        using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
        var databaseSession = lease.Session;

        // Reads the total and headers from a one-row probe query before any data page is fetched.
        var initialResult = databaseSession.Query(new StructuredDataQuery(_structuredDataQuerySettings, 1, 1));

        if (initialResult.Total == 0)
        {
            // When there are no results, the file holds only the message line and no header.
            WriteFile(filePath, mainWriter => WriteString(mainWriter, "No data available for this export.", true));
            Update?.Invoke(100);
            Finished?.Invoke();
            return;
        }

        var take = 10000;

        Update?.Invoke(1);
        Task.Delay(1000).Wait(); //NOTE: TOTALLY PUTTING THIS HERE INTENTIONALLY SO THAT THE POPUP DOESN'T FLASH OPEN
        Update?.Invoke(4);     //TO STOP PEOPLE THINKING PERCENTAGE OF PROGRESS IS THERE FOR NO REASON

        // The header goes out in its own WriteFile call before any page is queried, so rows from
        // later calls follow it on the same path.
        WriteFile(filePath, mainWriter => AddHeaderForReportQueryResults(initialResult, mainWriter));

        var rowNumber = 2;
        var page = 1;
        var count = 2;
        var errorTypeCodes = new Dictionary<string, int>(StringComparer.Ordinal);
        var errorTypes = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (ErrorType errorType in Enum.GetValues(typeof(ErrorType)))
        {
            var errorTypeName = errorType.ToString();
            errorTypes.Add(errorTypeName, errorType.DescriptionAttr());
            errorTypeCodes.Add(errorTypeName, (int)errorType);
        }

        do
        {
            var result =
                databaseSession.Query(new StructuredDataQuery(_structuredDataQuerySettings,
                                                              page,
                                                              take));
            page += 1;
            if (!result.Items.HasItems())
            {
                break;
            }

            // One WriteFile call per page, so only the current page's result is held by the loop
            // at any time.
            WriteFile(filePath,
                      mainWriter =>
                      {
                          foreach (var item in result.Items)
                          {
                              count += 1;
                              // As in WriteData, a non-dictionary item ends only this page's rows,
                              // and the next page is still queried.
                              if (item is not IDictionary<string, object> values)
                              {
                                  break;
                              }

                              var isAutoEntityId = false;
                              if (_structuredDataQuerySettings.ExplorerType == StructuredDataExplorerType.Object
                                      && values.TryGetValue("AutoEntityId", out var autoEntityId))
                              {
                                  // Only the exact ordinal string "Yes" sets the flag, so values
                                  // such as "yes" or "True" leave EntityId as it is.
                                  isAutoEntityId = autoEntityId.ToString().Equals("Yes", StringComparison.Ordinal);
                              }

                              foreach (var key in values.Keys)
                              {
                                  if (key.Equals("Id", StringComparison.Ordinal)
                                      || key.Equals("UrlHash", StringComparison.Ordinal)
                                      || key.Equals("AutoEntityId", StringComparison.Ordinal)
                                      || key.Equals("RowNumber", StringComparison.Ordinal))
                                  {
                                      continue;
                                  }

                                  var value = values[key];
                                  if (key.Equals("Name", StringComparison.Ordinal))
                                  {
                                      var scrubbedValue = value.ToString().Replace("@", string.Empty);
                                      WriteString(mainWriter, scrubbedValue, true);
                                  }
                                  else if (key.Equals("Format", StringComparison.Ordinal))
                                  {
                                      if (value.ToString().StartsWith("JSON", StringComparison.OrdinalIgnoreCase))
                                      {
                                          WriteString(mainWriter, "JSON-LD", true);
                                      }
                                      else
                                      {
                                          WriteString(mainWriter, $"{value}", true);
                                      }
                                  }
                                  else if (key.Equals("EntityId", StringComparison.Ordinal))
                                  {
                                      if (isAutoEntityId)
                                      {
                                          WriteString(mainWriter, "Not Found", true);
                                      }
                                      else
                                      {
                                          {
                                              WriteString(mainWriter, $"{value}", true);
                                          }
                                      }
                                  }
                                  else if (key.Equals("Error", StringComparison.Ordinal))
                                  {
                                      // Empties of spaces and null handling match WriteData, so
                                      // both outputs give the same Error text for the same row.
                                      var userFriendlyErrorType = value?.ToString()?.Replace(" ", string.Empty) ?? string.Empty;
                                      if (errorTypeCodes.TryGetValue(userFriendlyErrorType, out var errorTypeCode))
                                      {
                                          if (errorTypeCode < 200)
                                          {
                                              WriteString(mainWriter,
                                                          $"Schema: {errorTypes[userFriendlyErrorType]}",
                                                          true);
                                          }
                                          else
                                          {
                                              WriteString(mainWriter,
                                                          $"Google: {errorTypes[userFriendlyErrorType]}",
                                                          true);
                                          }
                                      }
                                      else if (value == null || string.IsNullOrEmpty(value.ToString()))
                                      {
                                          WriteString(mainWriter, "None", true);
                                      }
                                      else
                                      {
                                          WriteValue(mainWriter, value);
                                      }
                                  }
                                  else
                                  {
                                      WriteValue(mainWriter, value);
                                  }
                              }
                              
                              StartNewRow(mainWriter);
                              rowNumber += 1;

                              var progress = 0m;
                              if (count > 2)
                              {
                                  progress = (decimal)(count) / initialResult.Total * 100;
                              }

                              if (progress < 98)
                              {
                                  Update?.Invoke((int)Math.Round(progress, 0));
                              }

                              // When the limit is hit here, the lambda returns and the do-while
                              // condition ends paging for the file as well.
                              if (rowNumber == MaximumRowCount)
                              {
                                  break;
                              }
                          }
                      });
        } while (rowNumber != MaximumRowCount);

        if (rowNumber == 0)
        {
            WriteFile(filePath, mainWriter => WriteValue(mainWriter, "No data available for this export."));
        }

        Update?.Invoke(100);
        Finished?.Invoke();
    }

    /// <summary>
    /// Writes the header row from the probe query's Headers. If the results or their Headers are
    /// null, it writes nothing, not even a row break.
    /// </summary>
    private void AddHeaderForReportQueryResults(StructuredDataQueryResults? reportQueryResults, TextWriter writer)
    {
        if (reportQueryResults?.Headers == null) return;

        foreach (var header in reportQueryResults.Headers)
        {
            // These four names are the same ones the row loops skip. Removing or adding a name in
            // only one place would shift every later column under the wrong header.
            if (header.Equals("Id", StringComparison.Ordinal)
                || header.Equals("UrlHash", StringComparison.Ordinal)
                || header.Equals("AutoEntityId", StringComparison.Ordinal)
                || header.Equals("RowNumber", StringComparison.Ordinal))
            {
                continue;
            }

            WriteString(writer, header, true);
        }

        // Ends the header line so the first data row starts on a new CSV record.
        StartNewRow(writer);
    }
}
