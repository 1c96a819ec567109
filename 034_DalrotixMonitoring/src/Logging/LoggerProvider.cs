/*
 * Declares a sealed class that has no members and does nothing.
 */
namespace Dalrotix.Monitoring.Logging;

public sealed class LoggerProvider
{

}
