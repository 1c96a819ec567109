/*
 * Holds a property name and value, plus a flag marking it as a label.
 */
namespace Dalrotix.Logging;

public sealed record LoggerProperty(string Name, object Value, bool IsLabel);
