using Riok.Mapperly.Abstractions;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class SettingsMapper
{
    /// <summary>
    /// Taken before a save so the stored values can be compared and kept. Without deep cloning,
    /// Mapperly hands a same-type source back as it is.
    /// </summary>
    public partial Settings CopySettings(Settings settings);
}
