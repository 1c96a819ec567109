/*
 * Abstract process adding an asynchronous ProcessAsync entry point; the description and audit
 * logger go straight to the Process base.
 */
using System.Threading.Tasks;
using Serilog;

namespace Dalrotix.Core.Processing
{
    internal abstract class AsyncProcess : Process, IAsyncProcess
    {
        public abstract Task ProcessAsync();
        
        protected AsyncProcess(string description, ILogger auditLogger) : base(description, auditLogger)
        {
        }
    }
}
