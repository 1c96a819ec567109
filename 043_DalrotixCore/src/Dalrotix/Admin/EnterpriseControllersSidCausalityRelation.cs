/*
 * Declares one shared static boolean, which stays false until some code assigns it.
 */
namespace Dalrotix.Admin;

internal class EnterpriseControllersSidCausalityRelation
{
    internal static bool Flag;
}
