/*
 * Log entry record whose fields are all settable strings, including timestamp, level and exception
 * text.
 */
using System;

namespace Dalrotix.Core.SignalR.Hubs;

public sealed record Log
{
    public string TimeStamp { get; set; }
    public string RenderedMessage { get; set; }
    public string Id { get; set; }
    public string Exception { get; set; }
    public string EventType { get; set; }
    public string Level { get; set; }
}
