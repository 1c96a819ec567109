/*
 * Runs a background deletion loop on a one-shot 30-second timer. Each tick deletes every audit and
 * crawl the database flags for deletion, both the rows and the data directories, and then re-arms
 * the timer. An audit is deleted crawl by crawl before the audit itself, while a lone flagged
 * crawl is deleted on its own.
 */
using System;
using System.Threading;
using System.Timers;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor
{
	internal class DeleteWebsiteAuditProcessor : LoggerBase
	{
		private readonly IMainDatabaseSession _databaseSession;
		private readonly CancellationTokenSource _cancellationTokenSource;
		private CancellationToken _cancellationToken;
		private System.Timers.Timer _timer;

		public DeleteWebsiteAuditProcessor(IMainDatabaseSession databaseSession)
		{
			_databaseSession = databaseSession;
			_cancellationTokenSource = new CancellationTokenSource();
			_cancellationToken = _cancellationTokenSource.Token;

			// Enabling the timer here already starts the countdown. Because AutoReset is false,
			// each tick fires once until something re-arms it.
			_timer = new System.Timers.Timer();
			_timer.Interval = TimeSpan.FromSeconds(30).TotalMilliseconds;
			_timer.AutoReset = false;
			_timer.Enabled = true;
			_timer.Elapsed += TimerOnElapsed;
		}

		private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
		{
			try
			{
				// After Dispose the token is cancelled, so this throws and the empty outer catch
				// ends the tick without re-arming the timer.
				ThrowIfCancellationRequested();
				try
				{
					ActionDeletes();
					// Re-arming only after a full pass keeps ticks from overlapping. If the pass
					// throws, the timer stays stopped.
					_timer.Start();
				}
				catch (AggregateException aggregateException)
				{
					foreach (Exception exception in aggregateException.AggregateExceptions())
					{
						Logger.Fatal(exception, "Delete process error");
					}
				}
				catch (Exception exception2)
				{
					Logger.Fatal(exception2, "StartCheckingForJobsToBeStartedOrResumed");
				}
			}
			catch
			{
			}
		}

		public void Start()
		{
			_timer?.Start();
		}

		private void ActionDeletes()
		{
			WebsiteAudit websiteAudit;
			WebsiteAuditCrawl websiteAuditCrawl;
			// Each round deletes at most one flagged audit and one flagged crawl, and it repeats
			// until both queries return null.
			do
			{
				// First fetch tasks
				websiteAudit = _databaseSession.Query(new GetWebsiteAuditToDeleteQuery());
				if(websiteAudit != null)
				{
					// Get all associated audits
					while (true)
					{
						// Crawls are fetched 20 at a time, always from the first page, because the
						// crawls of the previous batch have already been deleted.
						var audits = _databaseSession.Query(new FetchAllWebsiteAuditCrawlsQuery(websiteAudit.Id, 20, 0));
						// For example, 45 crawls give batches of 20, 20 and 5, and the fourth
						// query comes back empty. The audit row is therefore deleted only after
						// all its crawls.
						if (!audits.HasItems())
						{
							break;
						}

						foreach (var audit in audits)
						{
							DeleteWebsiteAuditCrawl(audit);
						}
					}

					// Delete the record and directory
					DeleteWebsiteAudit(websiteAudit);
				}

				websiteAuditCrawl = _databaseSession.Query(new GetWebsiteAuditCrawlToDeleteQuery());
				if(websiteAuditCrawl != null)
				{
					// Deleting a single crawl keeps its parent audit; the delete command refreshes the
					// audit's summary from the crawls that remain.
					DeleteWebsiteAuditCrawl(websiteAuditCrawl);
				}
			} while (websiteAudit != null || websiteAuditCrawl != null);
		}

		private void DeleteWebsiteAuditCrawl(WebsiteAuditCrawl websiteAuditCrawl)
		{
			ProcessDatabaseSession.CloseConnection(websiteAuditCrawl);
			_databaseSession.Execute(new DeleteWebsiteAuditCrawlCommand(websiteAuditCrawl.Id));
			try
			{
				// The pause and the directory removal run after the row is already deleted. Any IO
				// failure is ignored, so the row can be gone while the files remain.
				System.Threading.Thread.Sleep(500);
				if (websiteAuditCrawl.DataDirectoryPath.IsNotNullOrEmpty() && System.IO.Directory.Exists(websiteAuditCrawl.DataDirectoryPath))
				{
					System.IO.Directory.Delete(websiteAuditCrawl.DataDirectoryPath, recursive: true);
				}
			}
			catch
			{
				// yolo
			}
		}

		private void DeleteWebsiteAudit(WebsiteAudit websiteAudit)
		{
			if (websiteAudit == null) { return; }

			_databaseSession.Execute(new DeleteWebsiteAuditCommand(websiteAudit.Id));
			try
			{
				if (websiteAudit.DataDirectoryPath.IsNotNullOrEmpty() && System.IO.Directory.Exists(websiteAudit.DataDirectoryPath))
				{
					System.IO.Directory.Delete(websiteAudit.DataDirectoryPath, recursive: true);
				}
			}
			catch
			{
				// yolo
			}
		}

		private void ThrowIfCancellationRequested()
		{
			if (!_cancellationToken.IsCancellationRequested)
			{
				return;
			}
			// This line is reached only once cancellation has been requested, so it always throws
			// OperationCanceledException.
			_cancellationToken.ThrowIfCancellationRequested();
		}

		public void Stop()
		{
			// Stop is the same as Dispose, so any later tick finds the token cancelled and does no
			// work.
			Dispose();
		}

		public void Dispose()
		{
			try
			{
				// Exceptions from stopping or cancelling are swallowed, so Dispose never throws.
				_timer?.Stop();
				_timer?.Dispose();
				_cancellationTokenSource?.Cancel();
				_cancellationTokenSource?.Dispose();
			}
			catch
			{
				// Yolo
			}
			
		}
	}
}
