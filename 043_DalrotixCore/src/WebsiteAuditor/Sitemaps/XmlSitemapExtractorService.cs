using Serilog;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class XmlSitemapExtractorService
{
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly BlockingCollection<UrlSourceFile> _xmlSitemaps;
    private readonly List<UrlSourceFile> _completed;

    public XmlSitemapExtractorService(ILogger logger, CancellationTokenSource cancellationTokenSource)
    {
        // Bounded capacity of 1: Add blocks until the consumer has taken the previous sitemap.
        _xmlSitemaps = new BlockingCollection<UrlSourceFile>(1);
        _completed = new List<UrlSourceFile>();
        _logger = logger;
        _cancellationTokenSource = cancellationTokenSource;
    }

    public long AddXmlSitemap(string startUrl, string filePath)
    {
        var request = new UrlSourceFile
        {
            StartUrl = startUrl,
            FilePath = filePath,
            Id = filePath.GetHashCode() // generate an id based on the hashcode as we need to return this before we add to the concurrent queue                
        };

        // Blocks while the queue is full and throws OperationCanceledException once the token is
        // cancelled.
        _xmlSitemaps.Add(request, _cancellationTokenSource.Token);

        return request.Id;
    }

    public long AddXmlSitemapUrl(string url)
    {
        var request = new UrlSourceFile
        {
            StartUrl = url,
            Id = url.GetHashCode() // generate an id based on the hashcode as we need to return this before we add to the concurrent queue                
        };

        _xmlSitemaps.Add(request, _cancellationTokenSource.Token);

        return request.Id;
    }

    public UrlSourceFile CheckProgress(long id)
    {
        // _completed is a plain List filled by the worker task, so access to it is guarded by a
        // lock on the list itself.
        lock (_completed)
        {
            var progress = _completed.FirstOrDefault(u => u.Id == id);
            // Unknown ids and entries with Urls of -1 both return an empty UrlSourceFile rather than
            // null.
            if (progress == null || progress.Urls == -1)
            {
                return new UrlSourceFile();
            }

            // Each result is handed out once; a second check for the same id returns an empty object.
            _completed.Remove(progress);
            return progress;
        }
    }

    public void Start()
    {
        try
        {
            // Exceptions thrown inside the task are not caught here, only failures to schedule it.
            Task.Run(() => ProcessLists(), _cancellationTokenSource.Token);
        }
        catch (Exception e)
        {
            _logger?.Error(e, "UrlListExtractorService Crash");
        }
    }

    public void Stop()
    {
        _xmlSitemaps?.Dispose();
    }

    private void ProcessLists()
    {
        try
        {
            // Blocks waiting for items and ends only when adding completes or the collection is
            // disposed.
            foreach (var urlSourceFile in _xmlSitemaps.GetConsumingEnumerable())
            {
                try
                {
                }
                finally
                {                    
                    // In finally so every dequeued item reaches _completed, even when its
                    // processing throws.
                    lock (_completed)
                    {
                        _completed.Add(urlSourceFile);
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger?.Error(e, "XmlSitemapExtractorService Crash");
        }
        finally
        {
            _xmlSitemaps?.Dispose();
        }
    }
}
