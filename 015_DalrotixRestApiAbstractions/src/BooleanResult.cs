/*
 * Success flag holder; each Success access builds a new true instance.
 */
namespace Dalrotix.RestApi.Abstractions
{
    public class BooleanResult 
    {
        public bool IsSuccess { get; set; }

        public static BooleanResult Success => new BooleanResult() { IsSuccess = true };
    }
}
