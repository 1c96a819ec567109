/*
 * Runs one background worker that takes queued URL-list files, extracts each file's URLs against
 * the start URL's site root, and stores only the count or an error for later collection. Callers
 * call Start once, then AddUrlList, which returns an id, then poll CheckProgress with that id. A
 * result can be collected only once, because CheckProgress removes it. The queue holds one pending
 * item, so AddUrlList blocks while an earlier file is still waiting to be taken. _completed is
 * shared between the worker and pollers and is only touched under a lock on itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor.UrlList
{
    internal class UrlListExtractorService
    {
        private readonly MainDatabaseSession _mainDatabaseSession;
        private readonly ILogger _logger;
        private readonly CancellationToken _cancellationToken;
        private readonly BlockingCollection<UrlSourceFile> _urlLists;
        private readonly List<UrlSourceFile> _completed; 

        public UrlListExtractorService(MainDatabaseSession mainDatabaseSession, ILogger logger, CancellationToken cancellationToken)
        {
            _urlLists = new BlockingCollection<UrlSourceFile>(1);
            _completed = new List<UrlSourceFile>();
            _mainDatabaseSession = mainDatabaseSession;
            _logger = logger;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The id is the path's string hash widened to long, so the same path added twice gives the
        /// same id. Add blocks while another item is pending and throws OperationCanceledException
        /// once the token is cancelled.
        /// </summary>
        public long AddUrlList(string startUrl, string filePath)
        {
            UrlSourceFile urlSourceFile = new UrlSourceFile
            {
                StartUrl = startUrl,
                FilePath = filePath,
                Id = filePath.GetHashCode()
            };

            _urlLists.Add(urlSourceFile, _cancellationToken);
            return urlSourceFile.Id;
        }

        /// <summary>
        /// Returns a new empty UrlSourceFile when the id is not yet finished, unknown, or has Urls
        /// of -1. Otherwise it hands back the result and drops it, so a second call for that id
        /// gets the empty object.
        /// </summary>
        public UrlSourceFile CheckProgress(long id)
        {
            lock (_completed)
            {
                var completed = _completed.FirstOrDefault(u => u.Id == id);
                if (completed == null || completed.Urls == -1)
                {
                    return new UrlSourceFile();
                }

                _completed.Remove(completed);
                return completed;
            }
        }

        public void Start()
        {
            try
            {
                // ProcessLists catches its own exceptions, so this catch only sees failures in
                // starting the task.
                Task.Run(() => { ProcessLists(); }, _cancellationToken);
            }
            catch (Exception e)
            {
                _logger?.Error(e, "UrlListExtractorService Crash");
            }
        }

        public void Stop()
        {
            _urlLists?.Dispose();
        }

        private void ProcessLists()
        {
            try
            {
                // Blocks waiting for items. Every item, whether it worked or failed, ends up in
                // _completed.
                foreach (var urlSourceFile in _urlLists.GetConsumingEnumerable())
                {
                    try
                    {
                        urlSourceFile.FileName = Path.GetFileName(urlSourceFile.FilePath);
                        if (File.Exists(urlSourceFile.FilePath))
                        {
                            var uri = UriUtilities.Create(urlSourceFile.StartUrl);
                            var rootUri = UriUtilities.Create(uri.Scheme + "://" +uri.Authority);
                            var uriCache = new UriCache(new UriCacheOptions { RootUri = rootUri, DomainUrl = UriHelper.ToDomainUrl(rootUri), DomainTld = UriHelper.Tld(rootUri), IncludeFragment = true }, _logger);
                            UrlExtractor urlExtractor = new UrlExtractor(rootUri, uriCache, _logger);
                            var urls = urlExtractor.Extract(new List<string>{urlSourceFile.FilePath}, _cancellationToken);
                            urlSourceFile.Urls = urls.Count;
                            urls.Clear();
                        }
                        else
                        {
                            urlSourceFile.Urls = 0;
                            urlSourceFile.Error = "File not found";
                        }
                    }
                    catch (IOException)
                    {
                        urlSourceFile.Urls = 0;
                        urlSourceFile.Error = "Error reading file";
                    }
                    catch (Exception e)
                    {
                        urlSourceFile.Error = e.Message;
                        urlSourceFile.Urls = 0;
                    }

                    lock (_completed)
                    {
                        _completed.Add(urlSourceFile);
                    }
                }
                
            }
            catch (Exception e)
            {
                _logger?.Error(e, "UrlListExtractorService Crash");
            }
            finally
            {
                // Once disposed, later AddUrlList calls throw ObjectDisposedException.
                _urlLists?.Dispose();
            }
        }
    }
}
