/*
 * Carries the options of one query export: Exporter<T>.GenerateQueryExport reads Name, HintId,
 * Filtered and ReportQuerySettings from it and writes the chosen FilePath back. HintId can only be
 * set inside this assembly.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Reports
{
    public class ExporterSettings<T>
    {
        public string Name { get; set; }
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; set; }
        public ExportFileType FileType { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public ReportQuerySettings<T> ReportQuerySettings { get; set; }
        public bool Filtered { get; set; }
        public string HintId { get; internal set; }
        public bool UrlsOnly { get; set; }
    }
}
