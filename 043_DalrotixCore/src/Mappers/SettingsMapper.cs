using Riok.Mapperly.Abstractions;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class SettingsMapper
{
    /// <summary>
    /// A copy of every member, taken before a save so the stored values can be compared and kept.
    /// </summary>
    public partial Settings CopySettings(Settings settings);
}
