/*
 * Immutable value record holding a WaitUntil string, a load timeout in seconds and four boolean
 * flags.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

public sealed record ChromeSettingsResponse(
    string WaitUntil,
    int LoadTimeoutSeconds,
    bool Performance,
    bool Accessibility,
    bool ResponseVsRender,
    bool Amp);
