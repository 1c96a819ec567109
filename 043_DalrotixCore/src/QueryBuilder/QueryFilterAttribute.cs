/*
 * Property attribute holding a placeholder text plus optional integer bounds for a query filter.
 * Each of the three constructors sets one more value than the last. A bound that is not passed
 * stays null, and a maximum can only be given together with a minimum.
 */
using System;
using Dalrotix.Core.Reports;

namespace Dalrotix.Core.QueryBuilder
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class QueryFilterAttribute : Attribute
    {
        public string PlaceHolderText { get; }

        public int? Min { get; }

        public int? Max { get; }
        
        public QueryFilterAttribute(string placeHolderText)
        {
            PlaceHolderText = placeHolderText;
        }

        public QueryFilterAttribute(string placeHolderText, int min)
        {
            PlaceHolderText = placeHolderText;
            Min = min;
        }

        public QueryFilterAttribute(string placeHolderText, int min, int max)
        {
            PlaceHolderText = placeHolderText;
            Min = min;
            Max = max;
        }
    }
}
