/*
 * Mutable record of one archiving settings version, holding identity, created and updated dates,
 * an optional publish date, a nullable Published flag and the settings as a string.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public sealed class ArchiveSettingsDto
{
    public int Id { get; set; }

    public string Uuid { get; set; } = null!;

    public DateTime CreatedDate { get; set; }

    public DateTime UpdatedDate { get; set; }

    public DateTime? PublishedDate { get; set; }

    public bool? Published { get; set; }

    public string? Settings { get; set; }
}
