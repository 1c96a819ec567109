/*
 * Registers a WebsiteAuditor migration built on CreateTableMigrationsBase, with
 * GoogleSearchConsoleSitemap as the type argument, so its table work comes from the base class.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Processing;
using Dalrotix.Core.UrlGroups;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Migration636168894339565666 : CreateTableMigrationsBase<GoogleSearchConsoleSitemap>
    {
        /// <summary>
        /// Neither hook runs anything, so the base class does all the work here. Other migrations
        /// in this folder add indexes or a seed row in PostUp.
        /// </summary>
        internal override void PreUp(IDatabase db)
        {
            
        }

        internal override void PostUp(IDatabase db)
        {
            
        }
    }
}
