/*
 * Groups predicates under the one condition operator that the block carries.
 */
using System.Collections.Generic;

namespace Dalrotix.WebsiteAuditor.Reporting;

public sealed class PredicateBlock
{
    public List<Predicate> Predicates { get; set; }

    public PredicateConditionOperator ConditionOperator { get; set; }
}
