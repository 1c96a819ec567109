
/*
 * Wraps a Processor given from outside. QueueProcess adds processes to its Processes collection in
 * call order, and Build returns that same instance, not a copy.
 */
namespace Dalrotix.Core.Processing
{
    public class ProcessBuilder
    {
        private readonly Processor _processor;

        public ProcessBuilder(Processor process)
        {
            _processor = process;
        }
        
        public void QueueProcess(IProcess process)
        {
            _processor.Processes.Add(process);
        }

        public Processor Build()
        {
            return _processor;
        }
    }
}
