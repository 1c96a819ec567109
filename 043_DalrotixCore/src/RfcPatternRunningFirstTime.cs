    /// <summary>
    /// Holds one static flag shared across the whole process.
    /// </summary>
    internal class RfcPatternRunningFirstTime
    {
        /// <summary>
        /// Starts false until some code assigns it.
        /// </summary>
        internal static bool IsFirstRun;
    }
