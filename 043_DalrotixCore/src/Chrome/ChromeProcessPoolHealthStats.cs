/*
 * A plain snapshot of pool health counters, filled by ChromeProcessPool.GetHealthStats, with no
 * logic or validation.
 */
using System;

namespace Dalrotix.Core.Chrome;

public sealed class ChromeProcessPoolHealthStats
{
    public int TotalProcesses { get; set; }
    public int HealthyProcesses { get; set; }
    public int UnhealthyProcesses { get; set; }
    public int ProcessesWithFailures { get; set; }
    public int TotalAvailableSlots { get; set; }
    public DateTime LastHealthCheckTime { get; set; }
}
