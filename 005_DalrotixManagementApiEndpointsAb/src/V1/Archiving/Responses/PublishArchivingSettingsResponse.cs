/*
 * Result of publishing settings: the record Id and its publish time.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public sealed class PublishArchivingSettingsResponse
{
    public int Id { get; set; }

    public DateTime PublishedAt { get; set; }
}
