/*
 * Property attribute giving a display name, a main group, an optional sub group and a display
 * order. When omitted, the sub group defaults to null and the order to zero.
 */
using System;

namespace Dalrotix.Core.Reports
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class DisplayNameAttribute2 : Attribute
    {
        public int DisplayOrder { get; }
        public string Name { get; }
        public string MainGroupName { get; }
        public string SubGroupName { get; }

        public DisplayNameAttribute2(string name, string mainGroupName, string subGroupName = null, int displayOrder = 0)
        {
            DisplayOrder = displayOrder;
            Name = name;
            MainGroupName = mainGroupName;
            SubGroupName = subGroupName;
        }
    }
}
