/*
 * Declares an empty class in the Core HTTP namespace, with no members.
 */
namespace Dalrotix.Core.Http;

public class DalrotixHttpClientFactory
{
}
