/*
 * Warms up both predicate matchers' JIT once at assembly load, before other module code runs.
 */
using System.Runtime.CompilerServices;
using Dalrotix.Core.Reports;

namespace Dalrotix.Core;

internal static class Module
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        PredicateMatcher.WarmupJit();
        PredicateMatcherOptimized.WarmupJit();
    }
}
