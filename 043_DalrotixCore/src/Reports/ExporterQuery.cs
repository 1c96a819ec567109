/*
 * Declares ExporterQuery as an empty class without members.
 */
namespace Dalrotix.Core.Reports
{
    public class ExporterQuery
    {
        
    }
}
