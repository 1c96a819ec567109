using System;

namespace Dalrotix.Core.Hints;

/// <summary>
/// Marks a HintStatistics member that is bookkeeping rather than a check result, so the
/// statistics validator skips it.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HintIgnoreAttribute : Attribute
{
}
