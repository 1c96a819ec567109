
/*
 * Declares ProcessAction as an empty class with no state or behavior.
 */
namespace Dalrotix.Core.Processing
{
    public class ProcessAction
    {
    }
}
