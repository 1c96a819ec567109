namespace Dalrotix.Core.Data;

/// <summary>
/// Represents a saved raw SQL query for an HTML export template.
/// </summary>
public class SavedHtmlTemplateQuery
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

    /// <summary>
    /// Gets or sets the HTML export template number.
    /// </summary>
    public int TemplateNumber { get; set; }
}
