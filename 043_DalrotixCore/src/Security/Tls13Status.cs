/*
 * TLS 1.3 availability states, with Available as the zero default.
 */
namespace Dalrotix.Core.Security;

public enum Tls13Status
{
    Available,
    DisabledByDefault,
    ExplicitlyDisabled,
    Unknown
}
