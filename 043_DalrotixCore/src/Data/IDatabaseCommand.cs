/*
 * One database operation that runs against a caller-supplied IDbConnection and returns nothing.
 */
using System.Data;

namespace Dalrotix.Core.Data
{
    public interface IDatabaseCommand
    {
        void Execute(IDbConnection connection);
    }
}
