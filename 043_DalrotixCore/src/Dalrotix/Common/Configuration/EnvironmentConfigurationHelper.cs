namespace Dalrotix.Common.Configuration;

public static class EnvironmentConfigurationHelper
{
    /// <summary>
    /// True inside a container: the .NET images set DOTNET_RUNNING_IN_CONTAINER, and Docker
    /// creates /.dockerenv.
    /// </summary>
    public static bool IsDocker()
    {
        return string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
               || File.Exists("/.dockerenv");
    }

    public static bool IsProductionOrStaging()
    {
        return EnvironmentTypeHelper.GetEnvironmentType() is EnvironmentType.Production or EnvironmentType.Staging;
    }
}
