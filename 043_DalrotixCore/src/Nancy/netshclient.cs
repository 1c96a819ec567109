/*
 * Declares an empty internal class with no members.
 */
namespace Dalrotix.Core.Nancy
{
    internal class NetshClient 
    {
    }
}
