namespace Dalrotix.Api.Core.Projects.Queries;

// Raw row: only the two columns the settings consumer reads.
public sealed class ProjectSettingsRow
{
    /// <summary>
    /// Uuid is never null after construction, while SerializedSettings may be null when the column
    /// is.
    /// </summary>
    public string Uuid { get; set; } = String.Empty;

    public string SerializedSettings { get; set; }
}
