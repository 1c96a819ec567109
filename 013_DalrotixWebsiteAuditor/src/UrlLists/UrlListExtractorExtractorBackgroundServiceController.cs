/*
 * Wraps a UrlListExtractorBackgroundService, which is fetched from StaticServiceProvider when the
 * controller is built, and passes calls to add a URL list and check its progress through to it.
 * Each call checks its arguments, logs, and then calls the service. Any exception is logged and
 * rethrown with its original stack. Disposing the controller disposes the service it holds, at
 * most once.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core;
using Dalrotix.WebsiteAuditor.Abstractions.UrlLists;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.UrlLists;

public class UrlListExtractorExtractorBackgroundServiceController : IUrlListExtractorBackgroundServiceController
{
    /// <summary>
    /// The log context is set to this class, so its entries can be filtered by source.
    /// </summary>
    private readonly ILogger _logger = Log.ForContext<UrlListExtractorExtractorBackgroundServiceController>();
    /// <summary>
    /// Resolved by each controller from the provider current at its construction.
    /// </summary>
    private UrlListExtractorBackgroundService _urlListExtractorBackgroundService;
    private bool _disposed;

    public UrlListExtractorExtractorBackgroundServiceController()
    {
        try
        {
            // A new instance always has this field null here, so the lookup runs once per
            // construction.
            if (_urlListExtractorBackgroundService == null)
            {
                // GetRequiredService throws if the type is not registered; that error is logged
                // and rethrown below, so no controller is created.
                _urlListExtractorBackgroundService = StaticServiceProvider.ServiceCollection.GetRequiredService<UrlListExtractorBackgroundService>();
                _logger.Information("[UrlListExtractorExtractorBackgroundServiceController.UrlListExtractorExtractorBackgroundServiceController] Successfully initialized UrlListExtractorBackgroundService");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[UrlListExtractorExtractorBackgroundServiceController.UrlListExtractorExtractorBackgroundServiceController] Failed to initialize UrlListExtractorBackgroundService");
            throw;
        }
    }

    public long AddUrlList(string startUrl, string filePath)
    {
        // Null, empty or whitespace-only values throw an ArgumentException before anything is
        // logged or forwarded.
        ArgumentException.ThrowIfNullOrWhiteSpace(startUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        try
        {
            _logger.Information("[UrlListExtractorExtractorBackgroundServiceController.AddUrlList] Adding URL list with start URL: {StartUrl} and file path: {FilePath}", startUrl, filePath);

            // When no service is held, this returns 0 rather than throwing, unlike
            // CheckProgressAsync.
            if (_urlListExtractorBackgroundService == null)
            {
                _logger.Error("[UrlListExtractorExtractorBackgroundServiceController.AddUrlList] UrlListExtractorBackgroundService is not initialized");
                return 0;
            }

            var result = _urlListExtractorBackgroundService.AddUrlList(startUrl, filePath);

            _logger.Information("[UrlListExtractorExtractorBackgroundServiceController.AddUrlList] URL list added successfully with ID: {Id}", result);

            return result;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[UrlListExtractorExtractorBackgroundServiceController.AddUrlList] Failed to add URL list with start URL: {StartUrl}", startUrl);
            throw;
        }
    }

    public async Task<UrlSourceFile> CheckProgressAsync(long id)
    {
        // Only 0 is rejected; a negative id such as -5 is passed on to the service unchanged.
        if (id == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(id), id, "ID must be greater than 0");
        }

        try
        {
            if (_urlListExtractorBackgroundService == null)
            {
                _logger.Error("[UrlListExtractorExtractorBackgroundServiceController.CheckProgressAsync] UrlListExtractorBackgroundService is not initialized when checking progress for ID: {Id}", id);
                throw new InvalidOperationException("URL list extractor service is not initialized");
            }

            // Faults from the awaited service call reach the catch below and are logged with the
            // id.
            return await _urlListExtractorBackgroundService.CheckProgressAsync(id);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[UrlListExtractorExtractorBackgroundServiceController.CheckProgressAsync] Failed to check progress for URL list with ID: {Id}", id);
            throw;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A call with disposing false does nothing and leaves _disposed false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // The flag is set before the service is disposed, so a repeat call returns early even
            // if that disposal throws.
            _disposed = true;
            
            try
            {
                // Disposes the service this controller resolved; a controller resolved from
                // another provider keeps its own.
                _urlListExtractorBackgroundService?.Dispose();
            }
            catch (Exception ex)
            {
                // Disposal errors are logged and not rethrown, so Dispose itself does not throw
                // from here.
                _logger.Error(ex, "[UrlListExtractorExtractorBackgroundServiceController.Dispose] Error during disposal of UrlListExtractorBackgroundService");
            }
        }
    }
}
