/// <summary>
/// Holds a single static flag shared process-wide, false by default.
/// </summary>
internal class AllowDecimalPointCollectionBase
{
    internal static bool IsEnabled;
}
