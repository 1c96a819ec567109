/*
 * Flags UrlResource rows whose protocol-independent hash belongs to successfully crawled URLs
 * under both http and https, setting UrlHasMixedProtocols to 1, or to 0 otherwise. Execute tunes
 * the SQLite connection and counts successful rows on the scheme opposite the configured URL, for
 * progress reporting. Then, in one transaction, it gathers the mixed hashes into a temp table and
 * rewrites the flag from it.
 */
using System.Threading;
using Dapper;
using Dalrotix.Common.Uris;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands;

public sealed class UpdateUrlsWithMixedProtocolsCommand : ProcessDatabaseCommand
{
    readonly IWebsiteAuditorConfiguration _configuration;

    public UpdateUrlsWithMixedProtocolsCommand(IWebsiteAuditorConfiguration configuration, Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken) => _configuration = configuration;

    public override void Execute(IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");          // 256 MB
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
            return;
        });

        var uri = UriHelper.TryCreate(_configuration.Url);
        // An https configured URL makes http the opposite. Any other scheme, or a URL that does
        // not parse, gives https.
        var opposite = uri?.Scheme?.Equals("https", StringComparison.OrdinalIgnoreCase) == true ? "http" : "https";

        var resolvingUrls = 0;
        Query(databaseSession, (conn, _) =>
        {
            resolvingUrls = conn.ExecuteScalar<int>(@"
                    SELECT COUNT(1)
                    FROM UrlResource
                    WHERE CrawlStatus = @Success
                      AND UrlHashWithoutProcotol IS NOT NULL
                      AND UrlHashWithoutProcotol <> 0
                      AND lower(Protocol) = @Opposite;", new
            {
                Success = 1,
                Opposite = opposite.ToLowerInvariant()
            });
            return;
        });

        // This count only sizes the progress messages; Math.Max keeps the total at least 1 when it
        // is zero.
        SendMessage("Analysing HTTP/HTTPS mixed-protocol URLs", 0, Math.Max(resolvingUrls, 1));

        Query(databaseSession, (conn, tx) =>
        {
            // Dropped first so that a temp table left on this connection by an earlier run cannot
            // make CREATE fail.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_mixed;", transaction: tx);

            // Find hashes with both protocols
            conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_mixed AS
                    SELECT UrlHashWithoutProcotol AS K
                    FROM UrlResource
                    WHERE CrawlStatus = @Success
                      AND UrlHashWithoutProcotol IS NOT NULL
                      AND UrlHashWithoutProcotol <> 0
                    GROUP BY UrlHashWithoutProcotol
                    HAVING SUM(CASE WHEN lower(Protocol) = 'http'  THEN 1 ELSE 0 END) > 0
                       AND SUM(CASE WHEN lower(Protocol) = 'https' THEN 1 ELSE 0 END) > 0;", new
                { Success = 1 }, tx);

            // Every row with a non-zero hash is rewritten, whatever its crawl status, so earlier
            // flags are reset to 0. For example, a hash with successful http and https rows sets
            // both rows to 1, while a hash seen only over https stays 0.
            conn.Execute(@"
                    UPDATE UrlResource
                    SET UrlHasMixedProtocols =
                        CASE WHEN UrlHashWithoutProcotol IN (SELECT K FROM temp.tmp_mixed) THEN 1 ELSE 0 END
                    WHERE UrlHashWithoutProcotol IS NOT NULL
                      AND UrlHashWithoutProcotol <> 0;", transaction: tx);

            // The commit applies the drop, create and update together.
            tx.Commit();
            
        });

        SendMessage("Completed analysing HTTP/HTTPS mixed-protocol URLs", resolvingUrls, Math.Max(resolvingUrls, 1));
    }
}
