/*
 * Checks that the WithCode extension renders a message template from a positional argument array
 * and records the name of the calling method as the CodeMethodName property.
 */
using Dalrotix.Monitoring.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Monitoring;

public class SerilogLoggerExtensionsTests
{
    private sealed class CollectingSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = [];

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    [Fact]
    public void WithCode_renders_a_positional_value_and_records_the_caller()
    {
        var sink = new CollectingSink();
        var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        logger.WithCode(LogEventLevel.Information, "Hello {Name}", ["Bob"]);

        var logEvent = Assert.Single(sink.Events);
        // Serilog's RenderMessage puts quotes around string values by default, which is why "Bob"
        // appears quoted.
        Assert.Equal("Hello \"Bob\"", logEvent.RenderMessage());
        // The recorded caller is the test method itself, because that is the method that calls
        // WithCode.
        Assert.Equal(nameof(WithCode_renders_a_positional_value_and_records_the_caller), ((ScalarValue)logEvent.Properties["CodeMethodName"]).Value);
    }
}
