/*
 * Queues URL list files for counting on a background loop and keeps finished results until a
 * caller collects them by id. AddUrlList checks the path, resolves it inside the data directory,
 * derives an id from it and pushes the item into a one-slot queue. ExecuteAsync drives
 * ProcessLists, which takes items one at a time, counts their URLs or records an error, and
 * appends them to a static completed list. CheckProgressAsync looks the id up in that list under
 * the same semaphore the consumer uses, and removes a finished entry when it returns it.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Collections.Concurrent;
using Dalrotix.Core;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor.UrlList;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.UrlLists;

public class UrlListExtractorBackgroundService : BackgroundService
{
	private readonly ILogger _logger;
	private readonly IDataDirectories _dataDirectories;
	private BlockingCollection<UrlSourceFile> _urlLists;
	private readonly SemaphoreSlim _completedLock = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Static, so results added by any instance can be read and removed by every instance's
	/// CheckProgressAsync, while _completedLock belongs to each instance.
	/// </summary>
	private static List<UrlSourceFile> _completed;

	public UrlListExtractorBackgroundService(ILogger logger, IDataDirectories dataDirectories)
	{
		_logger = logger?.ForContext(GetType()) ?? throw new ArgumentNullException(nameof(logger));
		_dataDirectories = dataDirectories ?? throw new ArgumentNullException("dataDirectories");
		// Each instance has its own queue, which its Dispose disposes; only the first constructed
		// instance creates the shared completed list, and later instances reuse it.
		if (_urlLists == null)
		{
			// With capacity one, Add in AddUrlList blocks its caller while an earlier item is
			// still waiting to be taken.
			_urlLists = new BlockingCollection<UrlSourceFile>(1);
		}

		if (_completed == null)
		{
			_completed = new List<UrlSourceFile>();
		}
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Non-blocking yield - allow host to start this service without thread starvation
		await Task.Yield();

		_logger.Information("UrlListExtractorBackgroundService started");
		try
		{
			while (!stoppingToken.IsCancellationRequested)
			{
				ProcessLists(stoppingToken);
				// Wait for cancellation without consuming CPU
				try
				{
					// ProcessLists only returns after consumption has ended, through disposal or a
					// caught error. This delay then parks the loop until shutdown, and the while
					// check ends it once the token is cancelled.
					await Task.Delay(Timeout.Infinite, stoppingToken);
				}
				catch (TaskCanceledException)
				{
					// Normal shutdown
				}
			}
		}
		catch (OperationCanceledException oce)
		{
			// Cancellation that ProcessLists rethrows while it waits on the queue or the lock
			// arrives here.
			_logger.Information(oce, "URL List Extractor Background Service is stopping due to cancellation");
		}
		catch (ObjectDisposedException)
		{
			// Resources already disposed, just exit gracefully
			return;
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "URL List Extractor Background Service encountered an error");
		}

		_logger.Information("URL List Extractor Background Service stopped");
	}

	public long AddUrlList(string startUrl, string filePath)
	{
		_ = startUrl ?? throw new ArgumentNullException(nameof(startUrl));
		if (string.IsNullOrWhiteSpace(startUrl))
		{
			throw new ArgumentException("Start URL cannot be empty or whitespace", nameof(startUrl));
		}

		_ = filePath ?? throw new ArgumentNullException(nameof(filePath));
		if (string.IsNullOrWhiteSpace(filePath))
		{
			throw new ArgumentException("File path cannot be empty or whitespace", nameof(filePath));
		}

		if (!PathSecurity.TryResolveWithinRoot(filePath, _dataDirectories.DataDirectory, out var safe))
		{
			_logger.Warning("Rejected file path outside data directory: {FilePath}", filePath);
			throw new ArgumentException("File path is outside the allowed data directory", nameof(filePath));
		}

		// The resolved form, not the caller's string, is what gets queued and hashed.
		filePath = safe;

		_logger.Information("Adding URL list for processing with start URL {StartUrl} and file path {FilePath}", startUrl, filePath);
		// The id is the int hash of the resolved path, widened to long, so two queued copies of
		// one path share an id. String hashes in .NET Core differ between process runs, so an id
		// only means something within the running process.
		UrlSourceFile urlList = new UrlSourceFile
		{
			StartUrl = startUrl,
			FilePath = filePath,
			Id = filePath.GetHashCode()
		};

		// Blocks while the single slot is full.
		_urlLists?.Add(urlList);
		return urlList.Id;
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

			// With duplicate ids the earliest added entry is matched first, and each later call
			// reaches the next one.
			UrlSourceFile urlList = _completed.FirstOrDefault((UrlSourceFile u) => u.Id == id);
			if (urlList == null)
			{
				_logger.Debug("URL list not yet completed {UrlListId}", id);
				return new UrlSourceFile();
			}

			if (urlList.Urls == -1)
			{
				_logger.Warning("URL list is still processing {UrlListId}", id);
				// Not found and still processing both return an empty UrlSourceFile, so the return
				// value alone does not tell them apart.
				return new UrlSourceFile();
			}

			_logger.Information("Found completed URL list {UrlListId} with {UrlCount} URLs", id, urlList.Urls);
			// Removal makes the result one-shot. For example, once 12 URLs are counted for id 42,
			// the first call returns that entry with Urls 12 and the next call returns a new empty
			// object.
			_completed.Remove(urlList);
			return urlList;
		}
		finally
		{
			_completedLock.Release();
		}
	}

	public override void Dispose()
	{
		_urlLists?.Dispose();
		_completedLock.Dispose();
		// base.Dispose cancels the stopping token that ExecuteAsync waits on. If the disposed
		// queue or lock raises ObjectDisposedException inside the loop, it is treated there as a
		// quiet exit.
		base.Dispose();
	}

	private void ProcessLists(CancellationToken cancellationToken)
	{
		try
		{
			if (_urlLists == null)
			{
				_logger.Warning("URL lists collection is null during processing");
				return;
			}

			// Blocks until an item arrives and throws OperationCanceledException when the token is
			// cancelled.
			foreach (UrlSourceFile urlList in _urlLists.GetConsumingEnumerable(cancellationToken))
			{
				_logger.Information("Processing URL list: {FilePath}", urlList.FilePath);
				try
				{
					urlList.FileName = Path.GetFileName(urlList.FilePath);
					if (File.Exists(urlList.FilePath))
					{
						// Count receives a one-element list holding only this file.
						urlList.Urls = UrlExtractor.Count(new List<string> { urlList.FilePath }, cancellationToken);
						_logger.Information("Extracted {UrlCount} URLs from {FilePath}", urlList.Urls, urlList.FilePath);
					}
					else
					{
						_logger.Warning("File not found: {FilePath}", urlList.FilePath);
						urlList.Urls = 0;
						urlList.Error = "File not found";
					}
				}
				catch (IOException ex)
				{
					_logger.Warning(ex, "IO error while reading file {FilePath}", urlList.FilePath);
					urlList.Urls = 0;
					urlList.Error = "Error reading file";
				}
				catch (OperationCanceledException ex2)
				{
					// The exception is rethrown before the add below, so a cancelled item never
					// reaches the completed list and CheckProgressAsync never finds it.
					ex2.Data["FilePath"] = urlList.FilePath;
					urlList.Urls = 0;
					urlList.Error = "Operation canceled";
					throw;
				}
				catch (ObjectDisposedException)
				{
					// Resources disposed, exit processing gracefully
					return;
				}
				catch (Exception ex3)
				{
					_logger.Error(ex3, "Error processing URL list {FilePath}", urlList.FilePath);
					urlList.Error = ex3.Message;
					urlList.Urls = 0;
				}

				// Waiting honours the token, so a shutdown while another caller holds the lock
				// drops this finished item.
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
			throw;
		}
		catch (ObjectDisposedException)
		{
			// Resources disposed during shutdown, exit gracefully
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "URL List Extractor Service crashed during list processing");
		}
	}
}
