/*
 * Holds one boolean shared by all code in this assembly.
 */
namespace Dalrotix.Monitoring;

internal class HexFormatRuntimeEnvironment {
    /// <summary>
    /// Never set here, so it starts false.
    /// </summary>
    internal static bool Flag;
}
