/*
 * Exception type that carries only the message passed to its base.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration
{
    public sealed class DalrotixConfigBuilderException(string message) : Exception(message);
}
