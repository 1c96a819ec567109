namespace Dalrotix.Common.Configuration;

public static class EnvironmentTypeHelper
{
    public const string EnvironmentVariable = "Dalrotix__EnvironmentType";

    /// <summary>
    /// The Dalrotix__EnvironmentType variable, else ASPNETCORE_ENVIRONMENT, matched by member name
    /// ignoring case; Production when neither names a member.
    /// </summary>
    public static EnvironmentType GetEnvironmentType()
    {
        foreach (var name in new[] { EnvironmentVariable, "ASPNETCORE_ENVIRONMENT" })
        {
            var value = Environment.GetEnvironmentVariable(name)?.Trim();
            if (!string.IsNullOrEmpty(value)
                && Enum.TryParse<EnvironmentType>(value, ignoreCase: true, out var type)
                && Enum.IsDefined(type)
                && !int.TryParse(value, out _))
            {
                return type;
            }
        }

        return EnvironmentType.Production;
    }
}
