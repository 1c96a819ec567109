/*
 * Request body carrying a single Serilog LogEventLevel value, settable after construction.
 */
using Serilog;
using Serilog.Events;

namespace Dalrotix.Core.Api.Requests;

public sealed record UpdateLogEventLevelRequest
{
    public LogEventLevel LogEventLevel { get; set; }
}
