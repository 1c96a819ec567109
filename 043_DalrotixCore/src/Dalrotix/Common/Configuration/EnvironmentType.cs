namespace Dalrotix.Common.Configuration;

/// <summary>
/// The environment a process runs in, read from the Dalrotix__EnvironmentType variable (see
/// EnvironmentTypeHelper). Production is the default value.
/// </summary>
public enum EnvironmentType
{
    Production = 0,
    Staging,
    Development,
    Testing,
    TestingDocker,
    QaTesting
}
