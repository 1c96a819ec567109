/*
 * Pairs the published and draft settings records, either of which may be null, with a HasDraft
 * flag.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public sealed class GetArchivingSettingsResponse
{
    public ArchiveSettingsDto? Published { get; set; }

    public ArchiveSettingsDto? Draft { get; set; }

    public bool HasDraft { get; set; }
}
