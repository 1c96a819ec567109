using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Serilog;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.Core.Api.Reports.Projections;
using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Hints;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Assembles the per-report envelope: manifest metadata, audit metadata, score block and
/// datasets produced by the <see cref="ProjectionRegistry"/>.
/// </summary>
public sealed class ReportJsonBuilder(
	ReportManifestRegistry registry,
	ReportJsonFileStore fileStore,
	ProjectionRegistry projections,
	ReportDatasetProviderRegistry providers,
	ISampleUrlsProvider? sampleUrls,
	AvailabilityEvaluator availability,
	DescriptionResolver descriptionResolver,
	IReportCrawlAccessor accessor,
	IReportBuildContextFactory? contextFactory = null,
	ReportBuildContextCache? contextCache = null,
	ILogger<ReportJsonBuilder>? logger = null,
	Serilog.ILogger? serilogLogger = null) : IReportJsonBuilder
{
	public const int SchemaVersion = 1;

	private readonly ReportManifestRegistry _registry = registry;
	private readonly ReportJsonFileStore _fileStore = fileStore;
	private readonly ProjectionRegistry _projections = projections;
	private readonly ReportDatasetProviderRegistry _providers = providers;
	private readonly AvailabilityEvaluator _availability = availability;
	private readonly DescriptionResolver _descriptionResolver = descriptionResolver;
	private readonly IReportCrawlAccessor _accessor = accessor;
	/// <summary>
	/// The compound assignment writes the default factory back into the primary-constructor
	/// parameter, so the cache built on the next line receives the same instance rather than null
	/// when no factory is injected.
	/// </summary>
	private readonly IReportBuildContextFactory _contextFactory = contextFactory
		??= new ReportBuildContextFactory(accessor, sampleUrls, serilogLogger);
	/// <summary>
	/// Only reached with a non-null contextFactory, because the previous line's ??= has already
	/// filled the parameter.
	/// </summary>
	private readonly ReportBuildContextCache _contextCache = contextCache
		?? new ReportBuildContextCache(contextFactory!);
	private readonly ILogger<ReportJsonBuilder>? _logger = logger;

	// De-duplicates concurrent GetOrBuildBytesAsync calls for the same (audit, report) slug. Two
	// simultaneous callers would otherwise each build and serialise the same envelope.
	// Subsequent callers share the in-flight Task and receive the same bytes.
	private readonly ConcurrentDictionary<(string Audit, string Slug), Lazy<Task<ReadOnlyMemory<byte>>>> _inFlightBuilds =
		new(SlugBuildKeyComparer.Instance);

	/// <summary>
	/// Returns every report whose manifest availability passes against the supplied crawl and
	/// license — aligning the returned slug list with what <see cref="BuildAsync"/> would
	/// produce.
	/// </summary>
	public IReadOnlyList<ReportInfo> ListReports(WebsiteAuditCrawl crawl, LicenseType license)
	{
		var settings = crawl.Settings;
		var all = _registry.ListReports();
		if (settings is null)
		{
			return all;
		}

		var filtered = new List<ReportInfo>(all.Count);
		foreach (var info in all)
		{
			var manifest = _registry.Get(info.Report);
			if (_availability.Evaluate(manifest, settings, license).Enabled)
			{
				filtered.Add(info);
			}
		}

		return filtered;
	}

	/// <summary>Returns true when a JSON document already exists for the given audit/report.</summary>
	public bool Exists(string auditUuid, string report)
	{
		ValidateReportSlug(report);
		return _fileStore.Exists(auditUuid, report);
	}

	/// <summary>Returns the canonical on-disk path for a (audit, report) JSON document.</summary>
	public string GetJsonFilePath(string auditUuid, string report)
	{
		ValidateReportSlug(report);
		return _fileStore.GetJsonFilePath(auditUuid, report, SchemaVersion);
	}

	/// <summary>Builds a single report envelope without touching disk.</summary>
	public Task<JsonDocument> BuildAsync(string auditUuid, string report, CancellationToken ct = default)
	{
		ValidateReportSlug(report);

		using var ctx = _contextFactory.Create(auditUuid);
		var envelope = BuildEnvelopePoco(ctx, report, ct);
		var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, DocumentSerializerOptions);
		return Task.FromResult(JsonDocument.Parse(bytes));
	}

	/// <summary>Builds and writes a single report JSON file to disk.</summary>
	public async Task WriteAsync(string auditUuid, string report, CancellationToken ct = default)
	{
		ValidateReportSlug(report);

		using var ctx = _contextFactory.Create(auditUuid);
		await WriteAsync(ctx, report, ct).ConfigureAwait(false);
	}

	private async Task WriteAsync(ReportBuildContext ctx, string report, CancellationToken ct)
	{
		var envelope = BuildEnvelopePoco(ctx, report, ct);

		// Typed serialisation walks the POCO graph directly — no JsonObject tree is materialised.
		// The custom ReportDatasetJsonConverter flattens ReportDataset's Rows/Metadata union inline;
		// every other property follows default POCO rules.
		var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, DocumentSerializerOptions);
		await _fileStore.WriteAtomicAsync(ctx.Crawl.Uuid, report, bytes, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Builds and parses the slug on demand, falling back to disk if the file already exists.
	/// The returned <see cref="JsonDocument"/> is owned by the caller — dispose it to release
	/// any pooled buffers backing its tree.
	/// </summary>
	public async Task<JsonDocument> GetOrBuildAsync(string auditUuid, string report, CancellationToken ct = default)
	{
		var bytes = await GetOrBuildBytesAsync(auditUuid, report, ct).ConfigureAwait(false);
		return JsonDocument.Parse(bytes);
	}

	/// <summary>
	/// Returns the on-disk UTF-8 bytes for a slug, building and persisting them on demand.
	/// Concurrent callers for the same <c>(auditUuid, report)</c> share a single in-flight
	/// build. The returned bytes can be parsed independently per request.
	/// </summary>
	public async Task<ReadOnlyMemory<byte>> GetOrBuildBytesAsync(string auditUuid, string report, CancellationToken ct = default)
	{
		ValidateReportSlug(report);

		// The fast path skips the in-flight map entirely, so a fresh file is read without any
		// shared coordination.
		if (_fileStore.IsFresh(auditUuid, report, SchemaVersion))
		{
			// Bytes already on disk and the schema is current — serve directly without building.
			var existing = await _fileStore.ReadBytesAsync(auditUuid, report, ct).ConfigureAwait(false);
			// A null read, for example when the file disappears between the freshness check and
			// the read, falls through to a build instead of failing.
			if (existing is ReadOnlyMemory<byte> hit)
			{
				return hit;
			}
		}

		var key = (auditUuid, report);
		// GetOrAdd may run the factory more than once under contention, but Lazy defers the build
		// until .Value, so only the Lazy that wins the dictionary slot ever starts
		// BuildAndCacheAsync.
		var lazy = _inFlightBuilds.GetOrAdd(
			key,
			static (k, self) => new Lazy<Task<ReadOnlyMemory<byte>>>(() => self.BuildAndCacheAsync(k.Audit, k.Slug)),
			this);

		// The token only stops this caller waiting; the shared build keeps running for the other
		// waiters and still writes its file.
		return await lazy.Value.WaitAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Inner build worker. Always runs to completion regardless of who's awaiting the
	/// shared task — cancelling a single caller must not poison every other waiter or leave a
	/// partially-written document on disk.
	/// </summary>
	private async Task<ReadOnlyMemory<byte>> BuildAndCacheAsync(string auditUuid, string report)
	{
		try
		{
			// The freshness check is repeated inside the shared task because another build may
			// have written the file between the caller's check and this task starting.
			if (_fileStore.IsFresh(auditUuid, report, SchemaVersion))
			{
				var existing = await _fileStore.ReadBytesAsync(auditUuid, report, CancellationToken.None).ConfigureAwait(false);
				if (existing is ReadOnlyMemory<byte> hit)
				{
					return hit;
				}
			}

			return await BuildSerializeWriteAsync(auditUuid, report).ConfigureAwait(false);
		}
		finally
		{
			// Removing the entry in finally, on success or failure, means the next call re-checks
			// disk or retries rather than reusing a completed or faulted task.
			_inFlightBuilds.TryRemove((auditUuid, report), out _);
		}
	}

	private async Task<ReadOnlyMemory<byte>> BuildSerializeWriteAsync(string auditUuid, string report)
	{
		// Every step uses CancellationToken.None so a cancelled caller cannot abandon a
		// half-written file or fault the task other callers share.
		using var lease = await _contextCache.AcquireAsync(auditUuid, CancellationToken.None).ConfigureAwait(false);
		var envelope = BuildEnvelopePoco(lease.Context, report, CancellationToken.None);
		var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, DocumentSerializerOptions);
		await _fileStore.WriteAtomicAsync(auditUuid, report, bytes, CancellationToken.None).ConfigureAwait(false);
		return bytes;
	}

	/// <summary>Generates every registered report for an audit and removes stale slugs.</summary>
	public async Task GenerateAllAsync(string auditUuid, CancellationToken ct = default)
	{
		var reports = _registry.AllReports();
		var timings = new ConcurrentBag<(string Slug, TimeSpan Elapsed)>();
		var options = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount };
		var sw = Stopwatch.StartNew();

		// All slugs share the same audit context. Build it once instead of once per slug,
		// directly from the factory rather than through the shared cache.
		using var ctx = _contextFactory.Create(auditUuid);

		await Parallel.ForEachAsync(reports, options, async (info, token) =>
		{
			var perReport = Stopwatch.StartNew();
			try
			{
				await WriteAsync(ctx, info.Report, token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (ReportNotAvailableException)
			{
				_logger?.LogDebug("Skipped unavailable report '{Report}' for audit {AuditUuid}", info.Report, auditUuid);
			}
			catch (Exception ex)
			{
				_logger?.LogError(ex, "Failed to write report '{Report}' for audit {AuditUuid}", info.Report, auditUuid);
			}
			finally
			{
				perReport.Stop();
				timings.Add((info.Report, perReport.Elapsed));
				_logger?.LogDebug("Built {Report} in {ElapsedMs} ms", info.Report, perReport.ElapsedMilliseconds);
			}
		}).ConfigureAwait(false);

		// Keep only the slugs the orchestrator just wrote for this audit; everything else is
		// orphan output that the manifest no longer references.
		_fileStore.PruneStale(auditUuid, reports.Select(r => r.Report), SchemaVersion);

		sw.Stop();
		var slowest = timings.OrderByDescending(t => t.Elapsed).FirstOrDefault();
		_logger?.LogInformation(
			"Generated {Count} reports for audit {AuditUuid} in {ElapsedMs} ms (slowest: {Slowest} @ {SlowestMs} ms)",
			reports.Count, auditUuid, sw.ElapsedMilliseconds, slowest.Slug ?? "<none>", (long)slowest.Elapsed.TotalMilliseconds);
	}

	/// <summary>Removes every generated JSON document for the supplied audit.</summary>
	public Task DeleteAllAsync(string auditUuid, CancellationToken ct = default)
	{
		_fileStore.DeleteAll(auditUuid);
		return Task.CompletedTask;
	}

	private ReportJsonDocument BuildEnvelopePoco(ReportBuildContext ctx, string report, CancellationToken ct)
	{
		ValidateReportSlug(report);

		// Availability is checked before anything else is built, so a disabled report throws
		// ReportNotAvailableException without fetching hints or datasets.
		var manifest = _registry.Get(report);
		var current = ctx.Crawl;
		var previous = ctx.PreviousCrawl;
		var hintStats = ctx.HintStatistics;
		var previousHintStats = ctx.PreviousHintStatistics;
		var hasPreviousAudit = ctx.HasPreviousAudit;
		var availability = EvaluateAvailability(ctx, manifest, current.Settings);
		if (!availability.Enabled)
		{
			throw new ReportNotAvailableException(report, availability.Reason);
		}

		var doc = new ReportJsonDocument
		{
			SchemaVersion = SchemaVersion,
			Report = manifest.Report,
			Title = manifest.Title,
			Description = _descriptionResolver.Resolve(manifest),
			Audit = BuildAuditMetadata(current, previous, hintStats, hasPreviousAudit),
			Availability = availability,
			Score = null,
			Scored = !string.IsNullOrEmpty(manifest.Score),
			PreviousScore = null,
			ScoreChange = null,
			HintPriorities = [],
			HintTypes = [],
			Statistics = BuildStatistics(manifest, hintStats, previousHintStats),
			Hints = BuildHints(ctx, manifest, ct),
			Data = BuildData(ctx, manifest, ct),
			RelatedReports = BuildRelatedReports(manifest),
		};

		// The score block is filled in afterwards with a `with` copy, so the placeholder nulls and
		// empty lists in the initializer never reach the output.
		var (score, previousScore, scoreChange, priorities, types) = BuildScoreBlock(manifest, hintStats, previousHintStats);
		return doc with
		{
			Score = score,
			PreviousScore = previousScore,
			ScoreChange = scoreChange,
			HintPriorities = priorities,
			HintTypes = types,
		};
	}

	private static ReportRelatedReports BuildRelatedReports(ReportManifest manifest)
	{
		var source = manifest.RelatedReports;
		return source is null
			? new ReportRelatedReports()
			: new ReportRelatedReports
			{
				Instructions = source.Instructions,
				Reports = source.Reports
					.Select(report => new ReportRelatedReport
					{
						Title = report.Title,
						Report = report.Report,
					})
					.ToList(),
			};
	}

	private void ValidateReportSlug(string report)
	{
		if (string.IsNullOrEmpty(report))
		{
			throw new ArgumentException("Report slug cannot be null or empty.", nameof(report));
		}

		if (!_registry.TryGet(report, out _))
		{
			throw new ArgumentException($"Unknown report slug '{report}'.", nameof(report));
		}
	}

	internal static ReportAuditMetadata BuildAuditMetadata(WebsiteAuditCrawl current, WebsiteAuditCrawl? previous, HintStatistics stats, bool hasPreviousAudit)
	{
		return new ReportAuditMetadata
		{
			WebsiteUrl = current.Url,
			CompletedAt = FormatUtcTimestamp(current.Finished),
			PreviousCompletedAt = FormatUtcTimestamp(previous?.Finished),
			TotalUrlsCrawled = ReadIntFromStats(stats, "totalUrls"),
			AuditUuid = current.Uuid,
			PreviousAuditUuid = previous?.Uuid,
			HasPrevious = hasPreviousAudit,
		};
	}

	private static string? FormatUtcTimestamp(DateTime? value)
	{
		if (value is not DateTime ts)
		{
			return null;
		}

		// SpecifyKind only relabels the value as UTC; the clock time is not converted, so a
		// local-kind value would be written unchanged with a Z-style offset.
		return DateTime.SpecifyKind(ts, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
	}

	private ReportAvailability EvaluateAvailability(ReportBuildContext ctx, ReportManifest manifest, Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings? settings)
	{
		if (settings is null)
		{
			// No settings → assume available.
			return new ReportAvailability { Enabled = true, Reason = null };
		}

		return _availability.Evaluate(manifest, settings, ctx.License);
	}

	private static (int? Score, int? PreviousScore, int? ScoreChange, List<ReportCountSeries> Priorities, List<ReportCountSeries> Types)
		BuildScoreBlock(ReportManifest manifest, HintStatistics? current, HintStatistics? previous)
	{
		if (string.IsNullOrEmpty(manifest.Score))
		{
			// Reports without a score field deliberately suppress the score block; they surface
			// their state through hints and datasets instead.
			return (null, null, null, new List<ReportCountSeries>(), new List<ReportCountSeries>());
		}

		var currentScore = ReadHintScoreResults(current, manifest.Score);
		var previousScore = ReadHintScoreResults(previous, manifest.Score);

		int? score = currentScore?.Score;

		// If there is no current score, the previous score and the change are null. If there is a
		// current score but no previous one, both are reported as 0. For example, a current score
		// of 72 with a previous score of 80 gives a change of -8.
		int? previousScoreValue;
		int? scoreChange;
		if (score is null)
		{
			previousScoreValue = null;
			scoreChange = null;
		}
		else if (previousScore?.Score is int prev)
		{
			previousScoreValue = prev;
			scoreChange = score.Value - prev;
		}
		else
		{
			// A missing previous score is reported as 0 change rather than as the full current
			// score.
			previousScoreValue = 0;
			scoreChange = 0;
		}

		return (score, previousScoreValue, scoreChange, BuildHintPriorities(currentScore, previousScore), BuildHintTypes(currentScore, previousScore));
	}

	// Severity buckets surfaced in the donut, in display order. "No Issue" maps to
	// HintScoreResults.Passes.
	private static readonly string[] HintPriorityOrder = ["Critical", "High", "Medium", "Low", "Insights", "No Issue"];

	// Hint-type buckets surfaced in the type ring.
	private static readonly string[] HintTypeOrder = ["All Hints", "Issues", "Potential Issues", "Opportunities"];

	private static List<ReportCountSeries> BuildHintPriorities(HintScoreResults? current, HintScoreResults? previous)
	{
		if (current is null)
		{
			return [];
		}

		var list = new List<ReportCountSeries>();
		foreach (var name in HintPriorityOrder)
		{
			// Unknown names map to 0, but every entry in HintPriorityOrder is matched, so that arm
			// is never taken for the listed names.
			int count = name switch
			{
				"Critical" => current.Critical,
				"High" => current.High,
				"Medium" => current.Medium,
				"Low" => current.Low,
				"Insights" => current.Insights,
				"No Issue" => current.Passes,
				_ => 0,
			};

			int? previousCount = previous is null
				? null
				: name switch
				{
					"Critical" => previous.Critical,
					"High" => previous.High,
					"Medium" => previous.Medium,
					"Low" => previous.Low,
					"Insights" => previous.Insights,
					"No Issue" => previous.Passes,
					_ => 0,
				};

			// With no previous results, PreviousCount and Change are both 0. For example, a
			// current Critical count of 3 with a previous count of 5 gives a Change of -2.
			list.Add(new ReportCountSeries
			{
				Name = name,
				Count = count,
				PreviousCount = previousCount ?? 0,
				Change = previousCount is null ? 0 : count - previousCount.Value,
			});
		}
		return list;
	}

	private static List<ReportCountSeries> BuildHintTypes(HintScoreResults? current, HintScoreResults? previous)
	{
		if (current is null)
		{
			return [];
		}

		// "All Hints" sums every non-Passes bucket.
		int currentAll = current.Issues + current.PotentialIssues + current.Opportunities
			+ current.Insights + current.Diagnostics;
		int? previousAll = previous is null
			? null
			: previous.Issues + previous.PotentialIssues + previous.Opportunities
				+ previous.Insights + previous.Diagnostics;

		var types = new List<ReportCountSeries>();
		foreach (var name in HintTypeOrder)
		{
			int count = name switch
			{
				"All Hints" => currentAll,
				"Issues" => current.Issues,
				"Potential Issues" => current.PotentialIssues,
				"Opportunities" => current.Opportunities,
				_ => 0,
			};

			int? previousCount = previous is null ? null : name switch
			{
				"All Hints" => previousAll,
				"Issues" => previous.Issues,
				"Potential Issues" => previous.PotentialIssues,
				"Opportunities" => previous.Opportunities,
				_ => 0,
			};

			types.Add(new ReportCountSeries
			{
				Name = name,
				Count = count,
				PreviousCount = previousCount ?? 0,
				Change = previousCount is null ? 0 : count - previousCount.Value,
			});
		}

		return types;
	}

	private static List<ReportStatistic> BuildStatistics(ReportManifest manifest, HintStatistics? current, HintStatistics? previous)
	{
		var stats = new List<ReportStatistic>();

		foreach (var def in manifest.Statistics)
		{
			var currentValue = ReadLongFromStats(current, def.Field);
			var previousValue = ReadLongFromStats(previous, def.Field);

			// The same null and zero rules as the score apply per statistic. For example, a
			// current value of 120 and a previous value of 100 give a change of 20. With no
			// previous value, Previous and Change are 0.
			long? change;
			long? previousOut;
			if (currentValue is null)
			{
				change = null;
				previousOut = null;
			}
			else if (previousValue is not null)
			{
				change = currentValue - previousValue.Value;
				previousOut = previousValue.Value;
			}
			else
			{
				change = 0;
				previousOut = 0;
			}

			stats.Add(new ReportStatistic
			{
				Name = def.Name,
				Current = currentValue,
				Previous = previousOut,
				Change = change,
			});
		}

		return stats;
	}

	private List<ReportHint> BuildHints(ReportBuildContext ctx, ReportManifest manifest, CancellationToken ct)
	{
		if (string.IsNullOrEmpty(manifest.HintSection))
		{
			return [];
		}

		var uuid = ctx.Crawl.Uuid;
		var hasPrevious = ctx.HasPreviousAudit;
		var sampleUrls = ctx.SampleUrls;
		List<Hint> hints;
		try
		{
			// A failure fetching hints is logged and leaves the report with no hints, rather than
			// failing the whole document.
			hints = ctx.Hints.FetchSectionHints(manifest.HintSection);
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "Failed to fetch hints for section {Section}", manifest.HintSection);
			return [];
		}

		var output = new List<ReportHint>(hints.Count);
		foreach (var hint in hints)
		{
			ct.ThrowIfCancellationRequested();

			// Skip hints with no URLs in the current audit.
			if (hint.Urls == 0)
			{
				continue;
			}

			// Without a previous audit, the previous count and change are forced to 0 whatever
			// PreviousUrls holds.
			int previousCount = hasPrevious ? hint.PreviousUrls : 0;
			int change = hasPrevious ? hint.Urls - hint.PreviousUrls : 0;

			// Take(5) caps the sample even if the provider returns more than asked.
			var sample = sampleUrls
				.GetSampleUrls(ctx.Crawl, hint, 5)
				.Take(5)
				.ToList();

			// SampleUrlsTruncated compares the full URL count against the sample size. For
			// example, 12 URLs with 5 samples gives true.
			output.Add(new ReportHint
			{
				Id = hint.Id,
				UrlFilterId = HintCode.ToApi(hint.Id),
				Name = hint.Title is null ? string.Empty : WebUtility.HtmlDecode(hint.Title),
				Description = hint.Description,
				Importance = hint.Importance.ToString(),
				Count = hint.Urls,
				PreviousCount = previousCount,
				Change = change,
				Coverage = hint.Coverage,
				IndexableCount = hint.IndexableUrls,
				NonIndexableCount = hint.NotIndexableUrls,
				KnowledgeBaseUrl = hint.KnowledgeBaseUrl,
				SampleUrls = sample,
				SampleUrlsTruncated = hint.Urls > sample.Count,
			});
		}

		return output;
	}

	private List<ReportDataset> BuildData(ReportBuildContext ctx, ReportManifest manifest, CancellationToken ct)
	{
		var output = new List<ReportDataset>();

		foreach (var def in manifest.Data)
		{
			ct.ThrowIfCancellationRequested();

			var source = ResolveSource(ctx, def, ct);
			var dataset = _projections.Project(def, source);
			output.Add(dataset);
		}

		return output;
	}

	private object? ResolveSource(ReportBuildContext ctx, ManifestDataset def, CancellationToken ct)
	{
		var crawl = ctx.Crawl;

		// The source type match is case-sensitive; any other value makes the whole report build
		// throw.
		return def.Source.Type switch
		{
			"savedQuery" => ResolveSavedQuery(crawl, def.Source.Key),
			"hintStatistics" => ctx.HintStatistics,
			"endpoint" => _providers.Invoke(def.Source.Provider, def.Source.Method, crawl, def.Source.Args, ct),
			_ => throw new InvalidOperationException($"Unknown source type '{def.Source.Type}' on dataset '{def.Name}'."),
		};
	}

	// Base savedQuery keys that have a distinct desktop variant. Manifests store the base
	// `*Query` key; it is rewritten to `*DesktopQuery` when the crawl is not a mobile crawl.
	private static readonly FrozenSet<string> DesktopRewriteBaseKeys = new HashSet<string>(StringComparer.Ordinal)
	{
		"lcpAggregateQuery",
		"fcpAggregateQuery",
		"tbtAggregateQuery",
		"ttiAggregateQuery",
	}.ToFrozenSet(StringComparer.Ordinal);

	private object? ResolveSavedQuery(WebsiteAuditCrawl crawl, string baseKey)
	{
		string resolvedKey = baseKey;
		// The rewrite applies only to listed keys on non-mobile crawls. For example,
		// "lcpAggregateQuery" becomes "lcpAggregateDesktopQuery".
		if (!IsMobileCrawl(crawl)
			&& DesktopRewriteBaseKeys.Contains(baseKey)
			&& baseKey.EndsWith("Query", StringComparison.Ordinal))
		{
			resolvedKey = baseKey[..^"Query".Length] + "DesktopQuery";
		}

		return _accessor.FetchSavedQuery(crawl, resolvedKey);
	}

	// Crawls without an IsMobile setting are treated as desktop crawls.
	private static bool IsMobileCrawl(WebsiteAuditCrawl crawl)
		=> crawl.Settings?.IsMobile ?? false;

	/// <summary>
	/// The property cache is case-insensitive, matching the IgnoreCase lookup, so "TotalUrls" and
	/// "totalUrls" share one entry. A missing property is cached as null too.
	/// </summary>
	private static readonly ConcurrentDictionary<string, PropertyInfo?> HintStatisticsPropertyCache
		= new(StringComparer.OrdinalIgnoreCase);

	private static PropertyInfo? GetHintStatisticsProperty(string fieldName)
	{
		return HintStatisticsPropertyCache.GetOrAdd(fieldName, static name =>
			typeof(HintStatistics).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase));
	}

	private static HintScoreResults? ReadHintScoreResults(HintStatistics? stats, string fieldName)
	{
		if (stats is null)
		{
			return null;
		}

		var prop = GetHintStatisticsProperty(fieldName);
		// A property of a different type yields null through `as`, which is treated the same as a
		// missing score.
		return prop?.GetValue(stats) as HintScoreResults;
	}

	private static long? ReadLongFromStats(HintStatistics? stats, string fieldName)
	{
		if (stats is null)
		{
			return null;
		}

		var property = GetHintStatisticsProperty(fieldName);
		if (property is null)
		{
			return null;
		}

		var value = property.GetValue(stats);
		return ProjectionHelpers.ToLong(value);
	}

	private static int? ReadIntFromStats(HintStatistics? stats, string fieldName)
	{
		var value = ReadLongFromStats(stats, fieldName);
		// Convert.ToInt32 throws OverflowException for values outside the int range.
		return value is null ? null : Convert.ToInt32(value.Value);
	}

	/// <summary>
	/// Audit and slug are compared case-insensitively, so keys differing only in case share one
	/// in-flight build.
	/// </summary>
	private sealed class SlugBuildKeyComparer : IEqualityComparer<(string Audit, string Slug)>
	{
		public static readonly SlugBuildKeyComparer Instance = new();

		public bool Equals((string Audit, string Slug) x, (string Audit, string Slug) y)
			=> string.Equals(x.Audit, y.Audit, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(x.Slug, y.Slug, StringComparison.OrdinalIgnoreCase);

		public int GetHashCode((string Audit, string Slug) obj)
			=> HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Audit),
				StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Slug));
	}

	// Shared serializer options for typed report output. The custom ReportDatasetJsonConverter
	// handles the Rows/Metadata union inline.
	//
	// Nullable columns are serialised as `null` rather than dropped, so clients always see
	// every key.
	private static readonly JsonSerializerOptions DocumentSerializerOptions = new()
	{
		WriteIndented = false,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
		Converters = { new ReportDatasetJsonConverter() },
	};
}
