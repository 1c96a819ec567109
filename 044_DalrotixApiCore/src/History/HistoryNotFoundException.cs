namespace Dalrotix.Api.Core.History;

/// <summary>Domain-layer exception raised when no history record exists for the supplied identifier.</summary>
/// <param name="id">The identifier that was not found.</param>
public sealed class HistoryNotFoundException(string id)
    : Exception($"History record '{id}' was not found.")
{
    /// <summary>The identifier that was not found.</summary>
    public string Id { get; } = id;
}
