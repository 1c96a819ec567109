/*
 * Loads the Wappalyzer rows stored for one URL hash and turns each into a UrlApplication with
 * name, website, icon and first category from the static Wappalyzer data. Per-row failures are
 * logged through a RepeatedEventLog that is flushed once the loop ends.
 */
using System.Collections.Frozen;
using System.Data;
using Dapper;
using Dalrotix.Common.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Wappalyzer.Queries;

public sealed class FetchUrlApplicationsQuery : IDatabaseQuery<IEnumerable<FetchUrlApplicationsQuery.UrlApplication>>
{
	public sealed record UrlApplication
	{
		public string Name { get; set; }
		public string Icon { get; set; }
		public string Website { get; set; }
		public long ApplicationNameHash { get; set; }
		public string Category { get; set; }

		public int CategoryId { get; set; }
	}

	/// <summary>
	/// Serves both as the log message template and as the key passed to ShouldLog.
	/// </summary>
	internal const string BuildFailedTemplate = "Error occurred building Wappalyzer applications for {UrlHash}";

	private readonly long _urlHash;
	private readonly Serilog.ILogger _logger;

	public FetchUrlApplicationsQuery(long urlHash, Serilog.ILogger logger)
	{
		_urlHash = urlHash;
		_logger = logger.ForContext(GetType());
	}

	public IEnumerable<UrlApplication> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var apps = WappalyzerClient.Apps;
		var catg = WappalyzerClient.Categories;
		var applications = connection.Query<UrlWappalyzerApplication>(
			"SELECT * FROM UrlWappalyzerApplication WHERE UrlHash = @UrlHash",
			new { UrlHash = _urlHash }
		);

		var repeatedEvents = new RepeatedEventLog();
		var urlApplications = new List<UrlApplication>();

		try
		{
			AddApplications(applications, apps, catg, urlApplications, repeatedEvents);
		}
		finally
		{
			// In finally so the suppressed counts are written even when AddApplications throws.
			repeatedEvents.LogSuppressedCounts();
		}

		return urlApplications;
	}

	internal void AddApplications(
		IEnumerable<UrlWappalyzerApplication> applications,
		IReadOnlyDictionary<long, WappalyzerApplication> apps,
		IReadOnlyDictionary<int, WappalyzerCategory> cats,
		List<UrlApplication> urlApplications,
		RepeatedEventLog repeatedEvents
	)
	{
		foreach (var application in applications)
		{
			try
			{
				// The entry is added before the lookup, so a hash missing from apps still leaves
				// an empty UrlApplication in the result.
				var urlApplication = new UrlApplication();
				urlApplications.Add(urlApplication);

				// A missing key yields the default pair, whose Value is null.
				var app = apps.FirstOrDefault(a => a.Key == application.ApplicationNameHash).Value;
				if (app == null)
				{
					continue;
				}

				urlApplication.ApplicationNameHash = application.ApplicationNameHash;
				urlApplication.Name = app.Name;
				urlApplication.Website = app.Website;
				urlApplication.Icon = !string.IsNullOrEmpty(app.Icon) ? app.Icon : "default.svg";
				// An empty CategoryIds array or an unknown category throws here; the catch keeps
				// the partly filled entry in the list.
				urlApplication.CategoryId = app.CategoryIds[0];
				urlApplication.Category =
					cats.FirstOrDefault(c => c.Key == urlApplication.CategoryId).Value.Name;
			}
			catch (Exception ex)
			{
				if (repeatedEvents.ShouldLog(_logger, BuildFailedTemplate, ex))
				{
					_logger.Error(ex, BuildFailedTemplate, _urlHash);
				}
			}
		}
	}
}
