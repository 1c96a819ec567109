/*
 * Publishes process and runtime health figures through System.Diagnostics.Metrics instruments on
 * meters named CustomMetrics. ApplicationMetricsService registers observable gauges whose
 * callbacks read the current Process object whenever a listener collects. It keeps the previous
 * CPU sample, so each CPU reading covers the time since the one before. MetricsCollectorService
 * reports GC heap size and thread-pool figures the same way, and its hosted loop polls GC
 * collection counts every five seconds, adding only their growth to three counters.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Hosting;

namespace Dalrotix.Monitoring.OpenTelemetry;

/// <summary>
/// Service that provides application-level metrics like CPU, memory, threads, etc.
/// </summary>
public sealed class ApplicationMetricsService
{
    private readonly ObservableGauge<double> _cpuUsageGauge;
    private readonly ObservableGauge<long> _memoryUsageGauge;
    private readonly ObservableGauge<long> _workingSetGauge;
    private readonly ObservableGauge<long> _virtualMemoryGauge;
    private readonly ObservableGauge<int> _handleCountGauge;
    private readonly ObservableGauge<long> _threadCountGauge;
    /// <summary>
    /// One Process object is shared by every gauge callback. Process caches what it reads, so the
    /// callbacks for handles, threads and CPU call Refresh before reading fresh values.
    /// </summary>
    private readonly Process _currentProcess;
    /// <summary>
    /// Together with _lastTotalProcessorTime this holds the previous CPU sample. The constructor
    /// seeds both, so the first reading spans from construction to the first collection.
    /// </summary>
    private DateTime _lastCpuTime;
    private TimeSpan _lastTotalProcessorTime;

    public ApplicationMetricsService()
    {
        // A new Meter instance is created here. MetricsCollectorService creates its own Meter with
        // the same name and version, so a listener that subscribes by that name receives
        // instruments from both.
        var meter = new Meter("CustomMetrics", "1.0.0");
        _currentProcess = Process.GetCurrentProcess();
        _lastCpuTime = DateTime.UtcNow;
        _lastTotalProcessorTime = _currentProcess.TotalProcessorTime;

        // CPU Usage Gauge (percentage)
        _cpuUsageGauge = meter.CreateObservableGauge(
            "process_cpu_usage_percent",
            observeValue: () => CalculateCpuUsage(),
            unit: "%",
            description: "CPU usage percentage of the process");

        // Memory Usage Gauge (private bytes)
        _memoryUsageGauge = meter.CreateObservableGauge(
            "process_private_memory_bytes",
            observeValue: () => _currentProcess.PrivateMemorySize64,
            unit: "bytes",
            description: "Private memory size of the process");

        // Working Set Gauge (RSS)
        _workingSetGauge = meter.CreateObservableGauge(
            "process_working_set_bytes",
            observeValue: () => _currentProcess.WorkingSet64,
            unit: "bytes",
            description: "Working set size (RSS) of the process");

        // Virtual Memory Gauge
        _virtualMemoryGauge = meter.CreateObservableGauge(
            "process_virtual_memory_bytes",
            observeValue: () => _currentProcess.VirtualMemorySize64,
            unit: "bytes",
            description: "Virtual memory size of the process");

        // Handle Count Gauge
        _handleCountGauge = meter.CreateObservableGauge(
            "process_handle_count",
            observeValue: () =>
            {
                _currentProcess.Refresh();
                return _currentProcess.HandleCount;
            },
            description: "Number of handles opened by the process");

        // Thread Count Gauge
        _threadCountGauge = meter.CreateObservableGauge<long>(
            "process_thread_count",
            observeValue: () =>
            {
                _currentProcess.Refresh();
                return _currentProcess.Threads.Count;
            },
            description: "Number of threads in the process");
    }

    /// <summary>
    /// Divides the processor time the process used since the last call by the wall-clock time that
    /// passed, then spreads the result across all cores. It overwrites the stored sample on every
    /// call, so each collection resets the interval that the next one measures.
    /// </summary>
    private double CalculateCpuUsage()
    {
        _currentProcess.Refresh();
        var currentTime = DateTime.UtcNow;
        var currentTotalProcessorTime = _currentProcess.TotalProcessorTime;

        var cpuUsedMs = currentTime.Subtract(_lastCpuTime).TotalMilliseconds;
        var totalCpuMs = currentTotalProcessorTime.Subtract(_lastTotalProcessorTime).TotalMilliseconds;
        // For example, 2000 ms of wall time with 3000 ms of processor time on 4 cores gives 3000 /
        // 2000 * 100 / 4 = 37.5.
        var cpuUsage = (totalCpuMs / cpuUsedMs) * 100.0 / Environment.ProcessorCount;

        _lastCpuTime = currentTime;
        _lastTotalProcessorTime = currentTotalProcessorTime;

        // Clamps the result to the range 0 to 100, so a spike computed above 100 is reported as
        // 100.
        return Math.Min(100.0, Math.Max(0.0, cpuUsage));
    }
}

/// <summary>
/// Background service that periodically collects and records application metrics.
/// </summary>
public sealed class MetricsCollectorService : BackgroundService
{
    private readonly Serilog.ILogger _logger;
    private readonly System.Diagnostics.Metrics.Counter<long> _gcGen0Collections;
    private readonly System.Diagnostics.Metrics.Counter<long> _gcGen1Collections;
    private readonly System.Diagnostics.Metrics.Counter<long> _gcGen2Collections;
    private readonly System.Diagnostics.Metrics.ObservableGauge<long> _gcHeapSize;
    private readonly System.Diagnostics.Metrics.ObservableGauge<int> _threadPoolThreadCount;
    private readonly System.Diagnostics.Metrics.ObservableGauge<long> _threadPoolQueueLength;
    private readonly System.Diagnostics.Metrics.ObservableGauge<long> _threadPoolCompletedWorkItems;

    public MetricsCollectorService(Serilog.ILogger logger)
    {
        _logger = logger;

        // The logger is stored, and this Meter is separate from the one in
        // ApplicationMetricsService even though it shares the same name.
        var meter = new System.Diagnostics.Metrics.Meter("CustomMetrics", "1.0.0");

        // GC Metrics
        _gcGen0Collections = meter.CreateCounter<long>(
            "gc_gen0_collections",
            unit: null,
            description: "Number of Gen 0 garbage collections");

        _gcGen1Collections = meter.CreateCounter<long>(
            "gc_gen1_collections",
            unit: null,
            description: "Number of Gen 1 garbage collections");

        _gcGen2Collections = meter.CreateCounter<long>(
            "gc_gen2_collections",
            unit: null,
            description: "Number of Gen 2 garbage collections");

        // Heap size
        _gcHeapSize = meter.CreateObservableGauge(
            "gc_heap_size_bytes",
            observeValue: () => GC.GetTotalMemory(forceFullCollection: false),
            unit: "bytes",
            description: "Current GC heap size");

        // Thread Pool Metrics
        _threadPoolThreadCount = meter.CreateObservableGauge(
            "threadpool_thread_count",
            observeValue: () =>
            {
                // Counts worker threads in use as the maximum minus the available. For example, a
                // maximum of 32767 with 32760 available reports 7.
                ThreadPool.GetAvailableThreads(out var availableWorker, out var availableAsync);
                ThreadPool.GetMaxThreads(out var maxWorker, out var maxAsync);
                return maxWorker - availableWorker;
            },
            description: "Current number of threads in the thread pool");

        _threadPoolQueueLength = meter.CreateObservableGauge(
            "threadpool_queue_length",
            observeValue: () => ThreadPool.PendingWorkItemCount,
            description: "Number of work items waiting to be processed");

        // CompletedWorkItemCount grows over the life of the process, so this gauge reports a
        // running total rather than a rate.
        _threadPoolCompletedWorkItems = meter.CreateObservableGauge(
            "threadpool_completed_items",
            observeValue: () => ThreadPool.CompletedWorkItemCount,
            description: "Total number of completed thread pool work items");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Takes a baseline before the loop starts, so collections that happened before the service
        // began are never added to the counters.
        var lastGcGen0 = GC.CollectionCount(0);
        var lastGcGen1 = GC.CollectionCount(1);
        var lastGcGen2 = GC.CollectionCount(2);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Track GC collections
            var currentGcGen0 = GC.CollectionCount(0);
            var currentGcGen1 = GC.CollectionCount(1);
            var currentGcGen2 = GC.CollectionCount(2);

            // The counter receives only the growth since the last poll. For example, a count that
            // moves from 10 to 13 adds 3, and an unchanged count adds nothing. The running total
            // therefore equals the collections since the service started.
            if (currentGcGen0 > lastGcGen0)
            {
                _gcGen0Collections.Add(currentGcGen0 - lastGcGen0);
                lastGcGen0 = currentGcGen0;
            }

            if (currentGcGen1 > lastGcGen1)
            {
                _gcGen1Collections.Add(currentGcGen1 - lastGcGen1);
                lastGcGen1 = currentGcGen1;
            }

            if (currentGcGen2 > lastGcGen2)
            {
                _gcGen2Collections.Add(currentGcGen2 - lastGcGen2);
                lastGcGen2 = currentGcGen2;
            }

            // Cancelling the token ends this wait by throwing out of ExecuteAsync, so shutdown
            // does not wait out the full five seconds.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
