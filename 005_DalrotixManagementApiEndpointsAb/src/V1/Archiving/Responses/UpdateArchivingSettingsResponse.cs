/*
 * Result of updating settings: the record Id and its update time.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public sealed class UpdateArchivingSettingsResponse
{
    public int Id { get; set; }

    public DateTime UpdatedAt { get; set; }
}
