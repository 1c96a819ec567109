/// <summary>
/// Holds one static boolean shared process-wide, false until some code assigns it.
/// </summary>
internal class RuntimeResourceSetParamDef {
    internal static bool Flag;
}
