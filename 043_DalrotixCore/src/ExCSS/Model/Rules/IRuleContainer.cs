/*
 * Exposes a container's rule sets as a List named Declarations.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.ExCSS.Model.Rules
{
    public interface IRuleContainer
    {
        List<RuleSet> Declarations { get; }
    }
}
