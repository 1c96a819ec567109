/*
 * Counts the URLs in list files on a background thread. AddUrlList validates the input, bounds the
 * path to the data directory, queues a request whose Id is the path's hash, and returns that Id.
 * The ExecuteAsync loop consumes the queue, counts URLs or records an error, and moves each
 * request into a completed list. CheckProgressAsync later finds that entry by Id and removes it.
 * The queue and completed list are static and shared by all instances. A semaphore guards the
 * completed list because the consumer and callers reach it from different threads.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor.UrlList;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.UrlLists;

public class UrlListExtractorBackgroundService : BackgroundService
{
    /// <summary>
    /// Serialises access to _completed between the consumer loop and CheckProgressAsync.
    /// </summary>
    private readonly SemaphoreSlim _completedLock = new(1, 1);
    private readonly ILogger _logger;
    private readonly IDataDirectories _dataDirectories;
    private static BlockingCollection<UrlSourceFile> _urlLists;
    private static List<UrlSourceFile> _completed;

    public UrlListExtractorBackgroundService(ILogger logger,
                                             IDataDirectories dataDirectories)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dataDirectories = dataDirectories ?? throw new ArgumentNullException(nameof(dataDirectories));

        // ??= keeps the collections created by the first instance. A capacity of 1 means
        // AddUrlList blocks its caller while one request still waits unconsumed.
        _urlLists ??= new BlockingCollection<UrlSourceFile>(1);
        _completed ??= [];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yielding lets the host's startup continue, because ProcessLists below blocks its thread
        // synchronously.
        await Task.Yield();

        _logger.Information("[UrlListExtractorBackgroundService.ExecuteAsync] UrlListExtractorBackgroundService started");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // ProcessLists blocks inside GetConsumingEnumerable and only returns on disposal,
                // cancellation or an unexpected error.
                ProcessLists(stoppingToken);

                try
                {
                    // After ProcessLists returns, for instance after a logged crash, this waits
                    // until shutdown instead of restarting consumption, so no further lists are
                    // processed in this run.
                    await Task.Delay(Timeout.Infinite, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    // Normal termination, ExecuteAsync is stopping, break while loop
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation rethrown from ProcessLists ends up here.
            _logger.Information("[UrlListExtractorBackgroundService.ExecuteAsync] URL List Extractor Background Service is stopping due to cancellation");
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[UrlListExtractorBackgroundService.ExecuteAsync] URL List Extractor Background Service encountered an error");
        }
        
        _logger.Information("[UrlListExtractorBackgroundService.ExecuteAsync] URL List Extractor Background Service stopped");
    }

    public long AddUrlList(string startUrl, string filePath)
    {
        ArgumentNullException.ThrowIfNull(startUrl);
        // A null value has already thrown ArgumentNullException, so this catches "" and whitespace
        // such as "  ".
        if (string.IsNullOrWhiteSpace(startUrl))
        {
            throw new ArgumentException("Start URL cannot be empty or whitespace", nameof(startUrl));
        }
        ArgumentNullException.ThrowIfNull(filePath);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be empty or whitespace", nameof(filePath));
        }

        // Bound the file path to the data directory so it cannot be used to read
        // arbitrary files on the host.
        if (!PathSecurity.TryResolveWithinRoot(filePath, _dataDirectories.DataDirectory, out var boundedFilePath))
        {
            _logger.Warning("[UrlListExtractorBackgroundService.AddUrlList] Rejected file path outside data directory: {FilePath}", filePath);
            throw new ArgumentException("File path is outside the allowed data directory", nameof(filePath));
        }
        // From here on, the resolved path replaces the input for logging, hashing and file
        // reading.
        filePath = boundedFilePath;

        _logger.Information("[UrlListExtractorBackgroundService.AddUrlList] Adding URL list for processing with start URL {StartUrl} and file path {FilePath}", startUrl, filePath);
        
        // The Id is the path string's 32-bit hash widened to long, and .NET randomises string
        // hashes per process, so Ids only match within one run. The same path always yields the
        // same Id, and hashes can be negative.
        var urlRequest = new UrlSourceFile { StartUrl = startUrl, FilePath = filePath, Id = filePath.GetHashCode() };

        // Blocks when the single-slot queue is full, and throws ObjectDisposedException once the
        // queue has been disposed.
        _urlLists?.Add(urlRequest);

        return urlRequest.Id;
    }

    public async Task<UrlSourceFile> CheckProgressAsync(long id)
    {
        await _completedLock.WaitAsync();
        
        try
        {
            if (_completed == null)
            {
                return new UrlSourceFile();
            }

            var result = _completed.FirstOrDefault(u => u.Id == id);

            // Both a missing Id and an entry whose Urls is -1 return a fresh UrlSourceFile instead
            // of null.
            if (result == null || result.Urls == -1)
            {
                _logger.Error("[UrlListExtractorBackgroundService.CheckProgressAsync] URL list with ID {Id} not found or still processing", id);
                return new UrlSourceFile();
            }

            _logger.Information("[UrlListExtractorBackgroundService.CheckProgressAsync] Found completed URL list with ID {Id}, URLs: {UrlCount}", id, result.Urls);
            // Each result is handed out once; asking again for the same Id then returns an empty
            // object. With duplicate Ids, only the first match is removed.
            _completed.Remove(result);

            return result;
        }
        finally
        {
            _completedLock.Release();
        }
    }

    public override void Dispose()
    {
        // Disposes the shared static queue, which the ??= in the constructor will not recreate for
        // later instances.
        _urlLists?.Dispose();
        _completedLock.Dispose();
        base.Dispose();
    }

    private void ProcessLists(CancellationToken cancellationToken)
    {
        try
        {
            if (_urlLists == null)
            {
                _logger.Warning("[UrlListExtractorBackgroundService.ProcessLists] URL lists collection is null during processing");
                return;
            }

            // Blocks until an item arrives, and throws OperationCanceledException when the token
            // is cancelled or ObjectDisposedException when the queue is disposed.
            foreach (var urlList in _urlLists.GetConsumingEnumerable(cancellationToken))
            {
                _logger.Information("[UrlListExtractorBackgroundService.ProcessLists] Processing URL list: {FilePath}", urlList.FilePath);
                
                try
                {
                    urlList.FileName = Path.GetFileName(urlList.FilePath);

                    if (File.Exists(urlList.FilePath))
                    {
                        // Counting runs on this single consumer thread, so lists are handled one
                        // at a time in queue order.
                        urlList.Urls = UrlExtractor.Count([urlList.FilePath], cancellationToken);
                        _logger.Information("[UrlListExtractorBackgroundService.ProcessLists] Extracted {Count} URLs from {FilePath}", urlList.Urls, urlList.FilePath);
                    }
                    else
                    {
                        _logger.Warning("[UrlListExtractorBackgroundService.ProcessLists] File not found: {FilePath}", urlList.FilePath);
                        // A missing file still reaches the completed list, with 0 URLs and an
                        // error, so the caller gets a result.
                        urlList.Urls = 0;
                        urlList.Error = "File not found";
                    }
                }
                catch (IOException ioEx)
                {
                    _logger.Error(ioEx, "[UrlListExtractorBackgroundService.ProcessLists] IO error while reading file {FilePath}", urlList.FilePath);
                    urlList.Urls = 0;
                    urlList.Error = "Error reading file";
                }
                catch (OperationCanceledException)
                {
                    _logger.Information("[UrlListExtractorBackgroundService.ProcessLists] URL extraction canceled for {FilePath}", urlList.FilePath);
                    urlList.Urls = 0;
                    urlList.Error = "Operation canceled";
                    // Because this rethrows, the cancelled item never reaches _completed.
                    throw; // Re-throw to allow proper cancellation
                }
                catch (ObjectDisposedException)
                {
                    // Processing object disposed during processing, terminate consuming thread
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UrlListExtractorBackgroundService.ProcessLists] Error processing URL list {FilePath}", urlList.FilePath);
                    urlList.Error = ex.Message;
                    urlList.Urls = 0;
                }

                // Wait can throw OperationCanceledException here, which the outer handler logs and
                // rethrows.
                _completedLock.Wait(cancellationToken);
                try
                {
                    _completed?.Add(urlList);
                }
                finally
                {
                    _completedLock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("[UrlListExtractorBackgroundService.ProcessLists] URL list processing canceled");
            throw; // Re-throw to allow proper cancellation propagation
        }
        catch (ObjectDisposedException)
        {
            // Termination logic from above wont help if consuming thread has just returned to the BlockingCollection call
            // so we also need to catch the disposal exception during the BlockingCollection.GetConsumingEnumerable call
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[UrlListExtractorBackgroundService.ProcessLists] URL List Extractor Service crashed during list processing");
        }
    }
}
