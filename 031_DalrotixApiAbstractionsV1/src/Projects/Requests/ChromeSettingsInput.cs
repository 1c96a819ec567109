namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

/// <summary>
/// Chrome health-check settings for a project update.
/// </summary>
public sealed record ChromeSettingsInput(
    string? WaitUntil,
    int? LoadTimeoutSeconds,
    bool? Performance,
    bool? Accessibility,
    bool? ResponseVsRender,
    bool? Amp);
