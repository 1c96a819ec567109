using Dalrotix.Monitoring.Logging.Masking;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Monitoring;

/// <summary>
/// The log masking pipeline: secret-named properties are redacted whatever their separators, and an
/// exception reaches the sink only as a masked rendering.
/// </summary>
public class LogMaskingTests
{
    /// <summary>
    /// Keeps every emitted event in a list, so a test can inspect properties and exceptions after
    /// the call returns.
    /// </summary>
    private sealed class CollectingSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = [];

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    private static (Logger Logger, CollectingSink Sink) CreateLogger()
    {
        var sink = new CollectingSink();
        // The enricher is attached to the logger and the masking wrapper to the sink, so the
        // collector only ever sees events that have passed through both.
        var logger = new LoggerConfiguration()
            .Enrich.With(new SensitiveDataMaskingEnricher())
            .WriteTo.Sink(ExceptionMaskingSink.Wrap(sink))
            .CreateLogger();
        return (logger, sink);
    }

    [Fact]
    public void Secret_named_properties_are_redacted_whatever_their_separators()
    {
        var (logger, sink) = CreateLogger();

        // Three separator styles are covered: a dotted name from ForContext, an underscored
        // template name, and a camel-cased name. ChromeSessionId is the control case and must come
        // through as logged.
        logger.ForContext("client.secret", "s-456").Information("Calling {Api_Key} {ChromeSessionId}", "k-123", "chrome-1");

        var properties = sink.Events.Single().Properties;
        Assert.Equal("***", ((ScalarValue)properties["Api_Key"]).Value);
        Assert.Equal("***", ((ScalarValue)properties["client.secret"]).Value);
        Assert.Equal("chrome-1", ((ScalarValue)properties["ChromeSessionId"]).Value);
    }

    [Fact]
    public void A_card_number_followed_by_a_short_number_is_still_masked()
    {
        var (logger, sink) = CreateLogger();

        logger.Information("Paying with {Card}", "4111 1111 1111 1111 12");

        // Worked example: the first three groups of "4111 1111 1111 1111" become stars, the last
        // group "1111" is kept, and the trailing " 12" is left as it was.
        Assert.Equal("****-****-****-1111 12", ((ScalarValue)sink.Events.Single().Properties["Card"]).Value);
    }

    [Fact]
    public void Exceptions_reach_the_sink_masked()
    {
        var (logger, sink) = CreateLogger();

        logger.Error(new InvalidOperationException("Login failed for jane.doe@example.com"), "Login failed");

        var exception = Assert.IsType<MaskedException>(sink.Events.Single().Exception);
        Assert.Equal(typeof(InvalidOperationException), exception.OriginalType);
        Assert.DoesNotContain("jane.doe@example.com", exception.ToString());
        Assert.DoesNotContain("jane.doe@example.com", exception.Message);
    }
}
