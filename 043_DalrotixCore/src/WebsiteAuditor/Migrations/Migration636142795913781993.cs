/*
 * Registers a WebsiteAuditor migration built on CreateTableMigrationsBase, with WebsiteAnalysis as
 * the type argument, so any table work comes from that base class.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Website;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.UrlGroups;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Migration636142795913781993 : CreateTableMigrationsBase<WebsiteAnalysis>
    {
        /// <summary>
        /// PreUp and PostUp are both empty, so nothing is executed around the base class's work.
        /// Neighbouring migrations use PostUp for indexes or a seed row.
        /// </summary>
        internal override void PreUp(IDatabase db)
        {
            
        }

        internal override void PostUp(IDatabase db)
        {
            
        }
    }
}
