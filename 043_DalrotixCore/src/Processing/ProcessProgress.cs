/*
 * Holds a progress snapshot: a name, status text, completion value, process count and per-process
 * statistics.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Processing
{
    public class ProcessProgress
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public int Completion { get; set; }
        public int NumberOfProcesses { get; set; }
        
        public List<ProcessStatistics> ProcessStatistics { get; set; }
    }
}
