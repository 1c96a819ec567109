/*
 * Contract for pooled objects with first-lease and checked-out flags and a Reset method.
 */
namespace Dalrotix.Core.ObjectPooling
{
    public interface IPoolable<T> where T : class
    {
        bool IsFirstLease { get; set; }
        bool IsCheckedOut { get; set; }
        void Reset();
    }
}
