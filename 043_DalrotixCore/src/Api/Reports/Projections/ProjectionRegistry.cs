using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Holds the registered <see cref="IDatasetProjection"/> implementations and resolves a typed
/// projection block to a <see cref="ReportDataset"/>. Lookup is keyed on
/// <see cref="ProjectionBlock.Type"/>, which must match the projection's <see cref="IDatasetProjection.Type"/>.
/// </summary>
public sealed class ProjectionRegistry
{
    private readonly Dictionary<string, IDatasetProjection> _byType;

    /// <summary>
    /// Initializes a new registry indexed by each projection's <see cref="IDatasetProjection.Type"/>
    /// using a case-sensitive ordinal comparer.
    /// </summary>
    /// <param name="projections">Projections to register. Duplicate types throw <see cref="ArgumentException"/>.</param>
    public ProjectionRegistry(IEnumerable<IDatasetProjection> projections)
    {
        // ToDictionary throws ArgumentException on two projections sharing a Type, so duplicate
        // registrations fail at construction instead of one silently replacing the other.
        _byType = projections.ToDictionary(p => p.Type, StringComparer.Ordinal);
    }

    /// <summary>
    /// Gets the projection type discriminators currently registered. Useful for diagnostics
    /// and error messages.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredTypes => _byType.Keys;

    /// <summary>
    /// Looks up the projection registered for <paramref name="manifest"/>'s projection type and
    /// projects the supplied raw data into a <see cref="ReportDataset"/>.
    /// </summary>
    /// <param name="manifest">Per-dataset manifest entry; the projection type is read from <c>manifest.Projection.Type</c>.</param>
    /// <param name="sourceData">Raw, pre-projection data produced by the named detail source.</param>
    /// <returns>The projected, renderer-friendly dataset.</returns>
    /// <exception cref="InvalidOperationException">No projection is registered for the dataset's projection type.</exception>
    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var type = manifest.Projection.Type;
        // The lookup is ordinal and case-sensitive, so "TableRows" does not resolve to
        // "tableRows".
        if (!_byType.TryGetValue(type, out var projection))
        {
            throw new InvalidOperationException(
                $"Unknown projection type '{type}' on dataset '{manifest.Name}'.");
        }

        // The rendering fields are overwritten after the projection runs, so any values the
        // projection set for SuggestedRenderings, RenderingInstructions or ProjectionType are
        // discarded.
        var projected = projection.Project(manifest, sourceData);
        // Resolve reads the static map by the same type key; a projection registered here but
        // missing from that map still gets the Table-only fallback.
        var (renderings, instructions) = ReportDatasetRenderingMap.Resolve(type);
        return projected with
        {
            SuggestedRenderings = renderings,
            RenderingInstructions = instructions,
            ProjectionType = type,
        };
    }

    /// <summary>
    /// Tests whether a projection is registered for the supplied type discriminator.
    /// </summary>
    /// <param name="type">Projection type discriminator, e.g. "tableRows" or "nameCount".</param>
    /// <returns><c>true</c> if a projection is registered for <paramref name="type"/>; otherwise <c>false</c>.</returns>
    public bool IsRegistered(string type) => _byType.ContainsKey(type);
}
