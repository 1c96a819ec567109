/*
 * Builds a CSV that compares two website audit crawls section by section. Export writes it to a
 * file named after both crawl ids and reuses an existing file of that name; ExportToString and
 * ExportToStream send the same WriteData output elsewhere. AddData gets the comparison from
 * CrawlCompareReport and writes a column header row. Then, for each section, it writes a header
 * row with both crawl dates, followed by one row per insight or hint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl
{

    public class CrawlCompareExporter : CsvExportBase
    {
        /// <summary>
        /// Both ids are fixed at construction, so every export from one instance compares the same
        /// pair.
        /// </summary>
        readonly long _websiteAuditCrawlIdOne;
        readonly long _websiteAuditCrawlIdTwo;
        readonly IMainDatabaseSession _mainDatabaseSession;

        public CrawlCompareExporter(long websiteAuditCrawlIdOne, long websiteAuditCrawlIdTwo,
            IMainDatabaseSession mainDatabaseSession, ILogger logger)
        {
            _websiteAuditCrawlIdOne = websiteAuditCrawlIdOne;
            _websiteAuditCrawlIdTwo = websiteAuditCrawlIdTwo;
            _mainDatabaseSession = mainDatabaseSession;
        }

        public override string Export()
        {
            // Only the first crawl is loaded here, and only to build the output file path.
            var crawl = _mainDatabaseSession.Query(
                new GetWebsiteAuditCrawlByIdQuery(_websiteAuditCrawlIdOne));
            crawl.DeserializeAll();

            var filePath = GenerateFilePath(crawl, $"compare_{_websiteAuditCrawlIdOne}_{_websiteAuditCrawlIdTwo}.csv");

            // An existing file for this pair is returned without being rebuilt, so it will not
            // reflect later changes to either crawl.
            if (File.Exists(filePath))
                return filePath;

            try
            {
                this.WriteFile(filePath, this.WriteData);
            }
            catch
            {
                // Deletes a partly written file so the existence check above never returns it as a
                // finished export.
                if (File.Exists(filePath))
                    File.Delete(filePath);
                throw;
            }

            return filePath;
        }

        public override string ExportToString()
            => WriteToString(this.WriteData);

        public override StreamReader ExportToStream()
            => WriteToStream(this.WriteData);

        /// <summary>
        /// Any exception thrown while building rows is passed on to the caller.
        /// </summary>
        public void WriteData(TextWriter writer)
        {
            try
            {
                IncrementStep();
                SendMessage("Building Compare Audits Export");

                this.AddData(writer);
            }
            catch
            {
                throw;
            }
        }

        void AddData(TextWriter writer)
        {
            var comparer = new CrawlCompareReport(_mainDatabaseSession, Logger);

            var compareResult =
                comparer.Compare(_websiteAuditCrawlIdOne, _websiteAuditCrawlIdTwo, true);

            // The blank first cell puts the two audit labels over the count columns, and the
            // trailing blank sits over the change column.
            WriteString(writer, "");
            WriteString(writer, "Audit One");
            WriteString(writer, "Audit Two");
            WriteString(writer, "");
            StartNewRow(writer);



            foreach (var section in compareResult.Sections)
            {
                // Insights go before hints, and LINQ ordering is stable, so rows with equal sort
                // keys keep that order below.
                var allHints = new List<CrawlCompareReport.CompareReportHint>();

                allHints.AddRange(section.Insights);
                allHints.AddRange(section.Hints);

                // add section header
                WriteString(writer, section.Name);
                // Invariant culture keeps the dates in the same format whatever the server locale.
                WriteString(writer, compareResult.FirstCrawlDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                WriteString(writer, compareResult.SecondCrawlDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                WriteString(writer, "Change (%)");
                StartNewRow(writer);

                // we want rows in descending order based on change percentage
                foreach (var row in allHints.Where(i => i.PercentageChange != decimal.Zero).OrderByDescending(i => i.PercentageChange))
                {
                    // Titles are HTML-decoded, so "&amp;" in a title appears as "&" in the CSV.
                    WriteString(writer, HttpUtility.HtmlDecode(row.Title));
                    WriteNumber(writer, row.FirstWebsiteAuditCrawlUrls);
                    WriteNumber(writer, row.SecondWebsiteAuditCrawlUrls);
                    WriteNumber(writer, row.PercentageChange);
                    StartNewRow(writer);
                }
                // followed by 0% rows
                foreach (var row in allHints.Where(i => i.PercentageChange == decimal.Zero).OrderByDescending(i => i.Title, StringComparer.Ordinal))
                {
                    WriteString(writer, HttpUtility.HtmlDecode(row.Title));
                    WriteNumber(writer, row.FirstWebsiteAuditCrawlUrls);
                    WriteNumber(writer, row.SecondWebsiteAuditCrawlUrls);
                    WriteNumber(writer, 0);
                    StartNewRow(writer);
                }
            }
        }
    }
}
