/*
 * Forwards URL list requests to the extractor service that is resolved from
 * StaticServiceProvider.ServiceCollection when the controller is built. AddUrlList and
 * CheckProgressAsync check their arguments, pass the call through, and attach the start URL or id
 * to the Data of any exception before rethrowing it. Disposing the controller disposes that
 * resolved service.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core;
using Dalrotix.WebsiteAuditor.Abstractions.UrlLists;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.UrlLists;

/// <summary>
/// Thin wrapper that resolves the extractor service from the static provider and forwards
/// calls to it.
/// </summary>
public class UrlListExtractorExtractorBackgroundServiceController : IUrlListExtractorBackgroundServiceController, IDisposable
{
	/// <summary>
	/// Resolved by each controller from the provider current at its construction.
	/// </summary>
	private UrlListExtractorBackgroundService _urlListExtractorBackgroundService;
	private bool _disposed;
	private readonly ILogger _logger = Log.ForContext<UrlListExtractorExtractorBackgroundServiceController>();

	public UrlListExtractorExtractorBackgroundServiceController()
	{
		try
		{
			if (_urlListExtractorBackgroundService == null)
			{
				// The field is always null at this point. GetRequiredService throws when the
				// service is not registered, and the catch below lets that failure leave the
				// constructor unchanged.
				_urlListExtractorBackgroundService = StaticServiceProvider.ServiceCollection.GetRequiredService<UrlListExtractorBackgroundService>();
				_logger.Information("Successfully initialized UrlListExtractorBackgroundService");
			}
		}
		catch (Exception)
		{
			throw;
		}
	}

	public long AddUrlList(string startUrl, string filePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(startUrl, nameof(startUrl));
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));
		try
		{
			_logger.Information("Adding URL list with start URL: {StartUrl} and file path: {FilePath}", startUrl, filePath);
			if (_urlListExtractorBackgroundService == null)
			{
				_logger.Error("UrlListExtractorBackgroundService is not initialized while adding URL list {FilePath}", filePath);
				// Zero stands for "not added", and the caller gets no exception in this case.
				return 0L;
			}

			long num = _urlListExtractorBackgroundService.AddUrlList(startUrl, filePath);
			_logger.Information("URL list added successfully {UrlListId}", num);
			return num;
		}
		catch (Exception ex)
		{
			// The exception is only tagged; throw; rethrows the same object with its original
			// stack.
			ex.Data["StartUrl"] = startUrl;
			throw;
		}
	}

	public async Task<UrlSourceFile> CheckProgressAsync(long id)
	{
		if (id == 0)
		{
			// Only zero is rejected, so negative ids pass through, and hash-based ids from
			// AddUrlList can be negative.
			throw new ArgumentOutOfRangeException(nameof(id), id, "ID must be greater than 0");
		}

		try
		{
			if (_urlListExtractorBackgroundService == null)
			{
				// This is thrown inside the try, so it also carries the UrlListId entry.
				throw new InvalidOperationException("URL list extractor service is not initialized");
			}

			return await _urlListExtractorBackgroundService.CheckProgressAsync(id);
		}
		catch (Exception ex)
		{
			ex.Data["UrlListId"] = id;
			throw;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			if (disposing)
			{
				// The flag is set before the service is disposed, so a second Dispose does
				// nothing, even if the first one failed.
				_disposed = true;
				try
				{
					// Disposes the service this controller resolved; a controller resolved from
					// another provider keeps its own.
					_urlListExtractorBackgroundService?.Dispose();
				}
				catch (Exception exception)
				{
					// Failures are logged and not rethrown, so disposing the controller does not
					// throw even when the service's disposal fails.
					_logger.Warning(exception, "Error during disposal of UrlListExtractorBackgroundService");
				}
			}
		}
	}
}
