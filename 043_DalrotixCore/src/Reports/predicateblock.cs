/*
 * Groups a list of predicates under one condition operator; the list is null until assigned.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Reports
{
    internal class PredicateBlock
    {
        public List<Predicate> Predicates { get; set; }
        public PredicateConditionOperator ConditionOperator { get; set; }
    }
}
