/*
 * Makes and reclaims IPoolable objects: new ones are flagged first-lease, while returned ones are
 * reset, unflagged and kept, and null is refused.
 */
using Microsoft.Extensions.ObjectPool;

namespace Dalrotix.Core.ObjectPooling;

public sealed class PooledObjectPolicy<T> : IPooledObjectPolicy<T>
	where T : class, IPoolable<T>, new()
{
	public T Create()
	{
		var obj = new T();
		obj.IsFirstLease = true;
		return obj;
	}

	public bool Return(T? obj)
	{
		if (obj is null) 
			return false;
		
		obj.Reset();
		obj.IsFirstLease = false;
		return true;
	}
}
