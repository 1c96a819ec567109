/*
 * Exception that carries only a message, passed straight to Exception.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

public sealed class DalrotixConfigBuilderException : Exception
{
    public DalrotixConfigBuilderException(string message)
        : base(message) { }
}
