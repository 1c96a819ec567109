/*
 * Script coverage entity whose pooled reset just runs the base entity's reset.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Frontend
{
    public sealed class ParsedScript : BaseCodeCoverageEntity, IPoolable<ParsedScript>
    {
        public new void Reset()
        {
            base.Reset();
        }
    }
}
