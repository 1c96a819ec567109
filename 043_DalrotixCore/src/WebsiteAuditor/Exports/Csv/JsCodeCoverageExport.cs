/*
 * Writes a CSV of JavaScript code-coverage results, one row per parsed script, giving its size,
 * unused bytes, wasted percentage and incoming reference counts. Export builds a file under the
 * crawl's "exports" directory and reuses an existing file. It fills the file page by page, and a
 * failure deletes the partial file. ExportToString and ExportToStream use WriteData instead, which
 * reads up to 50000 scripts in one query and writes them to the given writer. Both paths report a
 * step and a message and then send percentage progress through Update.
 */
using System;
using System.IO;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class JsCodeCoverageExport : CsvExportBase
    {
        public JsCodeCoverageExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
        {
        }

        public override string Export()
        {
            var filePath = GenerateExportFilePath(this.WebsiteAuditCrawl);

            // An existing file is returned unchanged, so the data is written only on the first
            // call for a given path.
            if (!File.Exists(filePath))
            {
                this.WriteDataBuffered(filePath);
            }

            return filePath;
        }

        public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // The path is built from the crawl's data directory plus "exports", the crawl URL and
            // the base name "js_code_coverage".
            var exportsDirectoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");

            var baseFileName = "js_code_coverage";

            return GenerateFilePathWithHost(exportsDirectoryPath, websiteAuditCrawl.Url, baseFileName);
        }

        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Writes in pages of 5000 rows, each appended by its own WriteFile call. On an error the
        /// partial file is removed and the error is passed on to the caller.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            try
            {
                IncrementStep();

                SendMessage("Building JavaScript Code Coverage Export");

                // Scripts are fetched with skip and take, 5000 at a time. Skip grows by the page
                // size until a fetch comes back empty.
                int pageSize = 5000;

                int skip = 0;
                int count = 0;
                // Despite its name, "first" becomes true once the header has been written, which
                // means at least one page held data.
                var first = false;
                while (true)
                {
                    // Max be more than one query depending on how many records we have - fetch in pages and write to files periodically for performance reasons
                    var scripts = DatabaseSession.Query(new FetchParsedScriptsQuery(skip, pageSize));

                    ParsedScriptSerializer.InitRanges(scripts);

                    // An empty page ends the loop. The file gets only the "No Code Coverage
                    // available" message when no page has returned data yet.
                    if (!scripts.HasItems())
                    {
                        if (first)
                        {
                            //we have data, we are done!
                            break;
                        }

                        WriteFile(filePath, writer => WriteString(writer, "No Code Coverage available"));
                        break;
                    }

                    // The header is written once, before the first page's rows.
                    if (!first)
                    {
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
                        first = true;
                    }

                    WriteFile(filePath, writer =>
                    {
                        foreach (var script in scripts)
                        {
                            count++;
                            WriteString(writer, script.Url);
                            WriteInt(writer, script.OrginalSize);
                            // Unused bytes are the original size minus the used size, for example
                            // 1000 - 400 = 600.
                            var unused = script.OrginalSize - script.UsedSize;
                            WriteInt(writer, unused);
                            WriteNumber(writer, Math.Round(script.UnusedPercentage, 2));
                            WriteInt(writer, script.IncomingReferences);
                            WriteInt(writer, script.WastedIncomingReferences);
                            StartNewRow(writer);

                            // Progress is checked every 100 rows and measured against a fixed
                            // 50000, not the real total. For example, row 25000 gives 50, and
                            // values of 98 and above are not sent.
                            if (count > 2 && count % 100 == 0)
                            {
                                var current = (decimal)count / 50000 * 100;
                                if (current < 98)
                                {
                                    Update?.Invoke((int)Math.Round(current, 0));
                                }
                            }
                        }
                    });
                    skip += pageSize;
                }
            }
            catch
            {
                // Deleting the partial file keeps Export from returning an incomplete file on a
                // later call, since Export writes only when no file exists.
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

                SendMessage("Building JavaScript Code Coverage Export");
                // Only the first 50000 scripts are read in this path.
                var scripts = DatabaseSession.Query(new FetchParsedScriptsQuery(0, 50000));

                ParsedScriptSerializer.InitRanges(scripts);

                if (!scripts.HasItems())
                {
                    WriteString(writer, "No Code Coverage available");
                    return;
                }

                var scriptsCount = scripts.Count();
                var currentCount = 0;

                WriteString(writer, "URL");
                WriteString(writer, "Total");
                WriteString(writer, "Unused");
                WriteString(writer, "Wasted %");
                WriteString(writer, "Total URLs");
                WriteString(writer, "Wasted URLs");
                StartNewRow(writer);

                foreach (var script in scripts)
                {
                    currentCount++;
                    WriteString(writer, script.Url);
                    WriteInt(writer, script.OrginalSize);
                    var unused = script.OrginalSize - script.UsedSize;
                    WriteInt(writer, unused);
                    WriteNumber(writer, Math.Round(script.UnusedPercentage, 2));
                    WriteInt(writer, script.IncomingReferences);
                    WriteInt(writer, script.WastedIncomingReferences);
                    StartNewRow(writer);

                    decimal current = 0;
                    if (currentCount > 2)
                    {
                        // Progress stays 0 for the first two rows. After that it is the share of
                        // the fetched scripts written so far, for example 100 of 200 gives 50.
                        current = (decimal)currentCount / scriptsCount * 100;
                    }
                    
                    if (current < 98)
                    {
                        Update?.Invoke((int)Math.Round(current, 0));
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
