using Riok.Mapperly.Abstractions;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class SettingsMapper
{
    /// <summary>
    /// These user-setting members are not copied, so the copy comes out without credentials,
    /// tokens, proxies or the flipper flags.
    /// </summary>
    [MapperIgnoreSource(nameof(Settings.UserSettings.TriedNewProjectFlippers))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.TriedConfigureLinkAttributesFlippers))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.TriedConfigureUrlExclusionRulesFlippers))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.AddedBlockedIpAddress))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.ResetAuthToken))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.CrawlInMemory))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.UserProxies))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.CloudUsername))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.CloudPassword))]
    [MapperIgnoreSource(nameof(Settings.UserSettings.SchedulingApiKey))]
    public partial Settings CopySettings(Settings settings);
}
