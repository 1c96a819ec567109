/*
 * Validates audit ids and keeps store failures from reaching callers when reading and saving
 * URL-list URLs. FetchUrls returns an empty list for ids of zero or below, when no rows are stored
 * and on any exception, so callers only need to check for emptiness. SaveUrls replaces the stored
 * list: it deletes existing rows, wraps each string in a UrlListUrl and inserts the batch. It
 * reports success as a bool instead of throwing, except for a null URL list.
 */
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public sealed class UrlListUrlsService : IUrlListUrlsService
{
    private readonly ILogger _logger;
    private readonly IUrlListUrlsStore _urlListUrlsStore;

    public UrlListUrlsService(
        ILogger logger,
        IUrlListUrlsStore urlListUrlsStore)
    {
        // Both dependencies are required; the logger is tagged with this class as its source
        // context.
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<UrlListUrlsService>();
        _urlListUrlsStore = urlListUrlsStore ?? throw new ArgumentNullException(nameof(urlListUrlsStore));
    }

    public IReadOnlyList<string> FetchUrls(long auditId)
    {
        // Ids of zero or below are rejected before reaching the store.
        if (auditId <= 0)
        {
            _logger.Warning("Invalid audit ID provided: {WebsiteAuditId}", auditId);
            return [];
        }

        try
        {
            var urls = _urlListUrlsStore.FetchUrls(auditId);

            if (!urls.Any())
            {
                return Array.Empty<string>();
            }

            _logger.Information("Retrieved {UrlCount} URL List URLs for audit {WebsiteAuditId}", urls.Count, auditId);
            return urls;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to retrieve bulk URLs for audit {WebsiteAuditId}", auditId);
            return [];
        }
    }

    /// <summary>
    /// A null urls list throws, a non-positive audit id returns false, and any error while saving
    /// is logged and returns false. audit itself must not be null, since audit.Id is read directly.
    /// </summary>
    public bool SaveUrls(WebsiteAudit audit, IReadOnlyList<string> urls)
    {
        ArgumentNullException.ThrowIfNull(urls);
        
        if (audit.Id <= 0)
        {
            _logger.Warning("Invalid audit ID provided: {WebsiteAuditId}", audit.Id);
            return false;
        }

        try
        {
            return SaveUrlsToDatabase(audit, urls);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save bulk URLs for audit {WebsiteAuditId}", audit.Id);
            return false;
        }
    }

    private bool SaveUrlsToDatabase(WebsiteAudit audit, IReadOnlyList<string> urls)
    {
        try
        {
            // Clear existing URLs
            _urlListUrlsStore.DeleteUrls(audit.Id);

            // Convert to database records
            var urlRecords = new List<UrlListUrl>();
            // The delete has already run as its own store call. Saving an empty list therefore
            // clears any earlier list, because InsertUrls returns without writing. Strings are
            // copied as given, without trimming, normalising or removing duplicates.
            for (var i = 0; i < urls.Count; i++)
            {
                var url = urls[i];

                var urlRecord = new UrlListUrl
                {
                    Url = url
                };

                urlRecords.Add(urlRecord);
            }

            // Save to database
            _urlListUrlsStore.InsertUrls(urlRecords);

            // The logged count is the input count, including any blanks or repeats.
            _logger.Information("Saved {UrlCount} URL List URLs for audit {WebsiteAuditId}", urls.Count, audit.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save URLs to cache for audit {WebsiteAuditId}", audit.Id);
            return false;
        }
    }
}
