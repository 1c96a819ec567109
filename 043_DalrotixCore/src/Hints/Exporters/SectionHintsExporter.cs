using Serilog;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.IO;
using System.Web;

namespace Dalrotix.Core.Hints.Exporters
{
    /// <summary>
    /// Produces the File for each Section
    /// </summary>
    public sealed class SectionHintsExporter : HintsExporter
    {
        private readonly string _sectionName;
        
        /// <summary>
        /// Produces the File for each Section
        /// </summary>
        public SectionHintsExporter(ILogger logger, string sectionName,
            Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
        {
            _sectionName = sectionName;
        }

        /// <summary>
        /// Writes one workbook holding only the hints of the section given at construction.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                // Any failure while building or saving is passed on to the caller, so the path is
                // returned only when the file was written.
                try
                {
                    AddHintsSheet(_sectionName);
                    Save(fileSavePath);
                }
                catch
                {
                    throw;
                }
            });

            return fileSavePath;
        }

        /// <summary>
        /// Section files are produced only through Export with a path.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            throw new NotSupportedException();
        }
    }
}
