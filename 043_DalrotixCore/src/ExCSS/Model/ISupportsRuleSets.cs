/*
 * Marks a model element that exposes its nested RuleSet items as a list.
 */
using System.Collections.Generic;
using Dalrotix.Core.ExCSS.Model.Rules;

namespace Dalrotix.Core.ExCSS.Model
{
    internal interface ISupportsRuleSets
    {
        List<RuleSet> RuleSets { get; }
    }
}
