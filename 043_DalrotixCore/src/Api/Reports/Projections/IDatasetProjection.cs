using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects a <see cref="ReportDataset"/> into its wire shape.
/// </summary>
public interface IDatasetProjection
{
	/// <summary>
	/// This is the discriminator the manifest dataset's page type is matched against to pick this
	/// projection.
	/// </summary>
	string Type { get; }

	/// <summary>
	/// sourceData is the untyped provider result, and each projection casts it to the row list it
	/// expects.
	/// </summary>
	ReportDataset Project(ManifestDataset manifest, object sourceData);
}
