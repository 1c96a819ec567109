/*
 * Five states for comparing found items, with Remained as the zero default.
 */
namespace Dalrotix.Core.LostAndFound
{
    public enum LostAndFoundState
    {
        Remained,
        Added, 
        New, 
        Fixed, 
        NotFound, 
    }
}
