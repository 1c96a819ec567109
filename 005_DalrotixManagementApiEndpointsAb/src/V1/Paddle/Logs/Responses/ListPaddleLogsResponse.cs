/*
 * Page of log entries with paging data. HasMore is true while Offset plus the number of returned
 * items is below TotalCount, so offset 50 with 25 items and a total of 80 gives true.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Logs.Responses
{
    public sealed class ListPaddleLogsResponse
    {
        public IReadOnlyList<PaddleLogEntryResponse> Items { get; init; } = Array.Empty<PaddleLogEntryResponse>();
        public int TotalCount { get; init; }
        public int Offset { get; init; }
        public int PageSize { get; init; }
        public bool HasMore => Offset + Items.Count < TotalCount;
    }
}
