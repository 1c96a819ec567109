/*
 * Logs thread-pool, timing and wait diagnostics for crawl work through Serilog. The timing
 * wrappers run the caller's action or function on the current thread. They log pool statistics
 * before and after it, and log the elapsed time in a finally block, so logs are written even when
 * the work throws and the exception still propagates. Fixed thresholds raise Warning entries: 80%
 * pool use, 100 ms semaphore wait, 1 s operation and 50 ms blocking wait, with an Error and stack
 * trace added past 500 ms.
 */
using System.Diagnostics;
using Serilog;

namespace Dalrotix.Core.Crawler;

public static class PageCrawlerDiagnostics
{
    /// <summary>
    /// Logs thread pool statistics for diagnosing thread starvation issues.
    /// </summary>
    public static void LogThreadPoolStats(ILogger logger, string context)
    {
        ThreadPool.GetAvailableThreads(out var availableWorker, out var availableIo);
        ThreadPool.GetMaxThreads(out var maxWorker, out var maxIo);
        ThreadPool.GetMinThreads(out var minWorker, out var minIo);

        // Active workers are inferred as maximum minus available; e.g. max 100 with 15 available
        // gives 85 active, 85%, which crosses the 80% warning below.
        var activeThreads = maxWorker - availableWorker;
        var utilizationPercent = (double)activeThreads / maxWorker * 100;

        logger.Debug(
            "ThreadPool stats for {Operation}: Active={Active}/{Max} ({Utilization:F1}%), Available={Available}, Min={Min}, ManagedThreadId={ThreadId}",
            context, activeThreads, maxWorker, utilizationPercent, availableWorker, minWorker, Environment.CurrentManagedThreadId);

        if (utilizationPercent > 80)
        {
            logger.Warning(
                "High thread pool utilization for {Operation}: {Utilization:F1}%, potential thread starvation",
                context, utilizationPercent);
        }
    }

    /// <summary>
    /// Tracks semaphore wait times to identify throttling bottlenecks.
    /// </summary>
    public static void LogSemaphoreWait(ILogger logger, string url, Action waitAction)
    {
        // Times only waitAction; if it throws, the exception propagates and nothing is logged.
        var stopwatch = Stopwatch.StartNew();
        var managedThreadId = Environment.CurrentManagedThreadId;

        waitAction();

        stopwatch.Stop();

        // Only waits strictly over 100 ms are logged; 100 ms itself stays silent.
        if (stopwatch.ElapsedMilliseconds > 100)
        {
            logger.Warning(
                "Thread {ThreadId} waited {WaitMs}ms for semaphore for {Url}",
                managedThreadId,
                stopwatch.ElapsedMilliseconds, url);
        }
    }

    /// <summary>
    /// Logs timing and thread information for crawl operations.
    /// </summary>
    public static void LogCrawlOperation(ILogger logger, string url, string operation, Action action)
    {
        var stopwatch = Stopwatch.StartNew();
        var managedThreadId = Environment.CurrentManagedThreadId;

        LogThreadPoolStats(logger, $"Before {operation}");

        // The finally block logs the timing and the after-stats even when action throws; the
        // exception is not caught.
        try
        {
            action();
        }
        finally
        {
            stopwatch.Stop();

            logger.Debug(
                "Thread {ThreadId} completed {Operation} for {Url} in {ElapsedMs}ms",
                managedThreadId, operation, url, stopwatch.ElapsedMilliseconds);

            if (stopwatch.ElapsedMilliseconds > 1000)
            {
                logger.Warning(
                    "Slow operation {Operation} took {ElapsedMs}ms for {Url}",
                    operation, stopwatch.ElapsedMilliseconds, url);
            }

            LogThreadPoolStats(logger, $"After {operation}");
        }
    }

    /// <summary>
    /// Logs timing and thread information for crawl operations that return a value.
    /// </summary>
    public static T LogCrawlOperation<T>(ILogger logger, string url, string operation, Func<T> func)
    {
        var stopwatch = Stopwatch.StartNew();
        var managedThreadId = Environment.CurrentManagedThreadId;

        LogThreadPoolStats(logger, $"Before {operation}");

        try
        {
            // The value is returned unchanged once the finally block has finished logging.
            return func();
        }
        finally
        {
            stopwatch.Stop();

            logger.Debug(
                "Thread {ThreadId} completed {Operation} for {Url} in {ElapsedMs}ms",
                managedThreadId, operation, url, stopwatch.ElapsedMilliseconds);

            if (stopwatch.ElapsedMilliseconds > 1000)
            {
                logger.Warning(
                    "Slow operation {Operation} took {ElapsedMs}ms for {Url}",
                    operation, stopwatch.ElapsedMilliseconds, url);
            }

            LogThreadPoolStats(logger, $"After {operation}");
        }
    }

    /// <summary>
    /// Logs when a potential blocking wait is detected (e.g., .Result, .Wait(), GetAwaiter().GetResult()).
    /// </summary>
    public static void LogBlockingWait(ILogger logger, string context, TimeSpan duration)
    {
        // The duration is measured by the caller and only classified here: over 50 ms warns, and
        // over 500 ms also logs an Error.
        if (duration.TotalMilliseconds > 50)
        {
            logger.Warning(
                "Potential blocking wait detected in {Operation}: {ElapsedMs}ms on Thread {ThreadId}",
                context, duration.TotalMilliseconds, Environment.CurrentManagedThreadId);

            if (duration.TotalMilliseconds > 500)
            {
                // Captures the stack at this point, with file information where available, so the
                // trace points back through the caller that reported the wait.
                var stackTrace = new StackTrace(true);
                logger.Error(
                    "Long blocking wait stack trace for {Operation}: {StackTrace}",
                    context, stackTrace);
            }
        }
    }
}
