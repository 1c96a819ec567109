/*
 * Writes a CSV of stylesheet code-coverage figures: URL, total size, unused size, wasted
 * percentage and incoming reference counts. Export builds a file under the crawl's exports
 * directory by querying stylesheets in batches of 5000. It makes several WriteFile calls on the
 * same path: the header before the first non-empty batch, then one call per batch. If the very
 * first batch is empty, a single placeholder line is written instead. ExportToString and
 * ExportToStream use WriteData, which reads up to 50000 stylesheets in one query. Both paths
 * report progress through Update.
 */
using System;
using System.IO;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Data;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Extensions.Collections;


namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class CssCodeCoverageExport : CsvExportBase
{
    public CssCodeCoverageExport(WebsiteAuditCrawl websiteAuditCrawl, ProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    {
    }

    public override string Export()
    {
        var filePath = GenerateExportFilePath(WebsiteAuditCrawl);
        // An existing export file is returned without being rewritten.
        if (!File.Exists(filePath))
        {
            WriteDataBuffered(filePath);
        }

        return filePath;
    }

    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl)
    {
        const string dataDirectory = "css_code_coverage";
        var basePath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");

        return GenerateFilePathWithHost(basePath, websiteAuditCrawl.Url, dataDirectory);
    }

    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);
    
    private void WriteDataBuffered(string filePath)
    {
        try
        {
            IncrementStep();
            SendMessage("Building Style Sheet Code Coverage Export");
            
            // offSet moves forward by batchSize after each batch, and the loop stops at the first
            // empty batch.
            var batchSize = 5000;
            var offSet = 0;
            var count = 0;
            
            var hasHeaderRow = false;
            
            while (true)
            {
                var styleSheets = DatabaseSession.Query(
                    new FetchParsedStyleSheetsQuery(offSet, batchSize));
                
                // nothing to export
                if (!styleSheets.HasItems())
                {
                    // An empty batch after the header means every stylesheet has been written; an
                    // empty first batch means there is no data, so only the placeholder text goes
                    // into the file.
                    if (hasHeaderRow)
                    {
                        break;
                    }
                    
                    WriteFile(filePath, writer =>
                    {
                        WriteString(writer, "No Code Coverage available");
                    });
                    
                    break;
                }

                // first batch with items, write the headers
                if (!hasHeaderRow)
                {
                    // The header is written once, before the first rows, and hasHeaderRow keeps it
                    // from being repeated.
                    WriteFile(filePath, writer =>
                    {
                        WriteString(writer, "URL");
                        WriteString(writer, "Total");
                        WriteString(writer, "Unused");
                        WriteString(writer, "Wasted %");
                        WriteString(writer, "Total URLs");
                        WriteString(writer, "Wasted URLs");
                        StartNewRow(writer);
                    });
                    
                    hasHeaderRow = true;
                }
                
                WriteFile(filePath, writer =>
                {
                    foreach (var styleSheet in styleSheets)
                    {
                        // count runs across all batches, so progress reflects total rows written
                        // rather than the position within one batch.
                        var i = ++count;
                        
                        WriteString(writer, styleSheet.Url);
                        WriteInt(writer, styleSheet.OrginalSize);
                        
                        // Unused size is the original size minus the used size; for example, 12000
                        // total and 3000 used gives 9000.
                        var unused = styleSheet.OrginalSize - styleSheet.UsedSize;
                        WriteInt(writer, unused);
                        
                        WriteNumber(writer, Math.Round(styleSheet.UnusedPercentage, 2));
                        WriteInt(writer, styleSheet.IncomingReferences);
                        WriteInt(writer, styleSheet.WastedIncomingReferences);
                        
                        StartNewRow(writer);
                                  
                        // Progress is sent every 100 rows against a fixed estimate of 50000; row
                        // 25000 reports 50, and from row 49000 (98) onward no more updates are
                        // sent.
                        if (i > 2 && i % 100 == 0)
                        {
                            decimal estimate = 50000;
                            var progress = i / estimate * 100;
                                   
                            if (progress < 98)
                            {
                                Update?.Invoke((int) Math.Round(progress, 0));
                            }
                        }
                    }
                });

                offSet += batchSize;
            }
        }
        catch
        {
            // The partial file is removed because Export skips existing files and would otherwise
            // return it as finished.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            throw;
        }
    }

    public void WriteData(TextWriter writer)
    {
        try
        {
            IncrementStep();
            SendMessage("Building Style Sheet Code Coverage Export");

            // This path reads one batch from offset 0 with a limit of 50000 instead of paging.
            var styleSheets = DatabaseSession.Query(new FetchParsedStyleSheetsQuery(0, 50000));

            if (!styleSheets.HasItems())
            {
                WriteString(writer, "No Code Coverage available");
                return;
            }

            // The total row count is the denominator for progress below.
            var count = styleSheets.Count();
            var i = 0;
                
            WriteString(writer, "URL");
            WriteString(writer, "Total");
            WriteString(writer, "Unused");
            WriteString(writer, "Wasted %");
            WriteString(writer, "Total URLs");
            WriteString(writer, "Wasted URLs");
            StartNewRow(writer);
            
            foreach (var styleSheet in styleSheets)
            {
                i++;
                WriteString(writer, styleSheet.Url);
                WriteInt(writer, styleSheet.OrginalSize);
                var unused = styleSheet.OrginalSize - styleSheet.UsedSize;
                WriteInt(writer, unused);
                WriteNumber(writer, Math.Round(styleSheet.UnusedPercentage, 2));
                WriteInt(writer, styleSheet.IncomingReferences);
                WriteInt(writer, styleSheet.WastedIncomingReferences);
                StartNewRow(writer);
                
                var progress = (decimal) 0;
                // The first two rows report 0; after that progress is the row's share of the
                // total, so row 100 of 200 reports 50, and values of 98 or more are not sent.
                if (i > 2)
                {
                    progress = i / (decimal) count * 100;
                }

                if (progress < 98)
                {
                    Update?.Invoke((int) Math.Round(progress, 0));
                }
            }
        }
        catch
        {
        }
    }
}
