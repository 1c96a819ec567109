/*
 * Holds one shared static switch for API streaming, shared by all code using ApiStreamingOptions.
 */
namespace ApiStreaming;

internal class ApiStreamingOptions
{
    /// <summary>
    /// Defaults to false until some code assigns it.
    /// </summary>
    internal static bool Enabled;
}
