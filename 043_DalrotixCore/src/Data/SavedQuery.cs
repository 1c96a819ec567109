namespace Dalrotix.Core.Data;

/// <summary>
/// Represents a saved raw SQL InsightDataSet query for a project.
/// </summary>
public class SavedQuery
{
    /// <summary>
    /// Gets or sets the saved query identifier.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the user-facing query name.
    /// </summary>
    public string QueryName { get; set; }

    /// <summary>
    /// Gets or sets the serialized query data.
    /// </summary>
    public string SerializedData { get; set; }
}
