/*
 * Holds the one API key bound from the ApiKey configuration section.
 */
namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public sealed class ApiKeySettings
{
    public const string ConfigurationSection = "ApiKey";

    public string Key { get; set; }
}
