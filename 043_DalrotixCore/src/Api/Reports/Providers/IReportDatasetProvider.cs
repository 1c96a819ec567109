using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// A data-producing family of catalogue builders. Each manifest dataset declares the
/// <see cref="Name"/> of the provider that produces its rows and the
/// <see cref="SupportedMethods"/> that resolve to this family; the application composes
/// a path conforming to <c>{prefix}.{method}</c>. The manifest-backed builder enforces the
/// prefix boundary before invoking a provider, so a provider receives only names it owns.
/// Providers carry no writer knowledge — the manifest-backed builder producing a dataset hands
/// that dataset a replayable <see cref="Projections.IRowSource"/> to serialise, so each
/// provider stays unaware of how the dataset is written.
/// </summary>
public interface IReportDatasetProvider
{
	/// <summary>
	/// Namespace identifier carried in the manifest <c>data_method</c>. Must equal the prefix
	/// component shared by every supported path passed to <see cref="Invoke"/>.
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Last path component supported by <see cref="Invoke"/> for this namespace. Sourced from
	/// the owning source enum so the set stays in sync with the SQL builders it dispatches to.
	/// </summary>
	IReadOnlyCollection<string> SupportedMethods { get; }

	/// <summary>
	/// Fetches rows for the supplied dataset. The return value is projected by the downstream
	/// <see cref="Projections.IDatasetProjection"/> selected on the manifest
	/// dataset's <c>Page.Type</c>, which expects <see cref="IReadOnlyList{T}"/> with item type
	/// <c>TRow</c>. The manifest-backed builder filters unsupported paths before projection.
	/// </summary>
	object Invoke(string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object?>? args, CancellationToken ct);
}
