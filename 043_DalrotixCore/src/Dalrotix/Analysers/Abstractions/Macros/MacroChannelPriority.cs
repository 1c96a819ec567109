/*
 * Holds a single assembly-wide flag shared through a static field.
 */
using System.Linq.Expressions;

namespace Dalrotix.Analysers.Abstractions.Macros;

internal class MacroChannelPriority
{
    /// <summary>
    /// Starts false until some caller sets it.
    /// </summary>
    internal static bool isActive;
}
