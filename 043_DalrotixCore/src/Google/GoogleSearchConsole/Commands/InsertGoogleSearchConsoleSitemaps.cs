/*
 * Saves a tree of sitemaps, with the per-type content counts of each, under one website audit
 * crawl. Both constructors build the two insert statements once. Execute then walks the list
 * recursively. It inserts each sitemap and reads back its new row id. It stamps that id onto the
 * sitemap's contents and passes it to the child sitemaps as their parent id. Every write shares
 * the caller's connection and transaction, so a failure part-way leaves the rollback decision to
 * the caller.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Commands
{
    public sealed class InsertGoogleSearchConsoleSitemaps : DatabaseCommandBase
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly List<GoogleSearchConsoleSitemap> _googleSearchConsoleSitemaps;
        /// <summary>
        /// The insert statements, built in the constructor and reused for every row. Each returns
        /// the new row id.
        /// </summary>
        private string _googleSearchConsoleSitemapSql;
        private string _googleSearchConsoleSitemapContentsSql;

        public InsertGoogleSearchConsoleSitemaps(WebsiteAuditCrawl websiteAuditCrawl, List<GoogleSearchConsoleSitemap> googleSearchConsoleSitemaps)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _googleSearchConsoleSitemaps = googleSearchConsoleSitemaps;
            CreateSql();
        }

        public InsertGoogleSearchConsoleSitemaps(WebsiteAuditCrawl websiteAuditCrawl, GoogleSearchConsoleSitemap googleSearchConsoleSitemap)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _googleSearchConsoleSitemaps = new List<GoogleSearchConsoleSitemap> { googleSearchConsoleSitemap };
            CreateSql();
        }

        private void CreateSql()
        {
            _googleSearchConsoleSitemapSql = SqliteSqlBuilder.InsertWithRowId<GoogleSearchConsoleSitemap>();
            _googleSearchConsoleSitemapContentsSql = SqliteSqlBuilder.InsertWithRowId<GoogleSearchConsoleSitemapContents>();
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            SaveSitemaps(connection, transaction, _googleSearchConsoleSitemaps);
        }

        /// <summary>
        /// Recursive. sitemapId is the parent sitemap's row id, and it defaults to 0 for the
        /// top-level list. A list without items ends that branch.
        /// </summary>
        private void SaveSitemaps(IDbConnection connection, IDbTransaction transaction, List<GoogleSearchConsoleSitemap> googleSearchConsoleSitemaps, long sitemapId = 0)
        {
            if (!googleSearchConsoleSitemaps.HasItems())
            {
                return;
            }

            for (var i = 0; i < googleSearchConsoleSitemaps.Count; i++)
            {
                var googleSearchConsoleSitemap = googleSearchConsoleSitemaps[i];
                // A sitemap with no contents is skipped entirely, and so are its children, because
                // the recursive call below is never reached for it.
                if (!googleSearchConsoleSitemap.Contents.HasItems())
                {
                    continue;
                }
                googleSearchConsoleSitemap.WebsiteAuditCrawlId = _websiteAuditCrawl.Id;
                googleSearchConsoleSitemap.GoogleSearchConsoleSitemapId = sitemapId;
                // The returned row id is written back onto the object so the contents and children
                // below can reference it. If no row comes back, FirstOrDefault gives 0.
                googleSearchConsoleSitemap.Id = connection.Query<long>(_googleSearchConsoleSitemapSql, googleSearchConsoleSitemap, transaction).FirstOrDefault();
                for (var j = 0; j < googleSearchConsoleSitemap.Contents.Count; j++)
                {
                    var content = googleSearchConsoleSitemap.Contents[j];
                    content.WebsiteAuditCrawlId = _websiteAuditCrawl.Id;
                    content.GoogleSearchConsoleSitemapId = googleSearchConsoleSitemap.Id;
                    connection.Execute(_googleSearchConsoleSitemapContentsSql, content, transaction);
                }

                // Children receive this sitemap's id as their parent id. For example, an index
                // stored as row 12 passes 12 down to each sitemap listed under it.
                SaveSitemaps(connection, transaction, googleSearchConsoleSitemap.Sitemaps, googleSearchConsoleSitemap.Id);
            }
        }
    }
}
