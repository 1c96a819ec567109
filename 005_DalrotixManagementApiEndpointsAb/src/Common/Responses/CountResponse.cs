/*
 * Response body carrying a single integer count, zero unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Common.Responses
{
    public sealed class CountResponse
    {
        public int Count { get; set; }
    }
}
