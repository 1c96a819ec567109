/*
 * Groups a list of predicates under one condition operator, which defaults to And.
 */
using System.Collections.Generic;

namespace Dalrotix.WebsiteAuditor.Reporting;

public sealed class PredicateBlock
{
	public List<Predicate> Predicates { get; set; }

	public PredicateConditionOperator ConditionOperator { get; set; }
}
