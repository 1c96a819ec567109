using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// Names what an exception concerns, for telemetry that must not carry its message.
///
/// The type name is kept here deliberately rather than relied on through Serilog's
/// destructurers, so the security property "no stack traces in telemetry" stops depending
/// on how a host configures them.
///
/// The name is taken from the exception as it was recorded, after <see cref="Unwrap"/> has
/// peeled the aggregate and reflection-invocation wrappers a capture site encounters.
/// </summary>
public static class ExceptionIdentity
{
    /// <summary>The property recording the exception's runtime type, namespace included.</summary>
    public const string TypePropertyName = "ExceptionType";

    /// <summary>
    /// The property recording <see cref="ExceptionFingerprint"/> for the exception's class
    /// and origin.
    /// </summary>
    public const string FingerprintPropertyName = "ExceptionFingerprint";

    private const int MaxUnwrapDepth = 16;

    // Every type this application defines sits under its namespace. Anything else at the
    // throw site is a library frame.
    private const string ApplicationNamespacePrefix = "Dalrotix.";

    // A deliberately small list of framework namespaces, so that which frames count as
    // framework code is visible here.
    private static readonly string[] FrameworkNamespacePrefixes = ["System.", "Microsoft."];

    /// <summary>
    /// The type name and fingerprint for <paramref name="exception"/>, as derived from the
    /// exception as recorded.
    /// </summary>
    /// <remarks>
    /// The fingerprint is anchored to the innermost application frame, falling back to the
    /// innermost non-framework frame and then to the innermost frame of any kind.
    /// </remarks>
    public static (string Type, string Fingerprint) Of(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var recorded = Unwrap(exception);
        // FullName is null for some generic and unusual types, so the short name is the fallback.
        var type = recorded.GetType().FullName ?? recorded.GetType().Name;
        var frame = FirstApplicationFrameMethod(recorded);

        // An exception with no usable stack still has a class per kind of code path, so it
        // must still have an identity rather than being withheld.
        IEnumerable<string> parts = frame is not null ? [frame] : [];
        // With no frame the fingerprint depends only on the type, so all such exceptions of one
        // type share it.
        return (type, ExceptionFingerprint.Compute(type, parts));
    }

    /// <summary>
    /// The two exception properties Serilog carries alongside the error for handled
    /// exceptions.
    /// </summary>
    /// <remarks>
    /// These cannot ride on the exception's <c>Data</c> collection, which Sentry already
    /// prefixes with <c>Exception.Data.Key_N</c>: a value written there reaches the Sentry
    /// tag set under a name no consumer of these dimensions reads.
    /// </remarks>
    public static LogEventProperty[] CreateProperties(Exception exception)
    {
        var identity = Of(exception);

        return
        [
            new LogEventProperty(TypePropertyName, new ScalarValue(identity.Type)),
            new LogEventProperty(FingerprintPropertyName, new ScalarValue(identity.Fingerprint))
        ];
    }

    /// <summary>
    /// Peels the wrappers that separate where an exception was thrown from where it is
    /// handled: an aggregate is replaced by its first inner exception, and a reflection
    /// invocation by its cause.
    /// </summary>
    internal static Exception Unwrap(Exception exception)
    {
        var current = exception;

        for (var depth = 0; depth < MaxUnwrapDepth; depth++)
        {
            // An empty aggregate or an invocation wrapper with no cause stops unwrapping and is
            // itself recorded.
            var next = (current as AggregateException) switch
            {
                { InnerExceptions.Count: > 0 } aggregate => aggregate.InnerExceptions[0],
                _ when current is TargetInvocationException { InnerException: not null } reflection => reflection.InnerException,
                _ => null
            };

            // Stops on self-reference so a wrapper pointing at itself cannot spin.
            if (next is null || ReferenceEquals(next, current))
            {
                return current;
            }

            current = next;
        }

        // After 16 levels the current wrapper is returned as is.
        return current;
    }

    /// <summary>
    /// The qualified name of the innermost application frame the exception was raised from.
    /// </summary>
    /// <remarks>
    /// Compiler-generated state machines - iterators and async methods - are described by the
    /// method they were generated for rather than by their own <c>&lt;X&gt;d__7.MoveNext</c>
    /// name: the latter embeds the state-machine ordinal and so shifts when unrelated code
    /// changes.
    /// </remarks>
    internal static string? FirstApplicationFrameMethod(Exception exception)
    {
        StackFrame[] frames;
        try
        {
            frames = new StackTrace(exception, fNeedFileInfo: false).GetFrames();
        }
        catch
        {
            // Capturing a trace walks runtime metadata that can be unavailable; an exception
            // with no readable stack still has a type, and should still be reported.
            return null;
        }

        string? firstApplication = null;
        string? firstNonFramework = null;

        foreach (var frame in frames)
        {
            if (frame.GetMethod() is not { } method)
            {
                continue;
            }

            var description = DescribeMethod(method);
            if (description is null)
            {
                continue;
            }

            if (description.StartsWith(ApplicationNamespacePrefix, StringComparison.Ordinal))
            {
                // Frames run innermost first, so the first application frame found is the
                // innermost.
                return description;
            }

            if (!IsFrameworkMethod(description))
            {
                firstNonFramework ??= description;
            }

            // Despite its name this holds the innermost frame of any kind, the final fallback.
            firstApplication ??= description;
        }

        return firstNonFramework ?? firstApplication;
    }

    private static string? DescribeMethod(MethodBase method)
    {
        var declaringType = method.DeclaringType;
        if (declaringType is null)
        {
            // Methods with no declaring type, such as dynamic methods, are named by method name
            // alone.
            return method.Name;
        }

        if (IsStateMachine(declaringType, method, out var generatedFor))
        {
            // A state machine is nested in the type whose method it was generated for;
            // naming that host keeps the identity on code somebody wrote.
            if (declaringType.DeclaringType is { } host)
            {
                // Example: a MoveNext in nested "<LoadAsync>d__7" of Dalrotix.A.B becomes
                // "Dalrotix.A.B.LoadAsync".
                return $"{TypeName(host)}.{generatedFor}";
            }
        }

        return $"{TypeName(declaringType)}.{method.Name}";
    }

    /// <summary>
    /// Detects a compiler-generated <c>MoveNext</c>, returning the method it was generated
    /// for - embedded in the type name as <c>&lt;DisplayName&gt;d__7</c>.
    /// </summary>
    private static bool IsStateMachine(Type declaringType, MethodBase method, out string generatedFor)
    {
        generatedFor = string.Empty;

        if (!string.Equals(method.Name, "MoveNext", StringComparison.Ordinal)
            || !declaringType.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false))
        {
            return false;
        }

        var name = declaringType.Name;
        var start = name.IndexOf('<');
        var end = name.IndexOf('>');
        // Requires at least one character between the angle brackets; otherwise the frame keeps
        // its own MoveNext name.
        if (start < 0 || end <= start + 1)
        {
            return false;
        }

        generatedFor = name[(start + 1)..end];
        return true;
    }

    private static string TypeName(Type type)
    {
        // Identify a constructed generic by its definition: the argument list is the caller's,
        // and the definition is what was written down.
        if (type is { IsGenericType: true, IsGenericTypeDefinition: false })
        {
            // Example: List<int> and List<string> both name as the List`1 definition, so the
            // fingerprint does not vary with type arguments.
            type = type.GetGenericTypeDefinition();
        }

        return type.FullName ?? type.Name;
    }

    private static bool IsFrameworkMethod(string qualifiedMethod)
    {
        foreach (var prefix in FrameworkNamespacePrefixes)
        {
            if (qualifiedMethod.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
