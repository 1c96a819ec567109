/// <summary>
/// Holds one shared static boolean flag and nothing else.
/// </summary>
internal class IReadOnlyListToIVectorViewAdapterEnumFields {
    /// <summary>
    /// Starts false until assigned, as is default for static bools.
    /// </summary>
    internal static bool flag;
}
