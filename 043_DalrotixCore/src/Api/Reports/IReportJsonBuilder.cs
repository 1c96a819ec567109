using System.Text.Json;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;
using Dalrotix.Json;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Builds, persists, and serves report JSON in the wire envelope consumed by the Tauri desktop
/// shell. Callers ask for a report by name; the builder produces the envelope. Persisted
/// envelopes live at <c>{output}/{auditUuid}/json/{report}.json</c> so the filesystem layout
/// matches the path route segments and the worker bundle:
/// <code>
/// {report}.json
/// </code>
/// where the envelope has shape
/// <code>
/// { "meta": { report, audit_id, domain, start_url, generated_at, schema_version, license, ... },
///   "datasets": { name: { "_type": "...", ...payload } } }
/// </code>
/// per <c>DPLS-2005-desktop.md#2.1</c>.
/// </summary>
public interface IReportJsonBuilder
{
	/// <summary>
	/// Returns the report catalog filtered by the active licence. The routes surface — consumed
	/// by the desktop picker — must not reveal reports the active tier excludes.
	/// </summary>
	IReadOnlyList<ReportInfo> ListReports(WebsiteAuditCrawl crawl, LicenseType license);

	/// <summary>
	/// Reports whether a persisted envelope exists for this audit and report name.
	/// </summary>
	bool Exists(string auditUuid, string report);

	/// <summary>
	/// Follows {output}/{auditUuid}/json/{report}.json, so both arguments become path segments on
	/// disk.
	/// </summary>
	string GetJsonFilePath(string auditUuid, string report);

	/// <summary>
	/// The returned JsonDocument is IDisposable and holds pooled buffers, so the caller must
	/// dispose it.
	/// </summary>
	Task<JsonDocument> BuildAsync(string auditUuid, string report, CancellationToken ct = default);

	/// <summary>
	/// Persists the envelope; BuildAsync alone writes nothing.
	/// </summary>
	Task WriteAsync(string auditUuid, string report, CancellationToken ct = default);

	/// <summary>
	/// The same disposal rule as BuildAsync applies to the returned document.
	/// </summary>
	Task<JsonDocument> GetOrBuildAsync(string auditUuid, string report, CancellationToken ct = default);

	/// <summary>
	/// Returns the same envelope bytes that <see cref="GetOrBuildAsync"/> would deserialise,
	/// without constructing a <see cref="JsonDocument"/>. The HTTP route hands the result
	/// straight to <c>Stream.WriteAsync</c>, skipping one round-trip's worth of allocations
	/// per request.
	/// </summary>
	Task<ReadOnlyMemory<byte>> GetOrBuildBytesAsync(string auditUuid, string report, CancellationToken ct = default);

	/// <summary>
	/// Covers every report for one audit rather than a single report name.
	/// </summary>
	Task GenerateAllAsync(string auditUuid, CancellationToken ct = default);

	Task DeleteAllAsync(string auditUuid, CancellationToken ct = default);
}
