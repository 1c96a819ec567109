/*
 * Plain data holders for report queries. Predicate pairs a field with an operator, a value, a data
 * type and a condition operator; Sort pairs a field with a sort operator.
 */
namespace Dalrotix.Core.Reports
{
    internal class Predicate
    {
        public string Field { get; set; }
        public PredicateOperator PredicateOperator { get; set; }
        public object Value { get; set; }
        public FieldDataType DataType { get; set; }
        public PredicateConditionOperator ConditionOperator { get; set; }
    }

    public class Sort
    {
        public string Field { get; set; }
        public SortOperator Operator { get; set; }
    }
}
