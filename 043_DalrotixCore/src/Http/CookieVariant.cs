/*
 * Default equals Rfc2109, yet default(CookieVariant) is Unknown, value zero.
 */
namespace Dalrotix.Core.Http
{
    internal enum CookieVariant
    {
        Unknown,
        Plain,
        Rfc2109,
        Rfc2965,
        Default = Rfc2109
    }
}
