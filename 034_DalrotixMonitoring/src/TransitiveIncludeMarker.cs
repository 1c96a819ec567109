/*
 * Brings in ASP.NET Core, Serilog, OpenTelemetry, configuration and concurrent-collection
 * namespaces, and declares a class holding one static flag.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Events;
using OpenTelemetry;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Instrumentation.Process;
using OpenTelemetry.Instrumentation.Runtime;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;

internal class TransitiveIncludeMarker
{
    /// <summary>
    /// As an uninitialized static bool this starts false, and one value is shared process-wide.
    /// </summary>
    internal static bool Enabled;
}
