namespace Dalrotix.Core.Configuration
{
    /// <summary>
    /// One rejected settings value: the settings field it belongs to and the message shown for it.
    /// </summary>
    public sealed record SettingsFieldError(string Field, string Message);
}
