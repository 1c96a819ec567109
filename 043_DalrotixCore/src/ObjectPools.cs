/*
 * Exposes one process-wide StringBuilder pool; callers rent from StringBuilderPool and give
 * builders back through Return.
 */
using System.Text;
using Microsoft.Extensions.ObjectPool;

namespace Dalrotix.Core;

public static class ObjectPools
{
    public static readonly ObjectPool<StringBuilder> StringBuilderPool = new DefaultObjectPoolProvider().CreateStringBuilderPool();

    public static void Return(StringBuilder builder) => StringBuilderPool.Return(builder);
}
