namespace Dalrotix.Core.Chrome;

/// <summary>
/// Options for controlling Chrome profiling features during crawl.
/// </summary>
public sealed class ChromeProfilingOptions
{
    /// <summary>
    /// Gets or sets the path to write the Chrome trace file.
    /// If null or empty, tracing is disabled.
    /// </summary>
    public string TracePath { get; init; }

    /// <summary>
    /// Gets or sets the path to write the V8 CPU profile file.
    /// If null or empty, CPU profiling is disabled.
    /// </summary>
    public string CpuProfilePath { get; init; }

    /// <summary>
    /// Gets whether DevTools tracing is enabled.
    /// </summary>
    public bool IsTracingEnabled => !string.IsNullOrEmpty(TracePath);

    /// <summary>
    /// Gets whether V8 CPU profiling is enabled.
    /// </summary>
    public bool IsCpuProfilingEnabled => !string.IsNullOrEmpty(CpuProfilePath);

    /// <summary>
    /// Gets whether any profiling is enabled.
    /// </summary>
    public bool IsAnyEnabled => IsTracingEnabled || IsCpuProfilingEnabled;
}
