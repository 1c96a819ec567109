using Serilog;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// <summary>Routes process exceptions that no catch site observed into structured logging.</summary>
/// <remarks>
/// Two mechanisms, deliberately not unified into one "unhandled" event:
/// <list type="bullet">
///   <item><description><c>UnobservedTaskException</c> for <see cref="TaskScheduler.UnobservedTaskException"/>.
///   Each inner exception is written separately and the exception is always marked observed.</description></item>
///   <item><description><c>AppDomain.UnhandledException</c> for <see cref="AppDomain.UnhandledException"/>, the fatal barrier for an exception that escaped <c>Main</c>.</description></item>
/// </list>
/// Rebex TLS handshake refusals are operational connection outcomes, so the unobserved task handler
/// writes them at Warning rather than Error.
/// </remarks>
public sealed class UnhandledExceptionHandlers : IDisposable
{
    /// <summary>Property naming the mechanism on every event this class writes.</summary>
    public const string MechanismPropertyName = "Mechanism";
    /// <summary>Always <c>false</c> on the events this class writes.</summary>
    public const string HandledPropertyName = "Handled";
    /// <summary>Whether the process is about to exit. Terminating events are flushed inline.</summary>
    public const string IsTerminatingPropertyName = "IsTerminating";

    public const string UnobservedTaskMechanism = "UnobservedTaskException";
    public const string AppDomainMechanism = "AppDomain.UnhandledException";

    public const string UnobservedTaskTemplate = "Unobserved task exception";
    public const string AppDomainTemplate = "Unhandled exception escaped to the AppDomain (terminating: {IsTerminating})";
    public const string AppDomainNonExceptionTemplate =
        "Unhandled non-exception object {ExceptionObjectType} escaped to the AppDomain (terminating: {IsTerminating})";

    /// <summary>Upper bound on the terminating flush.</summary>
    internal static readonly TimeSpan DefaultFlushTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Serialises Install and Dispose so the process has at most one subscribed instance.
    /// </summary>
    private static readonly Lock InstallGate = new();
    private static UnhandledExceptionHandlers? _installed;
    /// <summary>
    /// Per thread: a handler that logs and raises again on the same thread is stopped, while other
    /// threads still log.
    /// </summary>
    [ThreadStatic] private static bool _inHandler;

    private readonly ILogger _root;
    /// <summary>
    /// Flushed or disposed on a terminating exception; defaults to the root logger.
    /// </summary>
    private readonly ILogger _flushOwner;
    private readonly TimeSpan _flushTimeout;
    /// <summary>
    /// Built on first use and then reused. No lock is taken, so concurrent first uses may each
    /// build an equivalent logger.
    /// </summary>
    private ILogger? _unobservedLogger;
    private ILogger? _unhandledLogger;

    internal UnhandledExceptionHandlers(ILogger root, TimeSpan flushTimeout, ILogger? flushOwner = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _flushOwner = flushOwner ?? root;
        _flushTimeout = flushTimeout;
    }

    /// <summary>Message templates this class writes. An assertion target for tests and for runbooks.</summary>
    public static IReadOnlyList<string> MessageTemplates { get; } =
    [
        UnobservedTaskTemplate,
        AppDomainTemplate,
        AppDomainNonExceptionTemplate,
    ];

    /// <summary>
    /// Installs the two handlers once per process. Subsequent calls return the existing instance.
    /// <paramref name="logger"/> is the unenriched root logger; every event is written through a
    /// derived logger that stamps the mechanism and <c>Handled=false</c>.
    /// </summary>
    public static UnhandledExceptionHandlers Install(ILogger logger, ILogger? flushOwner = null)
    {
        return Install(logger, DefaultFlushTimeout, flushOwner);
    }

    internal static UnhandledExceptionHandlers Install(
        ILogger logger,
        TimeSpan flushTimeout,
        ILogger? flushOwner = null)
    {
        ArgumentNullException.ThrowIfNull(logger);

        using (InstallGate.EnterScope())
        {
            // A later call returns the first instance and ignores its own logger, timeout and
            // flush owner.
            if (_installed is not null)
            {
                return _installed;
            }

            var handlers = new UnhandledExceptionHandlers(logger, flushTimeout, flushOwner);
            // Subscribed inside the lock so racing calls cannot attach handlers twice.
            AppDomain.CurrentDomain.UnhandledException += handlers.OnUnhandledException;
            TaskScheduler.UnobservedTaskException += handlers.OnUnobservedTaskException;

            _installed = handlers;
            return handlers;
        }
    }

    /// <summary>Detaches the handlers. For tests and for orderly hosting shutdown.</summary>
    public void Dispose()
    {
        using (InstallGate.EnterScope())
        {
            // Only the installed instance detaches. Disposing twice or disposing a replaced
            // instance does nothing.
            if (!ReferenceEquals(_installed, this))
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            _installed = null;
        }
    }

    /// <summary>
    /// Records each exception the finalised task did not observe and always calls
    /// <see cref="UnobservedTaskExceptionEventArgs.SetObserved"/>, so an observability fault
    /// can never become an additional unobserved exception and recurse.
    /// </summary>
    internal void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        if (_inHandler)
        {
            // A re-entrant unobserved task. Observe it and write nothing.
            args.SetObserved();
            return;
        }

        // Set before any logging, so a sink fault that raises another unobserved exception on this
        // thread is observed and dropped.
        _inHandler = true;

        try
        {
            var aggregate = args.Exception;
            if (aggregate is null)
            {
                // A null aggregate writes nothing; the finally block still marks it observed.
                return;
            }

            _unobservedLogger ??= ContextLogger(UnobservedTaskMechanism);

            // Flatten unwraps nested aggregates so each leaf is its own event. Example:
            // Aggregate(Aggregate(A, B), C) writes A, B and C.
            var innerExceptions = aggregate.Flatten().InnerExceptions;
            if (innerExceptions.Count == 0)
            {
                // Write an empty aggregate rather than silently dropping it.
                _unobservedLogger.Error(aggregate, UnobservedTaskTemplate);
            }

            foreach (var inner in innerExceptions)
            {
                // Rebex TLS refusals are operational connection outcomes; lower only those to Warning.
                var level = RefusedTlsHandshake.Is(inner)
                    ? LogEventLevel.Warning
                    : LogEventLevel.Error;
                _unobservedLogger.Write(level, inner, UnobservedTaskTemplate);
            }
        }
        catch (Exception)
        {
            // Count the failure rather than throwing on an arbitrary thread.
            Dalrotix.Monitoring.OpenTelemetry.TelemetryDiagnostics.SinkFailure();
        }
        finally
        {
            _inHandler = false;
            // Runs even when writing throws or the aggregate is null, so the exception is always
            // observed.
            args.SetObserved();
        }
    }

    /// <summary>Writes the fatal event and, when the process is about to stop, flushes inline.</summary>
    internal void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        // Re-entry on the same thread returns without writing or flushing.
        if (_inHandler)
        {
            return;
        }

        _inHandler = true;

        try
        {
            _unhandledLogger ??= ContextLogger(AppDomainMechanism);

            // The CLR also delivers non-Exception throw objects here. Their type is rendered as a
            // property value against a constant template.
            if (args.ExceptionObject is Exception exception)
            {
                _unhandledLogger.Fatal(exception, AppDomainTemplate, args.IsTerminating);
            }
            else
            {
                _unhandledLogger.Fatal(
                    AppDomainNonExceptionTemplate,
                    args.ExceptionObject?.GetType().FullName,
                    args.IsTerminating);
            }
        }
        catch (Exception)
        {
            Dalrotix.Monitoring.OpenTelemetry.TelemetryDiagnostics.SinkFailure();
        }
        finally
        {
            // Released before flushing, because the flush runs outside this guarded block.
            _inHandler = false;
        }

        // Only a terminating event waits for delivery. Otherwise buffered sinks send on their own
        // schedule.
        if (args.IsTerminating)
        {
            FlushWithin(_flushTimeout);
        }
    }

    /// <summary>
    /// Flushes (or disposes) the flush owner on a thread-pool thread and waits at most <paramref name="timeout"/>.
    /// </summary>
    internal bool FlushWithin(TimeSpan timeout)
    {
        try
        {
            // Runs on the thread pool so a hung sink can be abandoned at the timeout instead of
            // holding up process exit.
            var flush = Task.Run(() =>
            {
                try
                {
                    // A Loki logger is flushed. Any other disposable owner is disposed instead,
                    // and an owner that is neither is left alone.
                    if (_flushOwner is ILokiLogger lokiLogger)
                    {
                        lokiLogger.Flush();
                    }
                    else
                    {
                        (_flushOwner as IDisposable)?.Dispose();
                    }
                }
                catch (Exception)
                {
                    Dalrotix.Monitoring.OpenTelemetry.TelemetryDiagnostics.SinkFailure();
                }
            });

            // Wait returns false on timeout, and the flush keeps running in the background.
            var completed = flush.Wait(timeout);
            if (!completed)
            {
                Dalrotix.Monitoring.OpenTelemetry.TelemetryDiagnostics.SinkFailure();
            }

            return completed;
        }
        catch (Exception)
        {
            // Also reached when Wait rejects the timeout, for example a negative value other than
            // infinite.
            Dalrotix.Monitoring.OpenTelemetry.TelemetryDiagnostics.SinkFailure();
            return false;
        }
    }

    private ILogger ContextLogger(string mechanism)
    {
        // SourceContext names this class on every event, whatever context the root logger carries.
        return _root.ForContext(
            [
                new Serilog.Core.Enrichers.PropertyEnricher(
                    "SourceContext",
                    typeof(UnhandledExceptionHandlers).FullName),
                new Serilog.Core.Enrichers.PropertyEnricher(MechanismPropertyName, mechanism),
                // Constant, not computed: these events are never handled.
                new Serilog.Core.Enrichers.PropertyEnricher(HandledPropertyName, false),
            ]);
    }
}
