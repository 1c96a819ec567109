/*
 * Holds settings bound from the Jwt section: the expected issuer and audience, and the text of the
 * symmetric signing key.
 */
namespace Dalrotix.Common.Api.Authentication.Jwt;
public sealed class JwtConfig
{
    public const string ConfigurationSection = "Jwt";

    public string Issuer { get; set; }

    public string Audience { get; set; }

    public string Key { get; set; }
}
