using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Seq.Api;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.SignalR.Hubs;

public class LogHub : Hub
{
    private readonly SeqConnection _connection;
    private readonly DalrotixConfig _dalrotixConfig;

    public LogHub(DalrotixConfig dalrotixConfig)
    {
        _dalrotixConfig = dalrotixConfig;
        _connection = new SeqConnection("https://logging.example", "SEQ_API_KEY");
    }

    /// <summary>
    /// Static, so every hub instance and connection shares one set of sent ids.
    /// </summary>
    private static ConcurrentDictionary<string, byte> _logsEventsIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    public async IAsyncEnumerable<Log> Fetch(int hours, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Each Fetch replaces the shared set, so events already sent to another open stream can be
        // sent again.
        _logsEventsIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        
        using var cts = new CancellationTokenSource();
        // Separate one-hour limit: the stream ends with a cancellation exception after an hour
        // even if the client stays connected.
        cts.CancelAfter(TimeSpan.FromHours(1));

        // Single quotes are doubled so config values cannot end the quoted filter literal; a null
        // value becomes empty.
        var filterText = $"MachineId = '{EscapeFilterValue(_dalrotixConfig.MachineId)}' and ApplicationType = '{EscapeFilterValue(_dalrotixConfig.ApplicationType)}'";
        var startFrom = DateTime.Now.Subtract(TimeSpan.FromHours(hours));

        while (!cancellationToken.IsCancellationRequested)
        {
            // Checked once per poll, so the one-hour limit takes effect at most about a second
            // late.
            cts.Token.ThrowIfCancellationRequested();
                
            var events = await _connection.Events.ListAsync(filter: filterText, count: 5000, render: true, fromDateUtc: startFrom, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Reversed so events are yielded oldest first and startFrom ends on the newest
            // timestamp.
            events.Reverse();
            foreach (var e in events)
            {
                // Skips ids already yielded, since the next poll starts at the last timestamp and
                // returns that event again.
                if (_logsEventsIds.TryAdd(e.Id, 0) is false)
                {
                    continue;
                }
                    
                startFrom = DateTime.Parse(e.Timestamp, CultureInfo.InvariantCulture);
                yield return new Log()
                {
                    TimeStamp = DateTime.Parse(e.Timestamp, CultureInfo.InvariantCulture).ToString("G", CultureInfo.InvariantCulture),
                    RenderedMessage = e.RenderedMessage,
                    Id = e.Id,
                    Level = e.Level,
                    EventType = e.EventType,
                    Exception = e.Exception
                };
            }
                
            // One-second poll interval; cancellation during the wait throws instead of returning
            // quietly.
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string EscapeFilterValue(object value) => value?.ToString()?.Replace("'", "''");
}
